namespace FuturesTester.Data.Instruments;

/// <summary>
/// A dated futures contract (<c>ESU26</c>) or the continuous series (<c>ES</c>), the instrument
/// level grouping for collected data and results.
/// </summary>
public readonly record struct ContractSymbol(string Root, char MonthCode, int Year) : IComparable<ContractSymbol>
{
    // CME month codes, index + 1 is the calendar month.
    private const string MonthCodes = "FGHJKMNQUVXZ";

    // Marks the continuous series, which has no month.
    private const char PerpetualCode = '*';

    /// <summary>The calendar month 1..12.</summary>
    public int Month => MonthCodes.IndexOf(MonthCode) + 1;

    /// <summary>
    /// Returns 0 for a character that is not a month code, including the perpetual marker.
    /// </summary>
    public static int MonthOf(char code) => MonthCodes.IndexOf(code) + 1;

    /// <summary>
    /// Only the last two year digits are printed, so 2026 and 2126 render alike.
    /// </summary>
    public override string ToString() => IsPerpetual ? Root : $"{Root}{MonthCode}{Year % 100:D2}";

    /// <summary> The continuous series for a product.</summary>
    public static ContractSymbol Perpetual(string symbol) => new(symbol, PerpetualCode, 0);

    /// <summary>True for the continuous series, which is not a dated contract.</summary>
    public bool IsPerpetual => MonthCode == PerpetualCode;

    /// <summary>
    /// The third Friday of the contract month.
    /// </summary>
    public DateOnly ThirdFriday()
    {
        var first = new DateOnly(Year, Month, 1);
        // Days from the 1st to the first Friday, 0 to 6; adding 14 gives the third Friday. For
        // September 2026, the 1st is a Tuesday, offset 3, so the 18th.
        int offset = ((int)DayOfWeek.Friday - (int)first.DayOfWeek + 7) % 7;
        return first.AddDays(offset + 14);
    }

    /// <summary>
    /// The perpetual series has Month 0 and Year 0, so it sorts before every dated contract of the
    /// same root.
    /// </summary>
    public int CompareTo(ContractSymbol other)
    {
        int byRoot = string.CompareOrdinal(Root, other.Root);
        if (byRoot != 0) return byRoot;
        int byYear = Year.CompareTo(other.Year);
        return byYear != 0 ? byYear : Month.CompareTo(other.Month);
    }

    public static bool IsMonthCode(char c) => MonthCodes.Contains(c);

    /// <summary>Parses the CQG export folder <c>{root}{code}{2-digit year}</c>, for example <c>ESU26</c>.</summary>
    public static bool TryParseCqg(string folder, string root, out ContractSymbol symbol)
    {
        symbol = default;
        if (!folder.StartsWith(root, StringComparison.Ordinal)
            || folder.Length != root.Length + 3
            || !IsMonthCode(folder[root.Length])
            || !int.TryParse(folder.AsSpan(root.Length + 1, 2), out int yy))
            return false;
        // Two digit years are always placed in 2000 to 2099.
        symbol = new ContractSymbol(root, folder[root.Length], 2000 + yy);
        return true;
    }

    /// <summary>
    /// Parses a Rithmic export folder <c>{root}{code}{year digit}[.extra]</c>, for example <c>MESM6</c>
    /// or <c>MESM6.2015-01-02</c>. The single digit year is resolved to the decade of
    /// <paramref name="earliestDataYear"/>, moved one decade on when it would fall more than a year
    /// before it, so a <c>5</c> with 2013 is 2015, not 2025.
    /// </summary>
    public static bool TryParseRithmic(string folder, string root, int earliestDataYear, out ContractSymbol symbol)
    {
        symbol = default;
        int dot = folder.IndexOf('.');
        string name = dot < 0 ? folder : folder[..dot];
        if (!name.StartsWith(root, StringComparison.Ordinal)
            || name.Length != root.Length + 2
            || !IsMonthCode(name[root.Length])
            || !char.IsAsciiDigit(name[root.Length + 1]))
            return false;
        int yearDigit = name[root.Length + 1] - '0';
        // Takes the decade of earliestDataYear and adds the digit; for example 2013 with digit 5
        // gives 2015.
        int year = earliestDataYear - earliestDataYear % 10 + yearDigit;
        // A result up to one year before the earliest data year is kept, so 2 with 2013 gives
        // 2012, while 1 moves on to 2021.
        if (year < earliestDataYear - 1) year += 10; // 6 in a 2016 pull is 2016, not 2006
        symbol = new ContractSymbol(root, name[root.Length], year);
        return true;
    }
}
