/*
 * Wraps one IPosDevice and serializes its commands for callers on any thread. A static
 * AutoResetEvent acts as a gate: most methods take it before talking to the device and release it
 * afterwards. A successful Purchase keeps it taken until Confirm releases it, so nothing else runs
 * between the two. Every device command also passes through WaitInterval, which keeps at least the
 * configured delay since the previous command of any instance. Device status changes are forwarded
 * as this object's PaymentStateChanged.
 */
using System;
using System.Threading;
using Interfaces.Device;
using Interfaces.PosTerminal;
using Interfaces.PosTerminal.Enums;
using Interfaces.PosTerminal.Events;
using Interfaces.PosTerminal.Models;
using log4net;
using Garvifen.BusinessObjects.DataKeys;
using SettingsConfig;

namespace PosTerminal
{
    /// <summary>
    /// Терминал оплаты на POS-устройстве.
    /// </summary>
    public class PosTerminal : IPosTerminal
    {
        private static readonly ILog Logger = LogManager.GetLogger(nameof(PosTerminal));
        private static readonly object Locker = new object();
        private readonly SettingsManager _settingsManager;
        /// <summary>
        /// Static, so the pause is measured across all instances; it is guarded by Locker.
        /// </summary>
        private static DateTime LastCommandTime;
        private readonly IPosDevice _basePos;

        /// <summary>
        /// Starts signalled, so the first caller passes; because it is static, the gate is shared
        /// by every PosTerminal.
        /// </summary>
        private static readonly AutoResetEvent OperationResetEvent = new AutoResetEvent(true);

        /// <summary>
        /// Result code returned when a payment call arrives while the device is not initialized.
        /// </summary>
        private const int NotConnectedErrorCode = 999;

        public event EventHandler<PaymentStateEventArgs> PaymentStateChanged;

        public bool IsInitialized => _basePos.IsInitialized;

        public PosTerminal(SettingsManager settingsManager, IPosDevice basePos)
        {
            _settingsManager = settingsManager;
            _basePos = basePos;
            _basePos.PaymentStateChanged += BasePosOnPaymentStateChanged;
        }

        private void BasePosOnPaymentStateChanged(object sender, PaymentStateEventArgs e)
        {
            PaymentStateChanged?.Invoke(this, e);
        }

        private void TryCreateLib()
        {
            // When the POS is disabled in settings, the library is never created and Open returns
            // false; an exception is logged and then also falls through to the "POS disabled"
            // message.
            if (_settingsManager.Settings.DeviceSettings.UsePosTerminal)
            {
                try
                {
                    _basePos.TryCreateLib(_settingsManager.Settings.DeviceSettings.EnablePosLogs);
                    return;
                }
                catch (Exception ex)
                {
                    Logger.Error(ex.Message, ex);
                }
            }

            Logger.Info("POS disabled");
        }
        

        public bool Open(byte comPortNumber)
        {
            try
            {
                // Blocks until no other operation holds the gate, including a purchase that is
                // still waiting for Confirm.
                OperationResetEvent.WaitOne();
                if (IsInitialized) return true;
                if (!_basePos.LibCreated)
                {
                    TryCreateLib();
                    if (!_basePos.LibCreated) return false;
                }
                var result = this.SendCommandThrottle(() =>
                    _basePos.Open(comPortNumber, _settingsManager.Settings.DeviceSettings.WaitOperationTimeoutSeconds));
                // The ping that marks the device initialized runs only after Open succeeds, and
                // each step waits out the command delay.
                if (result) this.SendCommandThrottle(() => _basePos.OpenPing());

                // The result is the device's initialized flag, not the return value of either
                // call.
                return IsInitialized;
            }
            finally
            {
                OperationResetEvent.Set();
            }
        }

        public void Close()
        {
            try
            {
                OperationResetEvent.WaitOne();
                if (!IsInitialized) return;
                try
                {
                    _basePos.Close();
                }
                catch (Exception ex)
                {
                    Logger.Error(ex);
                }
            }
            finally
            {
                OperationResetEvent.Set();
            }
        }

        public string GetModel()
        {
            return _basePos.GetModel();
        }

        public string GetSerial()
        {
            // Checked before the gate is taken, so an uninitialized device returns at once without
            // waiting.
            if (!IsInitialized) return null;
            try
            {
                OperationResetEvent.WaitOne();
                return this.SendCommandThrottle(() => _basePos.GetSerial());
            }
            finally
            {
                OperationResetEvent.Set();
            }
        }

        public void Abort()
        {
            if (!IsInitialized) return;
            // Abort does not take the gate, so it can reach the device while a purchase holds it.
            // It acts only when IsBusy shows that an operation is running, and it uses a fixed
            // 2-second pause.
            if (!IsBusy) return;
            this.SendCommandThrottle(() => _basePos.Abort(), TimeSpan.FromSeconds(2));
            Logger.Info("Abort called");
        }

