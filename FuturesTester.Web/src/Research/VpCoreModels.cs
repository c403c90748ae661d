namespace FuturesTester.Web.Research;

/// <summary>Value area low, value area high and point of control.</summary>
public readonly record struct VpLevels(int Val, int Vah, int Poc);

/// <summary>Resting order: side, optional limit, stop, target and optional lifetime.</summary>
public readonly record struct VpOrder(int Side, int? Limit, int Stop, int Target, int? Lifetime = null);
