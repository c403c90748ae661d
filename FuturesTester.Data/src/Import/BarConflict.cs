using FuturesTester.Data.Storage;

namespace FuturesTester.Data.Import;

/// <summary>A stored bar and a cached bar for the same minute that differ.</summary>
public sealed record BarConflict(Bar Stored, Bar Cache);
