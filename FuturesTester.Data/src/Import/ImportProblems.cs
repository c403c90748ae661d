namespace FuturesTester.Data.Import;

/// <summary>То, на что должны смотреть глазами: ошибки файлов баров и тиков и спорные дни,
/// приведённые к одному виду «где — что», и отделение их от уже подтверждённых вручную.</summary>
public static class ImportProblems
{
  /// <summary>Проблемы, уже просмотренные и подтверждённые вручную: строки «где | что | почему».</summary>
  public static IReadOnlyList<KnownImportProblem> ReadKnown(string path)
  {
    // A missing file is not an error; it just means nothing has been confirmed yet.
    if (path is null || !File.Exists(path)) return Array.Empty<KnownImportProblem>();
    var known = new List<KnownImportProblem>();
    foreach (var line in File.ReadAllLines(path))
    {
      var trimmed = line.Trim();
      if (trimmed.Length == 0 || trimmed.StartsWith('#')) continue;
      // Fields are split on the exact " | " sequence, so text that itself contains " | " yields
      // more than three parts and is rejected below.
      var parts = trimmed.Split(" | ");
      if (parts.Length != 3 || parts.Any(p => p.Trim().Length == 0))
        throw new InvalidDataException($"{path}: строка не вида «где | что | почему»: {trimmed}");
      known.Add(new(parts[0].Trim(), parts[1].Trim(), parts[2].Trim()));
    }
    return known;
  }

  public static IReadOnlyList<ImportProblem> Of(
    IEnumerable<BarImportResult> bars,
    IEnumerable<TickImportResult> ticks,
    IReadOnlyList<(string Where, ConflictDay Day)> days)
  {
    var problems = new List<ImportProblem>();
    foreach (var bar in bars)
    {
      var where = WhereOf(bar.Folder);
      problems.AddRange(bar.FileErrors.Select(e => new ImportProblem(where, e, false)));
      // Only days for the same bar folder are attached, so days whose Where matches no folder in
      // bars are dropped; reshuffle days are never reported.
      problems.AddRange(days.Where(d => d.Where == where && !d.Day.IsReshuffle)
        .Select(d => new ImportProblem(where, d.Day.Describe(), true)));
    }
    foreach (var tick in ticks)
      problems.AddRange(tick.Errors.Select(e => new ImportProblem($"ticks {tick.Folder.Contract}", e, false)));
    return problems;
  }

  /// <returns>осталось к ручной проверке / подтверждено прежде — с тем, чем подтверждено</returns>
  public static (IReadOnlyList<ImportProblem> Unread, IReadOnlyList<(ImportProblem, KnownImportProblem)> Known) Split(
    IReadOnlyList<ImportProblem> problems, IReadOnlyList<KnownImportProblem> known)
  {
    var unread = new List<ImportProblem>();
    var confirmed = new List<(ImportProblem, KnownImportProblem)>();
    foreach (var problem in problems)
    {
      // Both Where and Text must match exactly (ordinal, case-sensitive); if known has duplicates,
      // the first one wins.
      var match = known.FirstOrDefault(k => k.Where == problem.Where && k.Text == problem.Text);
      if (match is null) unread.Add(problem);
      else confirmed.Add((problem, match));
    }
    return (unread, confirmed);
  }

  public static IReadOnlyList<(string Where, ConflictDay Day)> Days(IEnumerable<BarImportResult> bars, DataStore store)
  {
    var result = new List<(string, ConflictDay)>();
    // Folders without conflicts are skipped, so no audit runs for them.
    foreach (var bar in bars.Where(b => b.Conflicts.Count > 0))
      result.AddRange(ConflictDays.Of(ConflictAudit.Audit(bar.Folder, bar.Conflicts, store), bar)
        .Select(d => (WhereOf(bar.Folder), d)));
    return result;
  }

  public static string WhereOf(MotiveWave.MwContractFolder f) => $"bars {f.Source}/{f.Contract}";
}
