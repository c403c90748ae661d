/*
 * Bundles a coin's market with its status as one immutable record.
 */
using FuturesTester.Statistics;

namespace FuturesTester.Web;

public sealed record CoinRun(CoinMarket Market, CoinStatus Coin);
