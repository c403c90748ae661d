using FuturesTester.Engine.Sessions;
using FuturesTester.Data.Instruments;
using FuturesTester.Data.Storage;

namespace FuturesTester.Engine.Contracts;

/// <summary>
/// Один день квартального контракта: 1-минутные бары в <b>сырых</b> ценах контракта и сессия торгового
/// дня. Дня в данных может не быть (тогда <see cref="Available"/> = false, причина в
/// <see cref="UnavailableReason"/>).
///
/// <see cref="Segment"/> — номер непрерывного отрезка расчётных дней.
///
/// <see cref="AccumulatedAdjustmentTicks"/> — накопленный скачок скользящей на конец этого дня, в
/// тиках цены контракта.
/// </summary>
public sealed record ContractDay(
    DateOnly Date, ContractSymbol Contract, TradingSession Session, IReadOnlyList<Bar> Bars,
    bool Available, int Segment, long AccumulatedAdjustmentTicks, string? UnavailableReason,
    bool FromExchange = false);

/// <summary>Бар с инструментом: склейка старшего и младшего за день сохраняет чей был каждый бар.</summary>
public sealed record AdjustedBar(ContractSymbol Contract, Bar Bar);
