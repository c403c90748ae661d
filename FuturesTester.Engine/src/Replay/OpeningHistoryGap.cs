/*
 * Immutable record of how many minutes are missing on one date.
 */
namespace FuturesTester.Engine.Replay;

public sealed record OpeningHistoryGap(DateOnly Date, int MissingMinutes);
