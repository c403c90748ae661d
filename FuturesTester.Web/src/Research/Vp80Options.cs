namespace FuturesTester.Web.Research;

/// <param name="WholeDayArea">Evaluate the 80% area over the whole day.</param>
/// <param name="HalfHours">How many half hours on each side of the trap.</param>
public sealed record Vp80Options(bool WholeDayArea = false, int HalfHours = 2);
