namespace FuturesTester.Statistics;

/// <summary>Движение профиля за один торговый день.</summary>
public sealed record DayResult(DateOnly Date, int Trades, decimal NetDollars, decimal NetR);
