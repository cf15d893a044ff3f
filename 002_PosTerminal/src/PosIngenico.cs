/*
 * Drives an Ingenico terminal through a COM library object: each command is started on the
 * library, and then WaitResultEx polls LastResult until it leaves its pending value or a timeout
 * expires. Open stores the timeout that all waits default to. Once the terminal answers, OpenPing
 * starts a background thread that polls the library's status code and raises PaymentStateChanged
 * on every change. Close clears the initialized flag, which ends that thread. Payment and totals
 * data are read from library properties after a command has finished.
 */
using System;
using System.Diagnostics;
using System.Threading;
using ECRCommXLib;
using Interfaces.Device;
using Interfaces.PosTerminal.Enums;
using Interfaces.PosTerminal.Events;
using Interfaces.PosTerminal.Models;
using Garvifen.BusinessObjects.DataKeys;

namespace PosTerminal
{
    public class PosIngenico : BasePos
    {
        /// <summary>
        /// Null until TryCreateLib succeeds; the command methods use it without a null check, so
        /// LibCreated must be true first.
        /// </summary>
        private ECRCommXLib.BPOS1LibClass _lib;

        private const byte MerchantId = 1;
        private const int BaudRate = 115200;
        private const byte OkResult = 0;

        /// <summary>
        /// Poll interval for both the result wait and the status thread.
        /// </summary>
        private const int PollIntervalMilliseconds = 50;
        
        private bool _isInitialized;
        public override bool IsInitialized => _isInitialized;

        /// <summary>
        /// Last status reported to subscribers; volatile because CheckStateChanged reads it outside
        /// the lock before comparing it again inside.
        /// </summary>
        private volatile PosOperationStatus _currentState = PosOperationStatus.Idle;
        
        Thread _stateThread;
        private static readonly object StatusLocker = new object();
        private int _waitOperationTimeoutSeconds;

        public override DeviceType DeviceType => DeviceType.Ingenico;

        public override bool LibCreated => _lib != null;

