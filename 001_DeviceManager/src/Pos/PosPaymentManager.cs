/*
 * Drives card payments through the terminal's device manager, with purchases, confirmations,
 * connection checks and model or serial queries all going through SendCommand, which opens the
 * port on demand. Activate and Deactivate register or unregister the terminal's component library,
 * found in the current working directory. Payment state changes raised by the device are forwarded
 * to this class's own PaymentStateChanged subscribers. Purchase, Ping and CheckConnection leave
 * open a port they opened, while Confirm, GetModel and GetSerial close it.
 */
using System;
using System.IO;
using Interfaces.DB;
using Interfaces.Device;
using Interfaces.Event;
using Interfaces.PosTerminal;
using Interfaces.PosTerminal.Events;
using Interfaces.PosTerminal.Models;
using DeviceManager;
using SettingsConfig;

namespace DeviceManager.Pos
{
    public class PosPaymentManager : DeviceManagerBase<IPosTerminal>, IPosPaymentManager
    {
        private readonly IDBEventManager _eventManager;
        private readonly SettingsManager _settingsManager;
        private readonly IComDeviceSearchManager<IPosTerminal> _posTerminal;

        public event EventHandler<PaymentStateEventArgs> PaymentStateChanged;

        private static string EcrLibPath => Path.Combine(Directory.GetCurrentDirectory(), "ECRcommX.dll");

        public PosPaymentManager(IDBEventManager eventManager, SettingsManager settingsManager, IComDeviceSearchManager<IPosTerminal> posTerminal) : base(posTerminal)
        {
            _eventManager = eventManager;
            _settingsManager = settingsManager;
            _posTerminal = posTerminal;

            // Removing the handler before adding it keeps it from being attached twice to the same
            // device.
            _posTerminal.Device.PaymentStateChanged -= PosTerminalOnPaymentStateChanged;
            _posTerminal.Device.PaymentStateChanged += PosTerminalOnPaymentStateChanged;
        }

        private bool UsePos => _settingsManager.Settings.DeviceSettings.UsePosTerminal;

        /// <summary>
        /// Reports not busy whenever the POS terminal is switched off in settings, whatever the
        /// device says.
        /// </summary>
        public bool IsBusy => UsePos && DeviceManager.IsBusy;

        public bool Ping()
        {
            return SendCommand(() => DeviceManager.Device.Ping(), out _, closePort: false);
        }

        public bool Open()
        {
            // Skips opening when the device is already initialized; otherwise it returns the
            // result of Open.
            return DeviceManager.Device.IsInitialized || DeviceManager.Open();
        }
        public bool Activate()
        {
            try
            {
                // Registration is attempted only when the library file exists, and the path
                // depends on the process's current directory, not on the executable's location.
                if (File.Exists(EcrLibPath))
                {
                    return ComAssemblyManager.Register(EcrLibPath);
                }
                Logger.Error("File.Exists(" + EcrLibPath + ") = false");
                return false;
            }
            catch (Exception ex)
            {
                Logger.Error(ex.Message, ex);
                return false;
            }
        }

        public bool Deactivate()
        {
            try
            {
                return ComAssemblyManager.Unregister(EcrLibPath);
            }
            catch (Exception ex)
            {
                Logger.Error(ex.Message, ex);
                return false;
            }
        }

        public void Abort()
        {
            DeviceManager.Device.Abort();
        }

        public bool CheckConnection()
        {
            return SendCommand(() => DeviceManager.Device.CheckConnection(60), out _, closePort: false);
        }

        public string GetModel()
        {
            return SendCommand(() => DeviceManager.Device.GetModel(), out _);
        }

        public string GetSerial()
        {
            return SendCommand(() => DeviceManager.Device.GetSerial(), out _);
        }

        public PaymentOperationResult Purchase(decimal sum, decimal commissionSum)
        {
            try
            {
                // Returns code 999 when the port could not be opened. An exception thrown inside
                // SendCommand's own try block yields the default result.
                return SendCommand(() =>
                {
                    Logger.Info("Performing Purchase..");
                    return DeviceManager.Device.Purchase(sum, commissionSum);
                }, out _, new PaymentOperationResult(false, 999), false);
            }
            catch (Exception e)
            {
                // This branch, with code 1000 and a PosTerminalNotReady event, is reached only by
                // exceptions that escape SendCommand, such as those from a command run on an
                // already initialized device.
                Logger.Error("Ошибка. POS терминал не готов принимать платежи.");
                Logger.Error(e.Message, e);
                _eventManager.AddToEventLog(EventSource.PosTerminal, EventCode.PosTerminalNotReady);
                return new PaymentOperationResult(false, 1000);
            }
            finally
            {
                Logger.Info("Performing Purchase Finished");
            }
        }

        public PaymentOperationResult Confirm(PaymentInfo paymentInfo)
        {
            try
            {
                // Unlike Purchase, this closes the port afterwards when this call opened it.
                return SendCommand(() =>
                {
                    Logger.Info("Performing Confirm..");
                    return DeviceManager.Device.Confirm(paymentInfo);
                }, out _, new PaymentOperationResult(false, 999));
            }
            catch (Exception e)
            {
                Logger.Error("Ошибка. POS терминал не готов принимать платежи.");
                Logger.Error(e.Message, e);
                _eventManager.AddToEventLog(EventSource.PosTerminal, EventCode.PosTerminalNotReady);
                return new PaymentOperationResult(false, 1000);
            }
            finally
            {
                Logger.Info("Performing Confirm Finished");
            }
        }

        public void Dispose()
        {
            DeviceManager.Close();
        }

        private void PosTerminalOnPaymentStateChanged(object sender, PaymentStateEventArgs e)
        {
            // Re-raises the event with this manager as sender, so subscribers never see the device
            // object.
            PaymentStateChanged?.Invoke(this, e);
        }
    }
}
