/*
 * Drives a Verifone terminal through a COM library that reports back through events rather than
 * return values. Each command resets the static ResponseEvent, calls the library and waits in
 * WaitResponse. The wait ends when the transaction-complete handler stores the code in AuthCode
 * and sets the event, or when a timeout passes. Message events update _statusMessage, which is
 * mapped to a PosOperationStatus and raised as PaymentStateChanged. PurchasePending stays reset
 * from a purchase until Confirm, so Abort can tell whether a sale is in progress.
 */
using System;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using Interfaces.Device;
using Interfaces.PosTerminal.Enums;
using Interfaces.PosTerminal.Events;
using Interfaces.PosTerminal.Models;
using log4net;
using Garvifen.BusinessObjects.DataKeys;

namespace PosTerminal
{
    public class PosVerifone : BasePos
    {
        /// <summary>
        /// Guards the status text and state changes, while ResponseLocker guards AuthCode; both
        /// locks are static.
        /// </summary>
        private static readonly object StatusLocker = new object();
        private static readonly object ResponseLocker = new object();

        private volatile PosOperationStatus _currentState = PosOperationStatus.Idle;
        private int _waitOperationTimeoutSeconds;
        private bool _isInitialized;
        /// <summary>
        /// Last code from the completion handler; it is read only through the AuthCode property.
        /// </summary>
        private uint _authCode;
        private string _statusMessage;
        private AXECR98Lib.AxECRClass98Class _lib;

        private const byte OkResult = 0;

        // Хардкод для таймаута
        private const uint CustomFailedAuthCode = 50020;

        // Функциональное событие "Операция завершена"
        private static readonly ManualResetEvent ResponseEvent = new ManualResetEvent(false);
        // Функциональное событие "Нет запущенных операций продажи"
        private static readonly ManualResetEvent PurchasePending = new ManualResetEvent(true);

        public override bool IsInitialized => _isInitialized;
        public override DeviceType DeviceType => DeviceType.Verifone;

        public override bool LibCreated => _lib != null;

        /// <summary>
        /// Written by the completion handler and read by waiting commands, so both sides go through
        /// ResponseLocker.
        /// </summary>
        public uint AuthCode
        {
            get
            {
                lock (ResponseLocker)
                {
                    return _authCode;
                }
            }
            set
            {
                lock (ResponseLocker)
                {
                    _authCode = value;
                }
            }
        }
        
        public override void TryCreateLib(bool enableLogs)
        {
            var mre = new ManualResetEvent(false);
            ThreadPool.QueueUserWorkItem(_ =>
            {
                try
                {
                    // Created on a thread-pool thread while the caller blocks, with the handlers
                    // attached right away; a failure is only logged and leaves _lib null.
                    _lib = new AXECR98Lib.AxECRClass98Class();
                    _lib.OnTrxComplete += LibOnOnTrxComplete;
                    _lib.OnMsgReceived += LibOnOnMsgReceived;
                }
                catch(Exception ex)
                {
                    Logger.Error(ex.Message, ex);
                }
                finally
                {
                    mre.Set();    
                }
            });
            mre.WaitOne();
        }

        public override bool Open(byte comPortNumber, int waitOperationTimeoutSeconds)
        {
            // Does nothing when the terminal is already initialized.
            if (_isInitialized) return true;
            _waitOperationTimeoutSeconds = waitOperationTimeoutSeconds;
            
            try
            {
                // Success only means that PosOpen did not throw; the terminal is first asked to
                // answer in OpenPing. An exception goes to the console, not to the logger.
                _lib.PosOpen(comPortNumber);
                return true;
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex);
                return false;
            }
        }

        public override bool OpenPing()
        {
            _isInitialized = Ping();
            return IsInitialized;
        }

        public override bool Close()
        {
            _lib.PosClose();
            _isInitialized = false;
            return true;
        }

        public override bool Ping()
        {
            ResponseEvent.Reset();
            _lib.PosPing();
            // Uses a fixed 10-second wait; the result is true only when a response arrived in time
            // with code 0.
            var result = WaitResponse(out var code, 10);
            if (!result) return false;
            return code == OkResult;
        }

        public override string GetModel()
        {
            return "POS Verifone";
        }

        public override string GetSerial()
        {
            // Asks the library directly, without the ResponseEvent wait.
            return _lib.PosGetInfo();
        }

        public override void Abort()
        {
            try
            {
                // An abort is sent only while a purchase keeps PurchasePending reset.
                if (PurchasePending.WaitOne(0))
                {
                    Logger.Info("Nothing to abort. No purchase performing");
                    return;
                }

                _lib.PosAbortTrx();
                // Waits at most 15 milliseconds for the purchase to finish; only a COMException is
                // caught, and anything else reaches the caller.
                PurchasePending.WaitOne(15);
            }
            catch (COMException ce)
            {
                Logger.Error(ce);
            }
        }

        public override bool Purchase(decimal sum, decimal commissionSum)
        {
            // Resetting PurchasePending marks a sale in progress for Abort.
            PurchasePending.Reset();
            ResponseEvent.Reset();
            var result = false;
            try
            {
                // The amount is passed as a double of sum plus commission, e.g. 12.34 + 0.50 gives
                // 12.84.
                _lib.PosPurchase((double)(sum + commissionSum), 0);

                var responded = WaitResponse(out var code);
                // WaitResponse returns true when the completion event came in time, so false here
                // means a timeout.
                if (!responded)
                {
                    return false;
                }

                result = code == OkResult;
            }
            finally
            {
                // A successful purchase keeps PurchasePending reset until Confirm sets it; on
                // failure or an exception it is set here.
                if(!result) PurchasePending.Set();
            }

            return result;
        }

