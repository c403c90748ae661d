using System.Collections.Generic;
using FuturesTester.Statistics;

namespace FuturesTester.Web.Lab;

/// <summary>
/// The money side of a run: the run settings, the stamp, and the funding gaps
/// that belong to it.
/// </summary>
public sealed record LabCoinMoney(
    RunSettings Settings,
    string Stamp,
    IReadOnlyList<string> FundingGaps);
