namespace FuturesTester.Data.Crypto;

/// <summary>
/// Итог проверки дня. Причины в Problems; Ok — когда их нет.
/// </summary>
public sealed record AggDayCheck(
    IReadOnlyList<string> Problems,
    long CarryIn,
    long CarryOut,
    MidnightTail Tail)
{
    /// <summary>
    /// CarryIn, CarryOut and Tail do not affect Ok; only Problems does.
    /// </summary>
    public bool Ok => Problems.Count == 0;
}

/// <summary>Хвост дня: последняя строка и перенос счётчика.</summary>
public readonly record struct MidnightTail(CryptoTrade? LastRow, long? CarryOut)
{
    /// <summary>
    /// Nothing has no last row but a carry of zero, while RowOnly has a row with an unknown (null)
    /// carry.
    /// </summary>
    public static MidnightTail Nothing => new(null, 0);
    public static MidnightTail RowOnly(CryptoTrade row) => new(row, null);
    public static MidnightTail Exact(CryptoTrade row, long carry) => new(row, carry);
}

/// <summary>Пропуски id сделок в дне.</summary>
public readonly record struct IdGaps(int Breaks, long Missing);
