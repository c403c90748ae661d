using FuturesTester.Data.Crypto;
using FuturesTester.Data.Instruments;

namespace FuturesTester.Data.Calendar;

/// <summary>The trading day of an instrument, by its kind.</summary>
public static class MarketDays
{
    /// <summary>The trading day of instrument <paramref name="root" />: for a crypto instrument the UTC calendar day, for the others TradingCalendar.TradingDate.</summary>
    public static DateOnly TradingDate(string root, long utcMs)
    {
        // Crypto trades around the clock, so its trading day is the plain UTC date with no session
        // shift.
        if (Instrument.IsCoin(root))
            return DateOnly.FromDateTime(DateTimeOffset.FromUnixTimeMilliseconds(utcMs).UtcDateTime);
        // All other instruments follow the New York session, where evening hours belong to the
        // next day.
        return TradingCalendar.TradingDate(utcMs);
    }
}
