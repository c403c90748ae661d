/// Request DTOs for the Laboratory panel.
public sealed record LabStartRequest(string Date, string Root = "MNQ");

/// Partial bracket update: each field is optional.
public sealed record LabBracketRequest(double? Stop, double? Target);

/// Partial amend of a resting working order: price, stop/target brackets,
/// and optionally quantity.
public sealed record LabAmendRequest(
    double? Price, double? Stop, double? Target, int? Quantity = null);
