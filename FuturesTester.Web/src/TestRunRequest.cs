using System.Collections.Generic;

namespace FuturesTester.Web;

/// <summary>One-shot backtest of a strategy over <c>[From, To]</c>, with optional forward
/// period, settings, account overrides, market, deposit, leverage and slippage.</summary>
public sealed record TestRunRequest(
    string Strategy,
    string From,
    string To,
    string? Forward = null,
    bool StrictDll = false,
    string? Root = null,
    Dictionary<string, string>? Settings = null,
    Dictionary<string, string>? Account = null,
    bool Final = false,
    string? Market = null,
    decimal? Deposit = null,
    int? Leverage = null,
    decimal? Slippage = null);

/// <summary>Parameter search over the keys in <c>Vary</c> for a strategy over
/// <c>[From, To]</c>. <c>MinTrades</c> defaults to 30; <c>Cores</c> is optional.</summary>
public sealed record TestOptimizeRequest(
    string Strategy,
    string From,
    string To,
    string? Forward = null,
    bool StrictDll = false,
    string? Root = null,
    Dictionary<string, string>? Settings = null,
    Dictionary<string, string>? Vary = null,
    int MinTrades = 30,
    int? Cores = null,
    Dictionary<string, string>? Account = null,
    string? Market = null,
    decimal? Deposit = null,
    int? Leverage = null,
    decimal? Slippage = null);

/// <summary>Chart data for one trade, bounded to <c>[FromMs, ToMs]</c>. <c>Tf</c> picks the
/// candle interval and <c>TradeMs</c> is the trade's timestamp.</summary>
public sealed record TestChartRequest(
    string Root,
    long FromMs,
    long ToMs,
    int Tf,
    long TradeMs,
    string? Market = null,
    int? PriceDecimals = null);
