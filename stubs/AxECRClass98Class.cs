/*
 * Stand-in for the Verifone terminal's vendor COM library, which is not available here. It acts as
 * a terminal wired to serial port AttachedPort and answers each command later through its events:
 * OnMsgReceived with the Ukrainian display text, handed over as ANSI text the way the COM library
 * does (windows-1251 bytes read in the system code page), and OnTrxComplete with the result code,
 * 0 for approved. A purchase shows its texts, refuses a zero amount, ends with a nonzero code after
 * PosAbortTrx, and otherwise keeps its amount and the data of the card the client presents.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;

namespace AXECR98Lib
{
    public class AxECRClass98Class
    {
        public const byte AttachedPort = 1;
        private const uint Approved = 0, Declined = 5, InvalidAmount = 13, NoConnection = 91;
        private const int AnswerMilliseconds = 50, TextMilliseconds = 1000;
        private static int _lastInvoice;

        private readonly ManualResetEvent _abort = new ManualResetEvent(false);
        private volatile bool _open;
        private bool _confirmPending;
        private uint _salesAmount;
        private int _salesCount;

        public event Action<string> OnMsgReceived;
        public event Action<uint> OnTrxComplete;

        public uint LastTrxAmount { get; private set; }
        public uint LastTrxTotalAmount { get; private set; }
        public uint LastTrxAddAmount { get; }
        public int SalesCount { get; private set; }
        public int TotalTrxCount => SalesCount + RefundsCount;
        public int RefundsCount { get; }
        public uint InvoceNumber { get; private set; }
        public int CurrencyCode { get; private set; }
        public int CardExpireMonth { get; private set; }
        public int CardExpireYear { get; private set; }
        public string CardName { get; private set; }
        public string TrxPANp { get; private set; }
        public string TrxRRNp { get; private set; }
        public string ApprovalCode { get; private set; }
        public string IssuerName { get; private set; }
        public string TerminalID { get; private set; }
        public string MerchantId { get; private set; }

        public void PosOpen(int port)
        {
            if (port != AttachedPort) throw new COMException($"No terminal answers on COM{port}");
            _open = true;
        }

        public void PosClose()
        {
            _open = false;
        }

        public void PosPing()
        {
            Answer(() => _open ? Approved : NoConnection);
        }

        public void PosEchoTest()
        {
            Answer(() =>
            {
                if (!_open) return NoConnection;
                Show("СХВАЛЕНО");
                return Approved;
            });
        }

        public string PosGetInfo()
        {
            return _open ? "VF" + AttachedPort.ToString("D8") : null;
        }

        public void PosPurchase(double amount, int currency)
        {
            _abort.Reset();
            Answer(() =>
            {
                if (!_open) return NoConnection;
                if (amount <= 0)
                {
                    Show("ВІДМОВА");
                    return InvalidAmount;
                }
                foreach (var text in new[] { "ВСТАВТЕ КАРТКУ", "ВВЕДІТЬ PIN", "ЗАЧЕКАЙТЕ" })
                {
                    Show(text);
                    if (_abort.WaitOne(TextMilliseconds))
                    {
                        Show("СКАСОВАНО");
                        return Declined;
                    }
                }
                LastTrxAmount = (uint)Math.Round(amount * 100);
                InvoceNumber = (uint)Interlocked.Increment(ref _lastInvoice);
                CurrencyCode = 980;
                CardName = "TEST CARDHOLDER";
                TrxPANp = "5100********0008";
                CardExpireMonth = 12;
                CardExpireYear = 30;
                TrxRRNp = DateTime.Now.ToString("yyMMdd") + InvoceNumber.ToString("D6");
                ApprovalCode = (InvoceNumber * 7907 % 1000000).ToString("D6");
                IssuerName = "TEST BANK";
                TerminalID = PosGetInfo();
                MerchantId = "MERCHANT02";
                _confirmPending = true;
                Show("СХВАЛЕНО");
                return Approved;
            });
        }

        public void PosAbortTrx()
        {
            _abort.Set();
        }

        public void PosConfirm()
        {
            Answer(() =>
            {
                if (!_open || !_confirmPending) return Declined;
                _confirmPending = false;
                _salesAmount += LastTrxAmount;
                _salesCount++;
                return Approved;
            });
        }

        public void PosSettleReported()
        {
            Answer(() =>
            {
                if (!_open) return NoConnection;
                LastTrxTotalAmount = _salesAmount;
                SalesCount = _salesCount;
                _salesAmount = 0;
                _salesCount = 0;
                return Approved;
            });
        }

        /// <summary>
        /// Runs a command on the terminal's own thread and reports its result code when it is done.
        /// </summary>
        private void Answer(Func<uint> command)
        {
            ThreadPool.QueueUserWorkItem(_ =>
            {
                Thread.Sleep(AnswerMilliseconds);
                OnTrxComplete?.Invoke(command());
            });
        }

        private void Show(string text)
        {
            OnMsgReceived?.Invoke(Encoding.Default.GetString(Encoding.GetEncoding("windows-1251").GetBytes(text)));
        }
    }
}
