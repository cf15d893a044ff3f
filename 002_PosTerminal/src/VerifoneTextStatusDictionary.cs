/*
 * Maps the texts that a Verifone terminal shows on its display to the payment state they stand
 * for. A text that is not listed, such as the approval or the end of a payment, means Idle.
 */
using System.Collections.Generic;
using Interfaces.PosTerminal.Enums;

namespace PosTerminal
{
    public static class VerifoneTextStatusDictionary
    {
        private static readonly Dictionary<string, PosOperationStatus> States = new Dictionary<string, PosOperationStatus>
        {
            { "ВСТАВТЕ КАРТКУ", PosOperationStatus.WaitingForCard },
            { "ВВЕДІТЬ PIN", PosOperationStatus.WaitingForPin },
            { "ЗАЧЕКАЙТЕ", PosOperationStatus.Authorizing }
        };

        public static PosOperationStatus GetState(string text)
        {
            return States.TryGetValue(text, out var state) ? state : PosOperationStatus.Idle;
        }
    }
}