        public PaymentOperationResult Purchase(decimal sum, decimal commissionSum)
        {
            // The device is not contacted; the result carries NotConnectedErrorCode.
            if (!IsInitialized) return new PaymentOperationResult(false, NotConnectedErrorCode);

            var result = false;

            try
            {
                OperationResetEvent.WaitOne();
                result = this.SendCommandThrottle(() => _basePos.Purchase(
                        sum,
                        commissionSum));
                // Passing null returns a fresh snapshot of the payment data, whether or not the
                // purchase succeeded.
                var paymentInfo = _basePos.CollectPaymentInfo(null);
                PrintDebugInfo(paymentInfo);
                if (!result)
                {
                    Logger.Error($"POS Purchase ERROR");
                    return new PaymentOperationResult(false, paymentInfo);
                }

                Logger.Info($"POS Purchase OK");

                return new PaymentOperationResult(true, paymentInfo);
            }
            finally
            {
                // On success the gate stays taken for Confirm; on failure or an exception result
                // is still false, so the gate is released.
                if (!result) OperationResetEvent.Set();
            }
        }

        public PaymentOperationResult Confirm(PaymentInfo paymentInfo)
        {
            if (!IsInitialized) return new PaymentOperationResult(false, NotConnectedErrorCode);
            try
            {
                // If WaitOne(0) succeeds, the gate was free, so no purchase is pending and Confirm
                // is refused; the finally block hands the gate back.
                if (OperationResetEvent.WaitOne(0))
                {
                    return new PaymentOperationResult(false, paymentInfo);
                }

                var result = false;
                try
                {
                    // Called without WaitInterval, straight after the purchase; an exception
                    // counts as failure.
                    result = _basePos.Confirm();
                }
                catch (Exception ex)
                {
                    Logger.Error(ex);
                }

                // The payment data from Purchase is completed with any fields the device now
                // reports.
                paymentInfo = _basePos.CollectPaymentInfo(paymentInfo);
                PrintDebugInfo(paymentInfo);
                if (result)
                {
                    Logger.Info($"POS Confirm OK");
                    return new PaymentOperationResult(true, paymentInfo);
                }

                Logger.Error($"POS Confirm ERROR");
                return new PaymentOperationResult(false, paymentInfo);
            }
            finally
            {
                OperationResetEvent.Set();
            }
        }

        public bool Ping()
        {
            if (!IsInitialized) return false;
            // While busy it reports true without sending anything, because the gate is held;
            // otherwise it holds the gate itself until the ping is answered.
            if (!OperationResetEvent.WaitOne(0)) return true;
            try
            {
                return this.SendCommandThrottle(() => _basePos.Ping());
            }
            finally
            {
                OperationResetEvent.Set();
            }
        }

        public DeviceType DeviceType => _basePos.DeviceType;

        public bool IsBusy
        {
            get
            {
                // WaitOne(0) takes the gate when it is free, so it is set again at once; busy
                // means the gate was already taken.
                var result = OperationResetEvent.WaitOne(0);
                if (result) OperationResetEvent.Set();
                return !result;
            }
        }

        public bool CheckConnection(int timeout)
        {
            if (!IsInitialized) return false;
            try
            {
                OperationResetEvent.WaitOne();
                return this.SendCommandThrottle(() => _basePos.CheckConnection(timeout));
            }
            finally
            {
                OperationResetEvent.Set();
            }
        }

        public bool Settlement()
        {
            if (!IsInitialized) return false;
            try
            {
                OperationResetEvent.WaitOne();
                return this.SendCommandThrottle(() => _basePos.Settlement());
            }
            finally
            {
                OperationResetEvent.Set();
            }
        }

        public void Dispose()
        {
            // Unsubscribing first stops forwarding before the device is closed.
            _basePos.PaymentStateChanged -= BasePosOnPaymentStateChanged;
            Close();
        }

        /// <summary>
        /// Logs and rethrows any exception, so callers' finally blocks still release the gate.
        /// </summary>
        private T SendCommandThrottle<T>(Func<T> func, TimeSpan? delay = null)
        {
            try
            {
                WaitInterval(delay);
                return func.Invoke();
            }
            catch (Exception ex)
            {
                Logger.Error(ex.Message, ex);
                throw;
            }
        }

        private void SendCommandThrottle(Action func, TimeSpan? delay = null)
        {
            try
            {
                WaitInterval(delay);
                func.Invoke();
            }
            catch (Exception ex)
            {
                Logger.Error(ex.Message, ex);
                throw;
            }
        }

        private void WaitInterval(TimeSpan? delay)
        {
            // The default pause comes from PosCommandDelaySeconds. With a 2 s delay and the
            // previous command 0.5 s ago, it sleeps 1.5 s and then records now as the last command
            // time; the lock makes concurrent callers queue up.
            delay = delay ?? TimeSpan.FromSeconds(_settingsManager.Settings.DeviceSettings.PosCommandDelaySeconds);
            lock (Locker)
            {
                var diff = DateTime.Now - LastCommandTime;
                if (diff < delay) Thread.Sleep(delay.Value - diff);
                LastCommandTime = DateTime.Now;
            }
        }
        
        private static void PrintDebugInfo(PaymentInfo cardInfo)
        {
            Logger.Info($"POS InvoiceNumber = {cardInfo.InvoiceNum}; RRN = {cardInfo.TransactionRrn}, AuthCode = {cardInfo.AuthCode}");
            Logger.Info($"POS LastErrorCode: {cardInfo.LastErrorCode}, LastResult: {cardInfo.ResultCode}, ResponseCode: {cardInfo.ResponseCode}");
        }
    }
}
