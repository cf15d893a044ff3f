/*
 * Takes one card payment as the kiosk program does: it builds the settings, PosTerminal over the
 * chosen driver, the search manager and PosPaymentManager, prints each state the payment passes
 * through, purchases, confirms, prints the result and the payment fields, and then settles the
 * terminal's day through PosSettlementManager. The terminals are the vendor library stand-ins.
 * Usage: mono Example.exe ingenico|verifone SUM COMMISSION
 */
using System;
using System.Globalization;
using DeviceManager.Pos;
using Garvifen.BusinessObjects.DataKeys;
using Interfaces.PosTerminal;
using Interfaces.PosTerminal.Models;
using PosTerminal;
using SettingsConfig;
using Stubs;

namespace Example
{
    public static class Program
    {
        /// <summary>
        /// The serial port the kiosk's terminal is configured on.
        /// </summary>
        private const byte TerminalPort = 1;

        public static int Main(string[] args)
        {
            if (args.Length != 3 || (args[0] != "ingenico" && args[0] != "verifone"))
            {
                Console.WriteLine("Usage: mono Example.exe ingenico|verifone SUM COMMISSION");
                return 2;
            }

            var settingsManager = new SettingsManager();
            var deviceSettings = settingsManager.Settings.DeviceSettings;
            deviceSettings.UsePosTerminal = true;
            deviceSettings.WaitOperationTimeoutSeconds = 30;
            deviceSettings.PosCommandDelaySeconds = 0.2;

            var driver = args[0] == "ingenico" ? (IPosDevice)new PosIngenico() : new PosVerifone();
            var terminal = new PosTerminal.PosTerminal(settingsManager, driver);
            var searchManager = new ComDeviceSearchManager<IPosTerminal>(terminal, t => t.Open(TerminalPort));
            var eventLog = new EventLog();
            using (var payments = new PosPaymentManager(eventLog, settingsManager, searchManager))
            {
                payments.PaymentStateChanged += (sender, e) => Console.WriteLine("State: " + e.State);
                var purchase = payments.Purchase(decimal.Parse(args[1], CultureInfo.InvariantCulture),
                    decimal.Parse(args[2], CultureInfo.InvariantCulture));
                Print("Purchase", purchase);
                var result = purchase;
                if (purchase.Success)
                {
                    result = payments.Confirm(purchase.PaymentInfo);
                    Print("Confirm", result);
                }
                foreach (var key in PosDataKeys.PaymentInfoKeys)
                {
                    Console.WriteLine($"  {key} = {result.PaymentInfo?.Value(key)}");
                }

                var settlement = new PosSettlementManager(eventLog, settingsManager, searchManager).Settlement();
                Console.WriteLine("Settlement: " + (settlement.Message ?? "failed"));
            }
            return 0;
        }

        private static void Print(string operation, PaymentOperationResult result)
        {
            Console.WriteLine($"{operation}: {(result.Success ? "approved" : "declined")}, code {result.Code}");
        }
    }
}
