/*
 * Runs terminal settlements and schedules automatic ones from the event log. Initialize starts the
 * cycle only when both the POS terminal and auto-settlement are enabled. RegularSettlement then
 * compares the latest success or failure event with the configured period, and either settles now
 * or arms a one-shot timer for the remaining time. Each settlement is recorded as an event by
 * SettlementPerformed, which also plans the next run, so the event log is the only state linking
 * one cycle to the next.
 */
using System;
using System.Linq;
using Interfaces;
using Interfaces.DB;
using Interfaces.Device;
using Interfaces.Event;
using Interfaces.PosTerminal;
using Interfaces.PosTerminal.Models;
using System.Threading;
using DeviceManager;
using SettingsConfig;
using Garvifen.BusinessObjects.Enums;

namespace DeviceManager.Pos
{
    public class PosSettlementManager : DeviceManagerBase<IPosTerminal>, IPosSettlementManager
    {
        private readonly IDBEventManager _eventManager;
        private readonly SettingsManager _settingsManager;

        /// <summary>
        /// The timer is static, so all instances share one pending timer, and PlanNextSettlement
        /// disposes the previous one before creating the next; Uninitialize disposes it too.
        /// </summary>
        private static Timer RegularSettlementTimer;

        public PosSettlementManager(IDBEventManager eventManager, SettingsManager settingsManager, IDeviceSearchManager<IPosTerminal> posTerminal) : base(posTerminal)
        {
            _eventManager = eventManager;
            _settingsManager = settingsManager;
        }


        public bool IsInitialized { get; private set; }
        
        public InitializePriority InitPriority => InitializePriority.ServiceElement;

        public bool Initialize()
        {
            if (!_settingsManager.Settings.DeviceSettings.UsePosTerminal)
                return false;
            if (!_settingsManager.Settings.DeviceSettings.EnableAutoSettlement)
                return false;

            RegularSettlement();
            IsInitialized = true;

            return IsInitialized;
        }

        public void Uninitialize()
        {
            RegularSettlementTimer?.Dispose();
            IsInitialized = false;
        }

        public SettlementOperationResult Settlement()
        {
            var eventCode = EventCode.PosSettlementFailed;
            var settlementSent = false;
            string message = null;
            try
            {
                Logger.Info("Performing Settlement..");
                // The out flag is written through to settlementSent before the command runs. A
                // throw on an initialized device therefore still counts as sent, and it is
                // recorded as a failure carrying the exception text.
                SendCommand(() =>
                {
                    var result = DeviceManager.Device.Settlement();
                    eventCode = result ? EventCode.PosSettlementSuccess : EventCode.PosSettlementFailed;
                    message = result ? "Ok" : "Settlement operation failed";
                    return result;
                }, out settlementSent, closePort: false);
            }
            catch (Exception e)
            {
                Logger.Error(e.Message, e);
                message = e.Message + e.ToString();
            }
            Logger.Info("Performing Settlement Finished");
            // When the port could not be opened, settlementSent is false, the event is a failure
            // with no message, and the retry comes after one minute.
            return SettlementPerformed(settlementSent, eventCode, message);
        }

        private void RegularSettlement()
        {
            var settlementSuccess = _eventManager.GetLastEvent(EventSource.PosTerminal, EventCode.PosSettlementSuccess);
            var settlementFailed = _eventManager.GetLastEvent(EventSource.PosTerminal, EventCode.PosSettlementFailed);
            // With no settlement events at all, a success event is recorded without contacting the
            // terminal, which starts the period counting from now.
            if (settlementSuccess == null && settlementFailed == null)
            {
                SettlementPerformed(true, EventCode.PosSettlementSuccess,
                    "initial settlement (fake). Первый баланс проведите вручную, если требуется");
                return;
            }

            // A missing event counts as DateTime.MinValue, so the other one wins. With only a
            // failure at 10:00, the last settlement is 10:00.
            var lastPerformedSettlement = new[] { settlementSuccess, settlementFailed }.Max(e => e?.TimeOccured ?? DateTime.MinValue);
            var period = _settingsManager.Settings.DeviceSettings.AutoSettlementPeriodMinutes;
            var passed = DateTime.UtcNow - lastPerformedSettlement;
            if (passed >= TimeSpan.FromMinutes(period))
            {
                Logger.Info("Вот и наступило время делать сверку..");
                Settlement();
                return;
            }

            Logger.Info("Выполнять сверку не нужно так как не прошло достаточно времени от указаного периода.");
            Logger.Info($"Последняя сверка ({lastPerformedSettlement}). Прошло времени ({passed}). Период ({TimeSpan.FromMinutes(period)}).");
            // For a 60-minute period with 45 minutes passed, the timer is armed for 15 minutes.
            var plannedTimeout = TimeSpan.FromMinutes(period) - (DateTime.UtcNow - lastPerformedSettlement);
            PlanNextSettlement(plannedTimeout);
        }

        private SettlementOperationResult SettlementPerformed(bool settlementSent, EventCode eventCode, string binData = null)
        {
            _eventManager.AddToEventLog(EventSource.PosTerminal, eventCode, binData);
            if (!settlementSent)
                Logger.Info("Автоматическая сверка не была отправлена, так как не удалось соедениться с устройством");

            // A settlement that could not be sent is retried after one minute; otherwise the full
            // configured period is used.
            PlanNextSettlement(!settlementSent ? (TimeSpan?)TimeSpan.FromMinutes(1) : null);
            return new SettlementOperationResult(binData);
        }

        private void PlanNextSettlement(TimeSpan? period = null)
        {
            // The switch is read again on every plan, so turning auto-settlement off stops the
            // cycle at its next step.
            if (!_settingsManager.Settings.DeviceSettings.EnableAutoSettlement)
            {
                Logger.Info("Автоматическая сверка выключена");
                return;
            }
            if (!period.HasValue)
            {
                period = TimeSpan.FromMinutes(_settingsManager.Settings.DeviceSettings.AutoSettlementPeriodMinutes);
            }
            Logger.Info($"Запуск задачи на автоматическую сверку через {period}");
            RegularSettlementTimer?.Dispose();
            // A period of TimeSpan.Zero makes the timer fire once. The callback re-enters
            // RegularSettlement on a thread-pool thread, and that call plans the following run.
            RegularSettlementTimer = new Timer(e =>
            {
                RegularSettlement();
            }, null, period.Value, TimeSpan.Zero);
        }

        public void Dispose()
        {
            DeviceManager.Close();
        }
    }
}
