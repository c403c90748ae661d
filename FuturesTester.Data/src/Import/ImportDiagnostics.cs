namespace FuturesTester.Data.Import;

/// <summary>One line of a combined import/repair report that is a known issue, not a regression.</summary>
public sealed record KnownImportProblem(string Where, string Text, string Why);

/// <summary>
/// One bar or tick file's contribution to a combined report. <see cref="Conflict"/> marks a line
/// that reports a conflict.
/// </summary>
public sealed record ImportProblem(string Where, string Text, bool Conflict = false);
