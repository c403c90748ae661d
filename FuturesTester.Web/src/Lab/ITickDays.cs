/*
 * Declares the source of ticks for one contract and trading date, which the lab code loads through
 * Load.
 */
using System.Collections.Concurrent;
using System.IO.Compression;
using FuturesTester.Data.Instruments;
using FuturesTester.Data.Storage;

namespace FuturesTester.Web.Lab;

/// <summary>Провайдер тиков за торговый день контракта.</summary>
public interface ITickDays
{
    IReadOnlyList<Tick> Load(ContractSymbol contract, DateOnly tradingDate);
}
