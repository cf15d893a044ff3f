/*
 * Contracts and models of card payments: the terminal that PosTerminal implements, the two
 * managers the kiosk program drives, the states a payment passes through, and what a payment or a
 * settlement returns. PaymentInfo keeps its fields by key, so Value and SetValue see the same data
 * as its properties; PosDataKeys.PaymentInfoKeys lists those keys.
 */
using System;
using System.Collections.Generic;
using Interfaces.Device;
using Interfaces.PosTerminal.Enums;
using Interfaces.PosTerminal.Events;
using Interfaces.PosTerminal.Models;

namespace Interfaces.PosTerminal
{
    /// <summary>
    /// The device the search manager holds and opens; Open takes the serial port number, and
    /// Program's search manager calls it with port 1. The search manager reports its busy state
    /// from IsBusy.
    /// </summary>
    public interface IPosTerminal : IDevice, IDisposable
    {
        DeviceType DeviceType { get; }
        bool IsBusy { get; }
        /// <summary>
        /// Each event carries one PosOperationStatus, so a subscriber sees a purchase only as the
        /// sequence of those four states.
        /// </summary>
        event EventHandler<PaymentStateEventArgs> PaymentStateChanged;
        bool Open(byte comPortNumber);
        /// <summary>
        /// The sum and the commission are passed separately. Program parses both with the invariant
        /// culture, so "12.50" means twelve and a half. It calls Confirm only when Purchase
        /// returned Success, passing on the PaymentInfo of that result.
        /// </summary>
        PaymentOperationResult Purchase(decimal sum, decimal commissionSum);
        PaymentOperationResult Confirm(PaymentInfo paymentInfo);
        void Abort();
        bool Ping();
        bool CheckConnection(int timeout);
        bool Settlement();
        string GetModel();
        string GetSerial();
    }

    /// <summary>
    /// The manager the kiosk program drives for payments. Program disposes it in a using block,
    /// which ends after the settlement, so Dispose runs last.
    /// </summary>
    public interface IPosPaymentManager : IDisposable
    {
        bool IsBusy { get; }
        event EventHandler<PaymentStateEventArgs> PaymentStateChanged;
        bool Open();
        bool Activate();
        bool Deactivate();
        PaymentOperationResult Purchase(decimal sum, decimal commissionSum);
        PaymentOperationResult Confirm(PaymentInfo paymentInfo);
        void Abort();
        bool Ping();
        /// <summary>
        /// Unlike the terminal's CheckConnection, this one takes no timeout, so the manager has to
        /// supply one itself.
        /// </summary>
        bool CheckConnection();
        string GetModel();
        string GetSerial();
    }

    /// <summary>
    /// Program builds this manager over the same search manager, and so the same terminal, as the
    /// payment manager.
    /// </summary>
    public interface IPosSettlementManager : IDisposable
    {
        bool IsInitialized { get; }
        InitializePriority InitPriority { get; }
        bool Initialize();
        void Uninitialize();
        SettlementOperationResult Settlement();
    }
}

namespace Interfaces.PosTerminal.Enums
{
    /// <summary>
    /// The terminal's status codes; byte is the type of the Ingenico library's status code.
    /// </summary>
    public enum PosOperationStatus : byte
    {
        /// <summary>
        /// The numbers must stay as they are: the Ingenico stub casts these values to byte for
        /// LastStatMsgCode, so renumbering them would break that mapping.
        /// </summary>
        Idle = 0,
        WaitingForCard = 1,
        WaitingForPin = 2,
        Authorizing = 3
    }
}

namespace Interfaces.PosTerminal.Events
{
    public class PaymentStateEventArgs : EventArgs
    {
        public PaymentStateEventArgs(PosOperationStatus state)
        {
            State = state;
        }

        public PosOperationStatus State { get; }
    }
}

namespace Interfaces.PosTerminal.Models
{
    public class PaymentInfo
    {
        /// <summary>
        /// The keys are property names taken through nameof, so renaming a property also renames
        /// its key. PosDataKeys builds its list the same way and follows the rename.
        /// </summary>
        private readonly Dictionary<string, string> _values = new Dictionary<string, string>();

        /// <summary>
        /// A key that was never set gives null. Program prints such a field as nothing after "=". A
        /// null key makes the Dictionary throw ArgumentNullException.
        /// </summary>
        public string Value(string key)
        {
            return _values.TryGetValue(key, out var value) ? value : null;
        }

        /// <summary>
        /// This overwrites any earlier value. A stored null reads back the same as a missing key.
        /// </summary>
        public void SetValue(string key, string value)
        {
            _values[key] = value;
        }

