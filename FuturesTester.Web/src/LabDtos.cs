/// Request DTOs for the Laboratory panel.
public sealed record LabStartRequest(string Date, string Root = "MNQ");

/// Partial bracket update: each field is optional.
public sealed record LabBracketRequest(double? Stop, double? Target);

/// Partial amend of a resting working order: price, stop/target brackets,
/// and optionally quantity.
public sealed record LabAmendRequest(
    double? Price, double? Stop, double? Target, int? Quantity = null);

/// Body of an order: side buy/sell, kind market/limit/stop, prices in
/// instrument units (a market order's price is ignored), the stop is required.
public sealed record LabOrderRequest(
    string Side, string Kind, int Quantity, double? Price, double? Stop, double? Target,
    bool LegsFromFill = false, FuturesTester.Web.Lab.LabOrderSeen? Seen = null);
