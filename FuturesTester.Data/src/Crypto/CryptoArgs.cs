/*
 * Turns the command-line words of crypto-import, crypto-queue or crypto-run into a CryptoArgs
 * record. Parse takes the allowed keys for the command, then makes one pass over the arguments,
 * reading values through Next, Date and Positive. Once the pass ends, it checks the cross-key
 * rules. Any bad input ends in an ArgumentException.
 */
using System.Globalization;

namespace FuturesTester.Data.Crypto;

/// <summary>
/// Разбор аргументов команд крипты: crypto-import, crypto-queue, crypto-run.
/// </summary>
public sealed record CryptoArgs(
    string Symbol,
    DateOnly? From,
    DateOnly? To,
    double? BudgetGb,
    double? MaxHours)
{
    /// <summary>
    /// Every command accepts these keys. Their values are consumed and discarded.
    /// </summary>
    private static readonly HashSet<string> Paths = ["--data", "--reports", "--cache"];

    private static readonly Dictionary<string, string[]> Keys = new()
    {
        ["crypto-import"] = ["--symbol", "--trades", "--from", "--to", "--budget-gb"],
        ["crypto-queue"] = ["--symbol", "--trades", "--from", "--to"],
        ["crypto-run"] = ["--budget-gb", "--max-hours"],
    };

    public static CryptoArgs Parse(string command, IReadOnlyList<string> args)
    {
        if (!Keys.TryGetValue(command, out var keys)) throw new ArgumentException($"{command}: не команда крипты");

        string? symbol = null;
        DateOnly? from = null, to = null;
        bool trades = false, commandSeen = false;
        double? budget = null, hours = null;

        for (var i = 0; i < args.Count; i++)
        {
            var arg = args[i];
            // Next advances the loop's own index i so the value is not read again as a key. A
            // following word that starts with "--" counts as a missing value, so "--symbol --to"
            // throws.
            string Next()
            {
                if (i + 1 >= args.Count || args[i + 1].StartsWith("--", StringComparison.Ordinal))
                    throw new ArgumentException($"{arg}: нужно значение");
                return args[++i];
            }

            // Only the first matching command word is skipped. A repeat fails the next check as an
            // extra word.
            if (arg == command && !commandSeen) { commandSeen = true; continue; }

            if (Paths.Contains(arg)) { Next(); continue; }
            if (!arg.StartsWith("--", StringComparison.Ordinal)) throw new ArgumentException($"«{arg}»: лишнее слово");
            // A key from another command is rejected here, e.g. --max-hours for crypto-import.
            if (!keys.Contains(arg)) throw new ArgumentException($"{command}: ключа {arg} нет (есть: {string.Join(" ", keys)})");

            switch (arg)
            {
                // A repeated key overwrites the earlier value, so the last one wins.
                case "--symbol": symbol = Next(); break;
                case "--trades": trades = true; break;
                case "--from": from = Date(arg, Next()); break;
                case "--to": to = Date(arg, Next()); break;
                case "--budget-gb": budget = Positive(arg, Next()); break;
                case "--max-hours": hours = Positive(arg, Next()); break;
            }
        }

        if (trades)
        {
            if (from == null || to == null) throw new ArgumentException("--trades: нужны --from и --to");
        }
        else if (from != null || to != null) throw new ArgumentException("--from и --to — только вместе с --trades");

        // Both dates are non-null here. Equal dates pass as a one-day range.
        if (trades && to < from) throw new ArgumentException($"--to {to:yyyy-MM-dd} раньше --from {from:yyyy-MM-dd}");
        if (command != "crypto-run" && symbol == null)
            throw new ArgumentException($"{command} --symbol BTCUSDT [--trades --from 2026-11-01 --to 2026-11-24]");

        // crypto-run has no --symbol key, so Symbol is null for it.
        return new CryptoArgs(symbol!, from, to, budget, hours);
    }

    /// <summary>
    /// The format is exact: "2026-1-5" fails.
    /// </summary>
    private static DateOnly Date(string key, string text) =>
        DateOnly.TryParseExact(text, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var d)
            ? d
            : throw new ArgumentException($"{key} {text}: дата как 2026-11-24");

    /// <summary>
    /// AllowDecimalPoint admits no sign or exponent, so "-1" and "1e3" fail. "0" fails n &gt; 0,
    /// and "2.5" gives 2.5.
    /// </summary>
    private static double Positive(string key, string text) =>
        double.TryParse(text, NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out var n) && n > 0 && double.IsFinite(n)
            ? n
            : throw new ArgumentException($"{key} {text}: число больше нуля");
}
