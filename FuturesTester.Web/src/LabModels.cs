/*
 * Immutable positional records carrying the inputs for lab actions (trade notes, time moves,
 * strict mode, coin accounts, robots, goto) and for starting replays and loading crypto symbols or
 * tapes.
 */
using System.Collections.Generic;
using FuturesTester.Web.Lab;

public sealed record LabNoteRequest(int Trade, LabTradeNote Note);
public sealed record LabMoveRequest(int Minutes, bool AllowUndo = false, string? Until = null);
public sealed record LabStrictRequest(bool On);
public sealed record LabCoinAccountRequest(decimal Deposit, int Leverage, decimal SlippagePercent);
public sealed record LabRobotRequest(string Strategy, Dictionary<string, string>? Settings = null);
/// <summary>
/// Ms and Date both default to null, so a goto request may carry either, both or neither.
/// </summary>
public sealed record LabGotoRequest(long? Ms = null, string? Date = null, bool AllowUndo = false);
public sealed record StartReplayRequest(string Date, bool StrictDll = false);
public sealed record CryptoLoadRequest(string Symbol);
public sealed record CryptoTapeRequest(string Symbol, string From, string To);
