/*
 * PosTerminal's gate, its last command time, PosVerifone's events and PosSettlementManager's timer
 * are static, so the tests run one at a time.
 */
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]
