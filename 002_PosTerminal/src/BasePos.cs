/*
 * Base for the terminal drivers: subclasses supply the device commands, while this class builds
 * the daily log file location and raises PaymentStateChanged for them. The log helpers create the
 * folder and the file when they are missing, so a driver can hand the returned path straight to
 * its vendor library.
 */
using System;
using System.IO;
using Interfaces.Device;
using Interfaces.PosTerminal.Enums;
using Interfaces.PosTerminal.Events;
using Interfaces.PosTerminal.Models;
using log4net;

namespace PosTerminal
{
    public abstract class BasePos : IPosDevice
    {
        /// <summary>
        /// One logger named after the base class, shared by every subclass.
        /// </summary>
        protected static readonly ILog Logger = LogManager.GetLogger(nameof(BasePos));

        public abstract bool LibCreated { get; }
        public abstract DeviceType DeviceType { get; }

        public abstract void TryCreateLib(bool enableLogs);
        public abstract bool Open(byte comPortNumber, int waitOperationTimeoutSeconds);
        public abstract bool OpenPing();
        public abstract bool Close();
        
        public abstract bool Ping();
        public abstract string GetModel();
        public abstract string GetSerial();
        public abstract void Abort();
        public abstract bool Purchase(decimal sum, decimal commissionSum);
        public abstract bool Confirm();
        public abstract bool CheckConnection(int timeout);
        public abstract bool Settlement();

        public abstract bool IsInitialized { get; }
        
        public abstract SettlementInfo CollectTotals();
        
        public abstract PaymentInfo CollectPaymentInfo(PaymentInfo cardInfo);

        protected string GetLogDirectoryPath()
        {
            // The folder sits at the root of the system drive, e.g. C:\Dispatcher\Pos\ when the
            // system directory is C:\Windows\System32.
            var logFilePath = Path.GetPathRoot(Environment.SystemDirectory) + @"Dispatcher\Pos\";
            if (!Directory.Exists(logFilePath))
            {
                Directory.CreateDirectory(logFilePath);
            }

            return logFilePath;
        }

        protected string GetLogFullFilePath(string directoryPath)
        {
            // One file per device type per day, named like Ingenico.yyyyMMdd.log; directoryPath
            // must end with a separator, as GetLogDirectoryPath's result does.
            var filename = directoryPath + string.Format("{0}.{1:yyyyMMdd}.log", DeviceType, DateTime.Now);
            if (!File.Exists(filename))
            {
                // Dispose releases the handle at once, so the empty file is not kept open.
                File.Create(filename).Dispose();
            }

            return filename;
        }
        
        public event EventHandler<PaymentStateEventArgs> PaymentStateChanged;

        /// <summary>
        /// Subclasses call this from their status code, which may run on a thread other than the
        /// caller's.
        /// </summary>
        protected virtual void OnPaymentStateChanged(PaymentStateEventArgs e)
        {
            PaymentStateChanged?.Invoke(this, e);
        }
    }
}