        /// <summary>
        /// For example, setting CardNumber and then calling Value("CardNumber") returns the same
        /// string.
        /// </summary>
        public string CardHolderName { get => Value(nameof(CardHolderName)); set => SetValue(nameof(CardHolderName), value); }
        public string CardNumber { get => Value(nameof(CardNumber)); set => SetValue(nameof(CardNumber), value); }
        public string TransactionRrn { get => Value(nameof(TransactionRrn)); set => SetValue(nameof(TransactionRrn), value); }
        public string Amount { get => Value(nameof(Amount)); set => SetValue(nameof(Amount), value); }
        public string AuthCode { get => Value(nameof(AuthCode)); set => SetValue(nameof(AuthCode), value); }
        public string CurrencyCode { get => Value(nameof(CurrencyCode)); set => SetValue(nameof(CurrencyCode), value); }
        public string ExpDate { get => Value(nameof(ExpDate)); set => SetValue(nameof(ExpDate), value); }
        public string InvoiceNum { get => Value(nameof(InvoiceNum)); set => SetValue(nameof(InvoiceNum), value); }
        public string IssuerName { get => Value(nameof(IssuerName)); set => SetValue(nameof(IssuerName), value); }
        public string PosTerminalId { get => Value(nameof(PosTerminalId)); set => SetValue(nameof(PosTerminalId), value); }
        public string PosMerchantId { get => Value(nameof(PosMerchantId)); set => SetValue(nameof(PosMerchantId), value); }
        public string ResponseCode { get => Value(nameof(ResponseCode)); set => SetValue(nameof(ResponseCode), value); }
        public string ResultCode { get => Value(nameof(ResultCode)); set => SetValue(nameof(ResultCode), value); }
        public string LastErrorCode { get => Value(nameof(LastErrorCode)); set => SetValue(nameof(LastErrorCode), value); }
    }

    public class PaymentOperationResult
    {
        /// <summary>
        /// This constructor leaves PaymentInfo null. That is why Program reads result.PaymentInfo
        /// through ?. before printing the fields.
        /// </summary>
        public PaymentOperationResult(bool success, int code)
        {
            Success = success;
            Code = code;
        }

        /// <summary>
        /// This constructor leaves Code at 0, which matches a payment that reached the terminal.
        /// </summary>
        public PaymentOperationResult(bool success, PaymentInfo paymentInfo)
        {
            Success = success;
            PaymentInfo = paymentInfo;
        }

        public bool Success { get; }

        /// <summary>
        /// The error code of a payment that did not reach the terminal; 0 when it did.
        /// </summary>
        public int Code { get; }

        public PaymentInfo PaymentInfo { get; }
    }

    public class SettlementOperationResult
    {
        /// <summary>
        /// Program prints "failed" when Message is null, so a null message stands for a failed
        /// settlement.
        /// </summary>
        public SettlementOperationResult(string message)
        {
            Message = message;
        }

        public string Message { get; }
    }

    /// <summary>
    /// The names and uint types match the Totals properties of the Ingenico library class, so the
    /// values can be copied one to one.
    /// </summary>
    public class SettlementInfo
    {
        public uint TotalsDebitAmt { get; set; }
        public uint TotalsDebitNum { get; set; }
        public uint TotalsCreditAmt { get; set; }
        public uint TotalsCreditNum { get; set; }
        public uint TotalsCancelledAmt { get; set; }
        public uint TotalsCancelledNum { get; set; }
    }
}

namespace Garvifen.BusinessObjects.DataKeys
{
    public static class PosDataKeys
    {
        /// <summary>
        /// This lists all 14 PaymentInfo properties, in the order Program prints them. A property
        /// added to PaymentInfo is printed only once its name is added here too.
        /// </summary>
        public static readonly string[] PaymentInfoKeys =
        {
            nameof(PaymentInfo.CardHolderName), nameof(PaymentInfo.CardNumber), nameof(PaymentInfo.TransactionRrn),
            nameof(PaymentInfo.Amount), nameof(PaymentInfo.AuthCode), nameof(PaymentInfo.CurrencyCode),
            nameof(PaymentInfo.ExpDate), nameof(PaymentInfo.InvoiceNum), nameof(PaymentInfo.IssuerName),
            nameof(PaymentInfo.PosTerminalId), nameof(PaymentInfo.PosMerchantId), nameof(PaymentInfo.ResponseCode),
            nameof(PaymentInfo.ResultCode), nameof(PaymentInfo.LastErrorCode)
        };
    }
}
