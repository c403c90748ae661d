using System.Collections.Generic;
using System.Text.Json;
using FuturesTester.Data;
using FuturesTester.Data.Storage;

namespace FuturesTester.Data.Crypto;

/// <summary>A symbol's trading filters and precisions, as one <c>exchangeInfo</c> snapshot states them.</summary>
public sealed record SymbolParams(
    long   TickSize,
    long   StepSize,
    long   MinQty,
    long   MaxQty,
    long   MarketMaxQty,
    long   MinNotional,
    int    PricePrecision,
    int    QuantityPrecision,
    long   LiquidationFee);

/// <summary>A USDⓈ-M futures symbol as <c>exchangeInfo</c> describes it, parsed once.</summary>
public sealed record ExchangeSymbol(
    string Symbol,
    string ContractType,
    string Status,
    string BaseAsset,
    string QuoteAsset,
    string MarginAsset,
    string UnderlyingType,
    long   OnboardDateMs,
    long   DeliveryDateMs,
    SymbolParams Params);

/// <summary>One <c>exchangeInfo</c> snapshot.</summary>
public sealed record ExchangeInfoData(
    long ServerTimeMs,
    List<ExchangeSymbol> Symbols,
    List<(string Symbol, string Field)> Unreadable)
{
    /// <summary>
    /// Deconstructs into the server time and symbols only, so a positional split leaves Unreadable
    /// behind; read it by name when the pairs of symbol and field matter.
    /// </summary>
    public void Deconstruct(out long serverTimeMs, out List<ExchangeSymbol> symbols)
    {
        // Hands out the same list instance, so changes made through the deconstructed variable
        // show up in this record too.
        serverTimeMs = ServerTimeMs;
        symbols = Symbols;
    }
}
