namespace FuturesTester.Data.Crypto;

using System;

/// <summary>
/// Fixed-point decimal with exactly <see cref="Decimals"/> decimal places in a long.
/// From the exchange’s text; no floating point anywhere.
/// </summary>
public static class Fixed8
{
    /// <summary>Maximum number of decimal places in this type; more is an error, not a rounding.</summary>
    public const int Decimals = 8;
    /// <summary>One in the scaled value.</summary>
    public const long One = 100_000_000L;

    /// <summary>Parses strictly; not a number, more than <see cref="Decimals"/> decimal places is an error, not a rounding.</summary>
    public static long Parse(ReadOnlySpan<char> s) =>
        TryParse(s, out var v, out _)
            ? v
            : throw new FormatException($"not a number of at most {Decimals} decimals: «{s.ToString()}»");

    /// <summary>Parses strictly; more than <see cref="Decimals"/> decimal places is an error, not a rounding.</summary>
    public static bool TryParse(ReadOnlySpan<char> s, out long value, out int usedDecimals)
    {
        value = 0;
        usedDecimals = 0;
        // Whitespace is trimmed first, so " 1.5 " parses the same as "1.5".
        s = s.Trim();
        if (s.IsEmpty)
        {
            return false;
        }
        // Only a leading minus is accepted, and "-" alone fails the empty-parts check below.
        var neg = s[0] == '-';
        if (neg)
        {
            s = s[1..];
        }
        var dot = s.IndexOf('.');
        var intPart = dot < 0 ? s : s[..dot];
        var frac = dot < 0 ? ReadOnlySpan<char>.Empty : s[(dot + 1)..];
        // "." alone is rejected, while ".5" and "5." both parse.
        if (intPart.IsEmpty && frac.IsEmpty)
        {
            return false;
        }
        /* trailing "0" decimal places do not add to the check, 0.123456789 is an error */
        var used = frac.Length;
        // Example: "0.100000000" has 9 decimals but used becomes 1 and passes, while "0.123456789"
        // keeps 9 and fails.
        while (used > 0 && frac[used - 1] == '0')
        {
            used--;
        }
        if (used > Decimals)
        {
            return false;
        }
        long v = 0;
        try
        {
            foreach (var c in intPart)
            {
                if (c is < '0' or > '9')
                {
                    return false;
                }
                // checked turns an integer part too large for a long into a false return.
                v = checked(v * 10 + (c - '0'));
            }
            // Digits are padded with zeros to exactly eight places. Example: "1.5" gives
            // 150000000.
            for (var i = 0; i < Decimals; i++)
            {
                var d = 0;
                if (i < frac.Length)
                {
                    var c = frac[i];
                    if (c is < '0' or > '9')
                    {
                        return false;
                    }
                    d = c - '0';
                }
                v = checked(v * 10 + d);
            }
            // Extra decimals here are zeros because of the trim check, but they must still be
            // digits.
            for (var i = Decimals; i < frac.Length; i++)
            {
                var c = frac[i];
                if (c is < '0' or > '9')
                {
                    return false;
                }
            }
        }
        catch (OverflowException)
        {
            return false;
        }
        // Negating v cannot overflow, because v was built as a non-negative long.
        value = neg ? -v : v;
        usedDecimals = used;
        return true;
    }

    /// <summary>Inverse of <see cref="Parse"/> for fixed-point values.</summary>
    public static string Format(long v)
    {
        var sign = v < 0 ? "-" : "";
        // Writing -(v + 1) + 1 avoids overflow for long.MinValue, whose magnitude fits only in
        // ulong.
        var a = (ulong)(v < 0 ? -(v + 1) + 1 : v);
        // Trailing zeros are trimmed. Example: 150000000 formats as "1.5", and 100000000 as "1".
        var fraction = (a % (ulong)One).ToString("D8").TrimEnd('0');
        return sign + (a / (ulong)One) + (fraction.Length > 0 ? "." + fraction : "");
    }
}
