namespace FuturesTester.Web;

/// <summary>One coin's entry: the data on hand, the offered download and its progress.</summary>
public sealed record CoinStatus(string Symbol, string Asset, bool Supported, string Note, bool Loaded, string MinutesFrom, string MinutesTo, int TradeDays, string TradesFrom, string TradesTo, bool Queued, string State,
    string? Offer = null, double? EstimateMb = null, double? EstimateMin = null, double? MinutesMb = null, double? TapeMb = null, double? Turnover = null, bool Bulk = false, bool TapeKeptUp = false, string? TapeQueued = null,
    double? Pct = null, string? Part = null, string? At = null, double? LeftMin = null, double? DoneMb = null, string? After = null);
