namespace FuturesTester.Web.Lab;

/// <summary>
/// The market around one hand trade of a session: its number, the minute its order was placed on,
/// and what the market looked like at that minute.
/// </summary>
public sealed record LabTradeContext(int Number, int Index, LabMarketContext Context);
