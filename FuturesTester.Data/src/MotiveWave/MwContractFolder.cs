using FuturesTester.Data.Instruments;

namespace FuturesTester.Data.MotiveWave;

/// <summary>
/// One contract folder of the MotiveWave cache: the feed it came from (the name of the folder above it, for
/// example <c>RITHMIC</c> or <c>CQG</c>), the contract its name parses to, and the folder itself.
/// </summary>
public sealed record MwContractFolder(string Source, ContractSymbol Contract, string Path);
