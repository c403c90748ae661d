namespace FuturesTester.Web.Research;

/// <summary>
/// Логическая заявка пикера.
/// </summary>
/// <param name="Index">Порядковый номер в пикере.</param>
/// <param name="TradingDate">Торговый день заявки.</param>
public sealed record LogicOrder(
    int Index,
    DateOnly TradingDate,
    int Side,
    string Kind,
    double OffsetAtr,
    string Fate,
    int Minutes);
