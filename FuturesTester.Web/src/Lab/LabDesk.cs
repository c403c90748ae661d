namespace FuturesTester.Web.Lab;

/// <summary>An order waiting in the blotter: a risk bracket to take when its price prints, or a
/// pending order edit to apply when that price prints. The desk's position is one net position
/// with one shared exit (a working order is not a position, so any number of these may rest on
/// the blotter at once).</summary>
public sealed record LabPending(string Side, string Kind, int Quantity, double? Price, double Stop, double? Target,
    double? NewPrice = null, double? NewStop = null, double? NewTarget = null, bool LegsFromFill = false,
    int? NewQuantity = null, bool Hand = false, LabTradeNote? Note = null, string? Voice = null);
/// <summary>
/// One chart marker for an entry or an exit, told apart by IsEntry rather than by Side, since both
/// kinds carry a side. T and FillMs are separate fields, so the point the marker is placed at and
/// the fill's own time can differ.
/// </summary>
public sealed record LabMarker(long T, long FillMs, double Price, string Side, bool IsEntry, string Text);

/// <summary>One trade (closed or the open position) projected for the Lab — the same shape the
/// live page screenshots, so the render is visually identical.</summary>
public sealed record LabTradeView(int Number, string Date, string Side, int Quantity, long EntryMs, double EntryPrice,
    double Stop, long? ExitMs, string? ExitReason, decimal Net, decimal? R, bool Research, bool Open, bool Hand = false,
    LabOrderSeen? Seen = null, LabTradeNote? Note = null, string? Voice = null);
