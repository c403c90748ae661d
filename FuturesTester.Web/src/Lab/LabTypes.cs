using System.Collections.Generic;
using System.Text.Json;

namespace FuturesTester.Web.Lab;

/// <summary>What the trader saw before the trade: trusted fields from the chart position.</summary>
public sealed record LabOrderSeen(
    string? Tf = null,
    IReadOnlyList<string>? RecentTfs = null,
    IReadOnlyList<string>? Indicators = null,
    IReadOnlyList<LabSeenLine>? Lines = null);

/// <summary>
/// A line drawn on the chart, identified by Kind. A and B are its two values; AMs and BMs are
/// nullable, so a line can be stored without times for its points, and each time may be present or
/// absent independently of the other.
/// </summary>
public sealed record LabSeenLine(string Kind, double A, double B, long? AMs, long? BMs);

/// <summary>Soft note typed by the trader at submit time: what this trade was.</summary>
public sealed record LabTradeNote(
    string? Setup = null,
    string? Grade = null,
    bool? EntryPlanned = null,
    bool? ExitPlanned = null,
    string? ExitReason = null,
    string? Comment = null);

/// <summary>Who the trader says they are: the short list that shapes the catalogs.</summary>
public sealed record LabTraderProfile(
    string? MainTf = null,
    IReadOnlyList<string>? ContextTfs = null,
    IReadOnlyList<string>? Setups = null,
    IReadOnlyList<string>? Tools = null,
    IReadOnlyList<string>? Sessions = null,
    string? HoursFrom = null,
    string? HoursTo = null,
    string? ExitStyle = null);

/// <summary>A pickable from a catalog: a stable code (what gets stored) with the trader's own words.</summary>
public sealed record LabChoice(string Code, string Label);
