using FuturesTester.Data.Storage;

namespace FuturesTester.Engine.Contracts;

/// <summary>День бессрочного контракта: минутные бары UTC.</summary>
public sealed record PerpetualDay(IReadOnlyList<Bar> Bars, bool FromExchange = false, IReadOnlyList<long>? QuietMinutes = null);
