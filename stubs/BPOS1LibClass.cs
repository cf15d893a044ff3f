/*
 * Stand-in for the Ingenico terminal's vendor COM library, which is not available here. It acts as
 * a terminal wired to serial port AttachedPort: each command sets LastResult to Pending and
 * finishes on its own a moment later. A purchase passes through the status codes of
 * PosOperationStatus, refuses a zero amount, ends unpaid when Cancel comes first, and otherwise
 * keeps its amount and the data of the card the client presents. Confirmed purchases add up to
 * the totals of the next settlement.
 */
using System;
using System.IO;
using System.Threading;
using Interfaces.PosTerminal.Enums;

namespace ECRCommXLib
{
    /// <summary>
    /// Imitates the Ingenico library's terminal with no serial link: CommOpen succeeds only for
    /// port AttachedPort and ignores the baud rate, whereas the real library opens that serial port
    /// at that rate to reach the terminal.
    /// </summary>
    public class BPOS1LibClass
    {
        public const byte AttachedPort = 1;
        private const byte Ok = 0, Failed = 1, Pending = 2;
        private const int AnswerMilliseconds = 50, StatusMilliseconds = 1000;
        private static int _lastInvoice;

        private readonly ManualResetEvent _cancel = new ManualResetEvent(false);
        private volatile bool _open;
        private volatile byte _lastResult;
        private volatile byte _lastStatMsgCode;
        private bool _confirmPending;
        private string _logFile;
        private uint _debitAmount, _debitCount;

        public byte LastResult => _lastResult;
        public byte LastStatMsgCode => _lastStatMsgCode;
        public string TerminalInfo => "ING" + AttachedPort.ToString("D6");
        public uint Amount { get; private set; }
        public uint InvoiceNum { get; private set; }
        public uint ResponseCode { get; private set; }
        public string CardHolder { get; private set; }
        public string PAN { get; private set; }
        public string ExpDate { get; private set; }
        public string IssuerName { get; private set; }
        public string RRN { get; private set; }
        public string AuthCode { get; private set; }
        public string CurrencyCode { get; private set; }
        public string TerminalID { get; private set; }
        public string MerchantID { get; private set; }
        public uint TotalsDebitAmt { get; private set; }
        public uint TotalsDebitNum { get; private set; }
        public uint TotalsCreditAmt { get; }
        public uint TotalsCreditNum { get; }
        public uint TotalsCancelledAmt { get; }
        public uint TotalsCancelledNum { get; }

        public void useLogging(int level, string fileName)
        {
            _logFile = fileName;
        }

        public void CommOpen(byte port, int baudRate)
        {
            Run($"CommOpen {port} {baudRate}", () => _open = port == AttachedPort);
        }

        public void CommClose()
        {
            _open = false;
        }

        public void Ping()
        {
            Run("Ping", () => _open);
        }

        public void POSGetInfo()
        {
            Run("POSGetInfo", () => _open);
        }

        public void CheckConnection(byte merchantId)
        {
            Run("CheckConnection", () => _open);
        }

        public void Purchase(uint amount, byte currencyType, byte addData)
        {
            _cancel.Reset();
            Run($"Purchase {amount}", () =>
            {
                ResponseCode = 0;
                if (!_open || amount == 0)
                {
                    ResponseCode = 13;
                    return false;
                }
                foreach (var status in new[] { PosOperationStatus.WaitingForCard, PosOperationStatus.WaitingForPin, PosOperationStatus.Authorizing })
                {
                    _lastStatMsgCode = (byte)status;
                    if (_cancel.WaitOne(StatusMilliseconds)) break;
                }
                _lastStatMsgCode = (byte)PosOperationStatus.Idle;
                if (_cancel.WaitOne(0)) return false;

                Amount = amount;
                InvoiceNum = (uint)Interlocked.Increment(ref _lastInvoice);
                CardHolder = "TEST CARDHOLDER";
                PAN = "4000********0002";
                ExpDate = "1230";
                IssuerName = "TEST BANK";
                RRN = DateTime.Now.ToString("yyMMdd") + InvoiceNum.ToString("D6");
                AuthCode = (InvoiceNum * 7919 % 1000000).ToString("D6");
                CurrencyCode = "980";
                TerminalID = TerminalInfo;
                MerchantID = "MERCHANT01";
                return _confirmPending = true;
            });
        }

        public void Cancel()
        {
            _cancel.Set();
        }

        public void Confirm()
        {
            Run("Confirm", () =>
            {
                if (!_open || !_confirmPending) return false;
                _confirmPending = false;
                _debitAmount += Amount;
                _debitCount++;
                return true;
            });
        }

        public void Settlement(byte merchantId)
        {
            Run("Settlement", () =>
            {
                if (!_open) return false;
                TotalsDebitAmt = _debitAmount;
                TotalsDebitNum = _debitCount;
                _debitAmount = _debitCount = 0;
                return true;
            });
        }

        /// <summary>
        /// Starts a command: LastResult stays Pending until the terminal has answered.
        /// </summary>
        private void Run(string command, Func<bool> answer)
        {
            _lastResult = Pending;
            if (_logFile != null) File.AppendAllText(_logFile, $"{DateTime.Now:HH:mm:ss.fff} {command}{Environment.NewLine}");
            ThreadPool.QueueUserWorkItem(_ =>
            {
                Thread.Sleep(AnswerMilliseconds);
                _lastResult = answer() ? Ok : Failed;
            });
        }
    }
}
