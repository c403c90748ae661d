namespace FuturesTester.Web.Lab;

/// <summary>
/// Свеча старшего таймфрейма на минутной ленте: время начала, диапазон минутных баров и сам бар.
/// </summary>
///<param name="TimeMs">Время начала свечи, мс.</param>
///<param name="StartIndex">Первый включительно индекс минутного бара.</param>
///<param name="EndIndex">Последний включительно индекс минутного бара.</param>
public readonly record struct TapePeriod(long TimeMs, int StartIndex, int EndIndex, BaseBar Bar);
