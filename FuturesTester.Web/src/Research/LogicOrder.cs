namespace FuturesTester.Web.Research;

/// <summary>
/// Логическая заявка пикера.
/// </summary>
/// <param name="Index">Порядковый номер в пикере.</param>
/// <param name="TradingDate">Торговый день заявки.</param>
/// <param name="Price">Цена заявки в тиках.</param>
/// <param name="Ref">Ориентир, ближайший к цене заявки на её месте (<see cref="OrderLogic.Refs"/>);
/// пусто — не найден.</param>
public sealed record LogicOrder(
    int Index,
    DateOnly TradingDate,
    int Side,
    string Kind,
    double OffsetAtr,
    string Fate,
    int Minutes,
    int Price,
    string Ref = "");