        public override void TryCreateLib(bool enableLogs)
        {
            // Builds the COM object on a thread-pool thread and blocks until that work ends; a
            // failure is only logged, leaving _lib null so LibCreated reports false.
            var mre = new ManualResetEvent(false);
            ThreadPool.QueueUserWorkItem(_ =>
            {
                try
                {
                    _lib = new ECRCommXLib.BPOS1LibClass();
                    if (enableLogs)
                    {
                        _lib.useLogging(1, GetLogFullFilePath(GetLogDirectoryPath()));
                    }
                }
                catch (Exception ex)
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
            _waitOperationTimeoutSeconds = waitOperationTimeoutSeconds;
            
            // The outcome is read from LastResult afterwards, not from this call.
            _lib.CommOpen(comPortNumber, BaudRate);
            return WaitResultEx() == OkResult;
        }

        public override bool OpenPing()
        {
            _isInitialized = Ping();
            if (!IsInitialized) return false;

            // The polling thread starts only after a successful ping and runs for as long as
            // IsInitialized stays true.
            _stateThread = new Thread(ReadState);
            _stateThread.Start();

            return true;
        }

        public override bool Close()
        {
            _lib.CommClose();
            // Clearing the flag makes ReadState's loop exit on its next pass.
            _isInitialized = false;
            return true;
        }

        public override bool Ping()
        {
            _lib.Ping();
            return WaitResultEx() == OkResult;
        }

        public override string GetModel()
        {
            return "POS Ingenico";
        }

        public override string GetSerial()
        {
            _lib.POSGetInfo();
            return WaitResultEx() == OkResult ? _lib.TerminalInfo : null;
        }

        public override void Abort()
        {
            _lib.Cancel();
        }

        public override bool Purchase(decimal sum, decimal commissionSum)
        {
            // The amount goes in minor units: sum 12.34 with commission 0.50 gives 12.84 * 100 =
            // 1284, and the cast drops any fraction below that.
            _lib.Purchase(
                (uint)((sum + commissionSum) * 100),
                0, // byCurrencyType
                1); // byAddData
            // A purchase waits twice the configured timeout, e.g. 60 seconds when Open was given
            // 30.
            var result = WaitResultEx(timeout: _waitOperationTimeoutSeconds * 2);
            return result == OkResult;
        }

        public override bool Confirm()
        {
            _lib.Confirm();
            var result = WaitResultEx();
            return result == OkResult;
        }

        public override bool CheckConnection(int timeout)
        {
            _lib.CheckConnection(MerchantId);
            return WaitResultEx(timeout: timeout) == OkResult;
        }

        public override bool Settlement()
        {
            _lib.Settlement(MerchantId);
            return WaitResultEx() == OkResult;
        }
        
        /// <summary>
        /// Polls every 50 ms while LastResult is 2 and stops once it changes or the timeout in
        /// seconds has elapsed. It then returns LastResult whatever it is, so a timeout of 0 reads
        /// the value once without waiting.
        /// </summary>
        private byte WaitResultEx(int? timeout = null)
        {
            if (timeout == null)
            {
                timeout = _waitOperationTimeoutSeconds;
            }
            var timer = new Stopwatch();
            timer.Start();
            while (_lib.LastResult == 2 && timer.Elapsed < TimeSpan.FromSeconds(timeout.Value))
            {
                Thread.Sleep(TimeSpan.FromMilliseconds(PollIntervalMilliseconds));
            }
                
            timer.Stop();
            return _lib.LastResult;
        }

        private void ReadState()
        {
            while (IsInitialized)
            {
                // A code that is not a PosOperationStatus value is reported as Idle rather than
                // dropped.
                var code = _lib.LastStatMsgCode;
                var state = PosOperationStatus.Idle;
                if (Enum.IsDefined(typeof(PosOperationStatus), code))
                    state = (PosOperationStatus) code;
                CheckStateChanged(state);
                Thread.Sleep(TimeSpan.FromMilliseconds(PollIntervalMilliseconds));
            }
        }

        private void CheckStateChanged(PosOperationStatus state)
        {
            // A quick check is made first and repeated under the lock, so one change raises one
            // event; handlers run while the lock is held.
            if (state == _currentState) return;
            lock (StatusLocker)
            {
                if (state == _currentState) return;
                _currentState = state;
                OnPaymentStateChanged(new PaymentStateEventArgs(_currentState));
            }
        }

        public override PaymentInfo CollectPaymentInfo(PaymentInfo cardInfo)
        {
            var info = new PaymentInfo
            {
                CardHolderName = _lib.CardHolder,
                CardNumber = _lib.PAN,
                TransactionRrn = _lib.RRN,
                Amount = _lib.Amount.ToString(),
                AuthCode = _lib.AuthCode,
                CurrencyCode = _lib.CurrencyCode,
                ExpDate = _lib.ExpDate,
                InvoiceNum = _lib.InvoiceNum.ToString(),
                IssuerName = _lib.IssuerName,
                PosTerminalId = _lib.TerminalID,
                PosMerchantId = _lib.MerchantID,
                ResponseCode = _lib.ResponseCode.ToString(),
                ResultCode = _lib.LastResult.ToString()
            };
            // With no card data given, the fresh snapshot is returned as is.
            if (cardInfo == null) return info;
            
            // Merge: a key already filled in cardInfo keeps its value, and only empty keys take
            // the fresh one, so an RRN kept from the purchase survives even if the library now
            // reports another.
            foreach (var key in PosDataKeys.PaymentInfoKeys)
            {
                var fallback = cardInfo.Value(key);
                if (!string.IsNullOrEmpty(fallback)) continue;
                var current = info.Value(key);
                if (string.IsNullOrEmpty(current)) continue;
                cardInfo.SetValue(key, current);
            }

            // The result and response codes always come from the latest command and override what
            // cardInfo held.
            cardInfo.ResponseCode = _lib.ResponseCode.ToString();
            cardInfo.ResultCode = _lib.LastResult.ToString();
            
            return cardInfo;
        }

        public override SettlementInfo CollectTotals()
        {
            // Totals are read as the library holds them after the last command, such as
            // Settlement.
            return new SettlementInfo
            {
                TotalsDebitAmt = _lib.TotalsDebitAmt,
                TotalsDebitNum = _lib.TotalsDebitNum,
                TotalsCreditNum = _lib.TotalsCreditNum,
                TotalsCancelledAmt = _lib.TotalsCancelledAmt,
                TotalsCancelledNum = _lib.TotalsCancelledNum,
                TotalsCreditAmt = _lib.TotalsCreditAmt
            };
        }
    }
}
