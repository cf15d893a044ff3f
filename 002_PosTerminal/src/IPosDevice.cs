/*
 * Contract that PosTerminal drives: create the library, then call Open, then OpenPing, which sets
 * IsInitialized. Commands report success as a bool, and PaymentStateChanged carries terminal
 * status changes.
 */
using System;
using Interfaces.Device;
using Interfaces.PosTerminal.Enums;
using Interfaces.PosTerminal.Events;
using Interfaces.PosTerminal.Models;

namespace PosTerminal
{
    public interface IPosDevice
    {
        bool LibCreated { get; }
        bool IsInitialized { get; }
        DeviceType DeviceType { get; }
        
        void TryCreateLib(bool enableLogs);
        
        bool Open(byte comPortNumber, int waitOperationTimeoutSeconds);
        bool OpenPing();
        bool Close();
        
        bool Ping();
        string GetModel();
        string GetSerial();
        void Abort();
        bool Purchase(decimal sum, decimal commissionSum);
        bool Confirm();
        bool CheckConnection(int timeout);
        bool Settlement();
        
        SettlementInfo CollectTotals();
        
        /// <summary>
        /// Given null, returns fresh data; otherwise fills only the empty fields of cardInfo.
        /// </summary>
        PaymentInfo CollectPaymentInfo(PaymentInfo cardInfo);

        event EventHandler<PaymentStateEventArgs> PaymentStateChanged;
    }
}
