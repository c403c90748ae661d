namespace FuturesTester.Data.Crypto;

public sealed partial record CryptoJob(string Symbol, DateOnly? From = null, DateOnly? To = null, bool Bulk = false)
{
    /// <summary>Whether the two loadings are the same job — the bulk sign is not compared.</summary>
    public bool SameLoad(CryptoJob other) =>
        Symbol == other.Symbol && From == other.From && To == other.To;

    public override string ToString() =>
        Trades ? $"{Symbol} со сделками {From:yyyy-MM-dd}–{To:yyyy-MM-dd}" : $"{Symbol} минутки";
}

/// <summary>The result of a crypto run: the reports by symbol and the problems of the run.</summary>
public sealed class CryptoRunResult
{
    public List<(string Symbol, CryptoImportReport Report)> Reports { get; } = [];
    public List<string> Problems { get; } = [];

    /// <summary>Problems set aside by <c>known-problems.txt</c>.</summary>
    public List<string> Known { get; } = [];

    /// <summary>Red — if the run or any report has problems.</summary>
    public bool Red => Problems.Count > 0 || Reports.Any(r => r.Report.Problems.Count > 0);
}
