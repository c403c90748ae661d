namespace FuturesTester.Web.Lab;

/// <summary>Бар ленты: время начала, цены в тиках и объём.</summary>
public readonly record struct BaseBar(long TimeMs, int Open, int High, int Low, int Close, long Volume);
