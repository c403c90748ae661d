namespace FuturesTester.Statistics;

/// <summary>Отрезок значений от <c>Low</c> до <c>High</c>.</summary>
public sealed record Interval(decimal Low, decimal High);
