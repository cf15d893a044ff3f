/*
 * Card payments through PosPaymentManager, PosTerminal and each driver on the vendor library
 * stand-ins: purchase and confirm, the states on the way, abort, the terminal checks and the
 * error paths.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Interfaces.PosTerminal.Enums;
using PosTerminal;
using Xunit;

namespace Tests
{
    /// <summary>
    /// Each driver theory runs once with PosIngenico and once with PosVerifone, and every run gets
    /// a new manager, settings and event log.
    /// </summary>
    public class PaymentTests
    {
        /// <summary>
        /// These are the first three states a purchase is expected to report, in this order;
        /// Take(3) ignores any states reported after them.
        /// </summary>
        private static readonly PosOperationStatus[] PaymentStates =
            { PosOperationStatus.WaitingForCard, PosOperationStatus.WaitingForPin, PosOperationStatus.Authorizing };

        public static IEnumerable<object[]> Drivers()
        {
            yield return new object[] { new PosIngenico() };
            yield return new object[] { new PosVerifone() };
        }

        [Theory]
        [MemberData(nameof(Drivers))]
        public void PurchaseReportsEachStateAndConfirms(IPosDevice driver)
        {
            using (var payments = Terminals.Payments(driver))
            {
                var states = new List<PosOperationStatus>();
                // The handler may run on another thread, so the list is locked both when a state
                // is added and when the list is read at the end.
                payments.PaymentStateChanged += (sender, e) => { lock (states) states.Add(e.State); };

                // 12.34 plus 0.50 gives 12.84, which Confirm is expected to report in minor units
                // as the string "1284".
                var purchase = payments.Purchase(12.34m, 0.50m);
                // IsBusy is read between purchase and confirm, while the terminal is still held;
                // the asserts run only after Confirm, so a failed check cannot leave the terminal
                // held.
                var busyUntilConfirmed = payments.IsBusy;
                var confirm = payments.Confirm(purchase.PaymentInfo);

                Assert.True(purchase.Success);
                Assert.True(busyUntilConfirmed);
                Assert.True(confirm.Success);
                Assert.False(payments.IsBusy);
                Assert.Equal("1284", confirm.PaymentInfo.Amount);
                Assert.NotEmpty(confirm.PaymentInfo.CardNumber);
                Assert.NotEmpty(confirm.PaymentInfo.AuthCode);
                lock (states) Assert.Equal(PaymentStates, states.Take(3).ToArray());
            }
        }

        [Theory]
        [MemberData(nameof(Drivers))]
        public async Task AbortFromAnotherThreadEndsThePurchaseUnpaid(IPosDevice driver)
        {
            using (var payments = Terminals.Payments(driver))
            {
                // The event lets the test wait until the driver reports WaitingForCard, so Abort
                // reaches a purchase that is already in progress.
                var waitingForCard = new ManualResetEvent(false);
                payments.PaymentStateChanged += (sender, e) =>
                {
                    if (e.State == PosOperationStatus.WaitingForCard) waitingForCard.Set();
                };

                // Purchase blocks, so it runs on a pool thread while Abort is called from the test
                // thread.
                var purchase = Task.Run(() => payments.Purchase(5m, 0m));
                // The wait is capped at 5 s, so a driver that never reports the state fails the
                // assert instead of hanging; Abort is called either way, so the purchase task
                // ends.
                var sawCard = waitingForCard.WaitOne(5000);
                payments.Abort();
                var result = await purchase;
                // A purchase that the abort missed keeps the terminal until it is confirmed.
                if (result.Success) payments.Confirm(result.PaymentInfo);

                Assert.True(sawCard);
                Assert.False(result.Success);
                Assert.False(payments.IsBusy);
            }
        }

        [Theory]
        [MemberData(nameof(Drivers))]
        public void ZeroAmountIsDeclinedAndFreesTheTerminal(IPosDevice driver)
        {
            using (var payments = Terminals.Payments(driver))
            {
                // A zero amount is expected to still return PaymentInfo, to leave the terminal
                // free, and to make a later Confirm of that info fail.
                var purchase = payments.Purchase(0m, 0m);

                Assert.False(purchase.Success);
                Assert.NotNull(purchase.PaymentInfo);
                Assert.False(payments.IsBusy);
                Assert.False(payments.Confirm(purchase.PaymentInfo).Success);
            }
        }

        [Theory]
        [InlineData(2, true)]
        [InlineData(1, false)]
        public void PurchaseWithoutAReachableTerminalFailsWithCode999(byte port, bool usePos)
        {
            using (var payments = Terminals.Payments(new PosIngenico(), port, usePos))
            {
                var purchase = payments.Purchase(1m, 0m);

                Assert.False(purchase.Success);
                Assert.Equal(999, purchase.Code);
                Assert.False(payments.IsBusy);
            }
        }

        [Fact]
        public void TerminalChecksOpenThePortAndLeaveItOpen()
        {
            // The manager is built by hand instead of through Terminals.Payments, so the test
            // keeps the search manager and can inspect the device it opens.
            var settings = Terminals.Settings();
            var searchManager = Terminals.SearchManager(settings, new PosIngenico());
            using (var payments = new DeviceManager.Pos.PosPaymentManager(new Stubs.EventLog(), settings, searchManager))
            {
                Assert.True(payments.Ping());
                // Ping is expected to have opened the device, and the later checks run against
                // that same open port.
                Assert.True(searchManager.Device.IsInitialized);
                Assert.True(payments.CheckConnection());
                Assert.True(payments.Open());
                Assert.Equal("POS Ingenico", payments.GetModel());
                Assert.NotEmpty(payments.GetSerial());
                Assert.False(payments.IsBusy);
            }
        }

        [Fact]
        public async Task PingHoldsTheTerminalUntilItIsAnswered()
        {
            var settings = Terminals.Settings();
            using (var payments = new DeviceManager.Pos.PosPaymentManager(new Stubs.EventLog(), settings, Terminals.SearchManager(settings, new PosVerifone())))
            {
                Assert.True(payments.Open());
                // With a 2 s command delay, the ping started on another thread should still be
                // running when IsBusy is read 500 ms later, and should free the terminal once it
                // answers.
                settings.Settings.DeviceSettings.PosCommandDelaySeconds = 2;
                var ping = Task.Run(() => payments.Ping());
                Thread.Sleep(500);

                Assert.True(payments.IsBusy);
                Assert.True(await ping);
                Assert.False(payments.IsBusy);
            }
        }

        [Fact]
        public void VerifoneConfirmAndSettlementReportTheTerminalsOwnAnswer()
        {
            var verifone = new PosVerifone();
            // The driver is used directly here, with no PosTerminal or manager around it.
            verifone.TryCreateLib(false);
            Assert.True(verifone.Open(1, 10) && verifone.OpenPing());
            Assert.True(verifone.Purchase(1m, 0m));
            Assert.True(verifone.Confirm());
            // A second Confirm with nothing pending is expected to fail, and so is Settlement
            // after Close, which shows both return the terminal's own answer.
            Assert.False(verifone.Confirm());
            verifone.Close();
            Assert.False(verifone.Settlement());
        }

        [Fact]
        public void VerifoneCheckConnectionSeesTheApprovalText()
        {
            using (var payments = Terminals.Payments(new PosVerifone()))
            {
                Assert.True(payments.CheckConnection());
            }
        }

        [Theory]
        [InlineData("ВВЕДІТЬ PIN", PosOperationStatus.WaitingForPin)]
        [InlineData("СХВАЛЕНО", PosOperationStatus.Idle)]
        public void VerifoneTextsMapToStatesAndUnknownOnesToIdle(string text, PosOperationStatus state)
        {
            // GetState is static, so the text mapping is checked without a driver or terminal.
            Assert.Equal(state, VerifoneTextStatusDictionary.GetState(text));
        }
    }
}