        public override bool Confirm()
        {
            try
            {
                ResponseEvent.Reset();
                _lib.PosConfirm();
                var responded = WaitResponse(out var code);
                if (!responded)
                {
                    return false;
                }

                return code == OkResult;
            }
            finally
            {
                // Sets PurchasePending whatever the outcome, which ends the pending sale.
                PurchasePending.Set();
            }
        }

        public override bool CheckConnection(int timeout)
        {
            ResponseEvent.Reset();
            _lib.PosEchoTest();
            var result = WaitResponse(out var _, timeout);
            // Succeeds only when a response came in time and the last status text contains
            // "СХВАЛЕНО"; the code from the response is ignored.
            return result && _statusMessage.Contains("СХВАЛЕНО");
        }

        public override bool Settlement()
        {
            ResponseEvent.Reset();
            _lib.PosSettleReported();
            var responded = WaitResponse(out var code);
            // After a timely response the totals are read, and the result is true only for code 0.
            if (!responded) return false;
            CollectTotals();
            return code == OkResult;
        }

        public override PaymentInfo CollectPaymentInfo(PaymentInfo cardInfo)
        {
            // ExpDate joins month and year with a slash, and ResponseCode is the last code from
            // the completion handler.
            var info = new PaymentInfo
            {
                CardHolderName = _lib.CardName,
                CardNumber = _lib.TrxPANp,
                TransactionRrn = _lib.TrxRRNp,
                Amount = _lib.LastTrxAmount.ToString(CultureInfo.InvariantCulture),
                AuthCode = _lib.ApprovalCode,
                CurrencyCode = _lib.CurrencyCode.ToString(),
                ExpDate = $"{_lib.CardExpireMonth}/{_lib.CardExpireYear}",
                InvoiceNum = _lib.InvoceNumber.ToString(),
                IssuerName = _lib.IssuerName,
                PosTerminalId = _lib.TerminalID,
                PosMerchantId = _lib.MerchantId,
                ResponseCode = AuthCode.ToString()
            };
            if (cardInfo == null) return info;

            // Works the same way as the Ingenico merge: only keys that are empty in cardInfo take
            // fresh values, but here ResponseCode is not overwritten afterwards.
            foreach (var key in PosDataKeys.PaymentInfoKeys)
            {
                var fallback = cardInfo.Value(key);
                if (!string.IsNullOrEmpty(fallback)) continue;
                var current = info.Value(key);
                if (string.IsNullOrEmpty(current)) continue;
                cardInfo.SetValue(key, current);
            }
            return cardInfo;
        }

        public override SettlementInfo CollectTotals()
        {
            return new SettlementInfo
            {
                TotalsDebitAmt = _lib.LastTrxAmount, 
                TotalsDebitNum = (uint)_lib.SalesCount,
                TotalsCreditNum = (uint)_lib.TotalTrxCount, 
                TotalsCreditAmt = _lib.LastTrxTotalAmount, 
                TotalsCancelledAmt = _lib.LastTrxAddAmount, 
                TotalsCancelledNum = (uint)_lib.RefundsCount
            };
        }

        private bool WaitResponse(out uint authCode, int? timeoutSec = null)
        {
            // When no timeout is given, the one stored by Open is used.
            if(timeoutSec == null) timeoutSec = _waitOperationTimeoutSeconds;
            if (ResponseEvent.WaitOne(TimeSpan.FromSeconds(timeoutSec.Value)))
            {
                authCode = AuthCode;
                return true;
            }

            // У Verifone иногда таймаут, поэтому присваиваем параметру произвольный код.
            authCode = AuthCode == 0 ?
                CustomFailedAuthCode : // Значение 0 = успех, поэтому для таймаута делаем код ошибки
                AuthCode;
            // After a timeout the event is left set until the next command resets it.
            ResponseEvent.Set();
            Logger.Info($"Timeout {timeoutSec} occured");
            return false;
        }

        /// <summary>
        /// Обработчик события завершения операции, возвращает код ответа.
        /// </summary>
        private void LibOnOnTrxComplete(uint authCode)
        {
            // The code is stored before the event is set, so the waiting thread reads the new
            // value.
            AuthCode = authCode;
            ResponseEvent.Set();
        }

        /// <summary>
        /// Обработчик события передачи сообщения от сервера верификоне, возвращает текст ответа в формате Windows-1251.
        /// </summary>
        private void LibOnOnMsgReceived(string statusMessage)
        {
            // Reinterprets the text: its bytes in the system ANSI code page are decoded as
            // windows-1251.
            var message = ChangeEncoding(statusMessage, Encoding.Default, Encoding.GetEncoding("windows-1251"));

            // Unchanged text raises nothing; the check is repeated under StatusLocker so that one
            // change raises one event.
            if (_statusMessage == message) return;
            lock (StatusLocker)
            {
                if (message == _statusMessage) return;
            
                _statusMessage = message;
                // The state comes from the full message text through VerifoneTextStatusDictionary.
                _currentState = GetState(_statusMessage);
                OnPaymentStateChanged(new PaymentStateEventArgs(_currentState));
            }

            Logger.Info($"statusMessage = {message}");
        }

        /// <summary>
        /// Получение функционального события по коду состояния устройства.
        /// </summary>
        private static PosOperationStatus GetState(string statusMessage)
        {
            return VerifoneTextStatusDictionary.GetState(statusMessage);
        }
        
        // Метод конвертации кодировок (в нашем случае из ANSI в Unicode)
        private static string ChangeEncoding(string text, Encoding sourceEncoding, Encoding targetEncoding)
        {
            // Round-trips the string through bytes: it encodes with the source encoding and
            // decodes with the target.
            return targetEncoding.GetString(sourceEncoding.GetBytes(text));
        }
    }
}
