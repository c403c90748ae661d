namespace FuturesTester.Data.Crypto;

/// <summary>
/// Known problems in <c>known-problems.txt</c>: <c>СИМВОЛ | часть текста проблемы | почему</c>.
/// Where the problem's text contains the given part (and the symbol is <c>*</c> or the same), the problem
/// goes into the journal with the reason instead of staying among the problems.
/// </summary>
public sealed class KnownCryptoProblems
{
    private readonly List<(string Symbol, string Contains, string Why)> _lines = [];

    public static string PathIn(CryptoStore store) => Path.Combine(store.Root, "known-problems.txt");

    public static KnownCryptoProblems Load(CryptoStore store)
    {
        var known = new KnownCryptoProblems();
        var path = PathIn(store);
        if (!File.Exists(path))
            return known;
        // Line numbers in the error below count from 1, as in an editor.
        var lines = File.ReadAllLines(path);
        for (var i = 0; i < lines.Length; i++)
        {
            var line = lines[i];
            // Blank lines and lines starting with # are skipped.
            if (line.TrimStart().StartsWith('#') || line.Trim().Length == 0)
                continue;
            // The limit of 3 keeps any further | inside the reason.
            var parts = line.Split('|', 3);
            // Any part left empty after trimming stops the whole load rather than skipping the
            // line.
            if (parts.Length != 3 || parts[0].Trim().Length == 0 || parts[1].Trim().Length == 0 || parts[2].Trim().Length == 0)
                throw new InvalidDataException($"{path}, строка {i + 1}: нужно «МОНЕТА | часть текста проблемы | почему»");
            known._lines.Add((parts[0].Trim(), parts[1].Trim(), parts[2].Trim()));
        }
        return known;
    }

    /// <summary>Under which line the problem is known; null where the problem is real.</summary>
    public string? Why(string symbol, string problem) =>
        _lines.FirstOrDefault(l => (l.Symbol is "*" || l.Symbol == symbol) && problem.Contains(l.Contains, StringComparison.Ordinal)).Why;

    /// <summary>Moves the known problems of the report into its journal with their reasons.</summary>
    public void Apply(CryptoImportReport rep)
    {
        // From the end to the beginning: the lines are removed while we go.
        for (var i = rep.Problems.Count - 1; i >= 0; i--)
        {
            var why = Why(rep.Symbol, rep.Problems[i]);
            if (why is not null)
            {
                // Known problems go into the journal before removal, so they are kept and no
                // longer count toward Red.
                rep.Journal.Add("известно (" + why + "): " + rep.Problems[i]);
                rep.Problems.RemoveAt(i);
            }
        }
    }
}
