using FuturesTester.Web.Lab;

namespace FuturesTester.Web.Research;

/// <summary>
/// Торгуемые уровни места: смещение каждого от цены в ATR(M5) (выше цены — плюс) и его период
/// (Daily, Weekly, Monthly), ближние первыми.
/// </summary>
public sealed record ScanLevels(double[] Offsets, string[] Periods);

/// <summary>
/// Одна минута просмотренного окна — «место»: где на ленте, какой рынок был к её закрытию и сколько R
/// дала бы рыночная покупка и продажа, взятые на следующей минуте.
/// </summary>
/// <param name="index">Номер минуты на всей ленте.</param>
/// <param name="tradingDate">Торговый день минуты.</param>
/// <param name="timeMs">Время открытия минуты, UTC.</param>
/// <param name="market">Рынок к закрытию минуты.</param>
/// <param name="close">Закрытие минуты в ценах её контракта, тики.</param>
public sealed class ScanPlace(int index, DateOnly tradingDate, long timeMs, LabMarketContext market, int close)
{
    /// <summary>Номер минуты на всей ленте.</summary>
    public int Index { get; } = index;

    /// <summary>Торговый день минуты.</summary>
    public DateOnly TradingDate { get; } = tradingDate;

    /// <summary>Время открытия минуты, UTC; решение принимается в её конце.</summary>
    public long TimeMs { get; } = timeMs;

    /// <summary>Рынок к закрытию минуты.</summary>
    public LabMarketContext Market { get; } = market;

    /// <summary>Исход хотя бы одной сделки места не решён: дыра в данных или данные кончились.</summary>
    public bool Unknown { get; init; }

    /// <summary>R рыночной покупки: по выходу и по множителю стопа, выход за выходом
    /// (<c>exit * scales + scale</c>); NaN — не решён.</summary>
    public double[] BuyR { get; init; } = [];

    /// <summary>R рыночной продажи, в том же порядке, что <see cref="BuyR"/>.</summary>
    public double[] SellR { get; init; } = [];

    /// <summary>Все торгуемые уровни места; <c>null</c> — не считались.</summary>
    public ScanLevels? Levels { get; init; }

    /// <summary>Смещение цены <paramref name="price"/> (тики) от закрытия места в ATR(M5), со знаком цены
    /// (выше — плюс), как смещение заявки; без ATR — NaN.</summary>
    public double OffsetAtr(int side, int price) =>
        Market.AtrM5 is { } atr && atr > 0 ? (price - close) / atr : double.NaN;
}
