using System.Globalization;
using System.IO.Compression;
using System.Text;

namespace FuturesTester.Data.Crypto;

/// <summary>Facts that one CSV's rows imply and its fetches take for granted: how the file times
///	things, how far its prices go after the «.», whether it has a header, how many rows it holds.</summary>
/// <remarks>One per shard — or one per *source's* shards; whoever reads several of them checks
///	the facts against one another.</remarks>
public sealed class CsvFacts
{
	public int Rows { get; internal set; }
	public bool Header { get; internal set; }
	/// <summary>«ms» or «us».</summary>
	public string? TimeUnit { get; internal set; }
	public int PriceDecimals { get; internal set; }
	public int QtyDecimals { get; internal set; }
}

/// <summary>Reads one day's ZIP from data.binance.vision: every row of its CSV, in order — klines,
///	aggTrades, trades, fundingRate — and nothing more. No Fixed10, no bars, no halts — those are
///	FuturesTester.Data's storage layer; what lands here is still fixed-point with 8 decimals, checked for
///	what the exchange said about itself and nothing else.</summary>
/// <remarks>Every reader takes the already-open zip stream and the shard's name (for errors), and checks
///	that the file's header is the one the exchange documents — an unknown header, a column count that
///	fits none of the file's widths, an empty line is worth a throw, not a guess. Times come out as
///	epoch milliseconds whatever the exchange put there: files in microseconds are divided down. Prices
///	and quantities must fit eight decimals — one that does not parse as such throws.</remarks>
public static class BinanceCsv
{
	public const string KlineHeader = "open_time,open,high,low,close,volume,close_time,quote_volume,count,taker_buy_volume,taker_buy_quote_volume,ignore";
	public const string AggTradeHeader = "agg_trade_id,price,quantity,first_trade_id,last_trade_id,transact_time,is_buyer_maker";
	public const string TradeHeader = "id,price,qty,quote_qty,time,is_buyer_maker";
	public const string FundingHeader = "calc_time,funding_interval_hours,last_funding_rate";

	/// <summary>A presented OHLCV day: the columns are verified (a one-minute span, consistent figures)
	/// and what is transcribed is open time, OHLC, volume, taker-buy volume and trade count.</summary>
	public static List<CryptoBar> ReadKlines(Stream zip, string name, CsvFacts? facts = null)
	{
		var bars = new List<CryptoBar>();
		// Twelve columns is the only width a kline row may have; any other count throws in Rows
		// before a field is read.
		foreach (var (col, line) in Rows(zip, name, KlineHeader, [12], facts))
		{
			var open = Time(col[0], name, line, facts);
			var close = Time(col[6], name, line, facts);
			// Times are already in milliseconds here, so a minute bar closes 59,999 ms after it
			// opens: an open of 1,700,000,040,000 must close at 1,700,000,099,999.
			if (close != open + 59_999)
				throw Bad(name, line, $"not a 1-minute bar: closes at {close}, opens at {open}");
			var bar = new CryptoBar(open, Price(col[1], name, line, facts), Price(col[2], name, line, facts), Price(col[3], name, line, facts), Price(col[4], name, line, facts),
									Qty(col[5], name, line, facts), Qty(col[9], name, line, facts), Int(col[8], name, line));
			if (!bar.IsConsistent)
				throw Bad(name, line, "inconsistent bar (high/low/volume)");
			// Open times must strictly increase, so a repeated minute throws as well as one that
			// goes backwards.
			if (bars.Count > 0 && bar.OpenTimeMs <= bars[^1].OpenTimeMs)
				throw Bad(name, line, "minutes not in order");
			bars.Add(bar);
		}
		return bars;
	}

	/// <summary>A price history's day, as presented: the columns are verified (a one-minute span,
	/// price-only, a consistent figure) and what is transcribed is open time and OHLC, without volume —
	/// a minute that has volume is an error.</summary>
	public static List<CryptoBar> ReadPriceKlines(Stream zip, string name, CsvFacts? facts = null)
	{
		var bars = new List<CryptoBar>();
		foreach (var (col, line) in Rows(zip, name, KlineHeader, [12], facts))
		{
			var open = Time(col[0], name, line, facts);
			var close = Time(col[6], name, line, facts);
			if (close != open + 59_999)
				throw Bad(name, line, $"not a 1-minute bar: closes at {close}, opens at {open}");
			// Volume, taker-buy volume and count are zero because these files carry only prices;
			// column 5 is still parsed below so that a minute with volume throws.
			var bar = new CryptoBar(open, Price(col[1], name, line, facts), Price(col[2], name, line, facts), Price(col[3], name, line, facts), Price(col[4], name, line, facts), 0, 0, 0);
			if (Qty(col[5], name, line, facts) != 0)
				throw Bad(name, line, "a price-only minute with volume");
			// The bar's own consistency check is not used here because it also covers volume; only
			// the high/low bounds apply to a price-only minute.
			if (bar.Low > bar.High || bar.Low > Math.Min(bar.Open, bar.Close) || bar.High < Math.Max(bar.Open, bar.Close))
				throw Bad(name, line, "inconsistent bar (high/low)");
			if (bars.Count > 0 && bar.OpenTimeMs <= bars[^1].OpenTimeMs)
				throw Bad(name, line, "minutes not in order");
			bars.Add(bar);
		}
		return bars;
	}

	/// <summary>The exchange's own aggregation of the day's trades: an id range per row, the price, the size,
	/// the moment, and whether the buyer was the maker.</summary>
	public static IEnumerable<AggTrade> ReadAggTrades(Stream zip, string name, CsvFacts? facts = null)
	{
		// Seven or eight columns are accepted; only the first seven are read, so an eighth column
		// is ignored.
		foreach (var (col, line) in Rows(zip, name, AggTradeHeader, [7, 8], facts))
		{
			var trade = new AggTrade(Int(col[0], name, line), Price(col[1], name, line, facts), Qty(col[2], name, line, facts),
									 Int(col[3], name, line), Int(col[4], name, line), Time(col[5], name, line, facts), Bool(col[6], name, line));
			// An aggregated trade spans first to last trade id inclusive, so equal ids, which mean
			// a single trade, pass.
			if (trade.Qty <= 0 || trade.Price <= 0 || trade.LastTradeId < trade.FirstTradeId)
				throw Bad(name, line, "impossible trade");
			yield return trade;
		}
	}

	/// <summary>Individual trades: the id, the price, the size, the moment, and whether the buyer was the maker.</summary>
	public static IEnumerable<RawTrade> ReadTrades(Stream zip, string name, CsvFacts? facts = null)
	{
		// Six or seven columns are accepted; column 3, the quote quantity, and any seventh column
		// are never read.
		foreach (var (col, line) in Rows(zip, name, TradeHeader, [6, 7], facts))
		{
			var trade = new RawTrade(Int(col[0], name, line), Price(col[1], name, line, facts), Qty(col[2], name, line, facts), Time(col[4], name, line, facts), Bool(col[5], name, line));
			if (trade.Qty <= 0 || trade.Price <= 0)
				throw Bad(name, line, "impossible trade");
			yield return trade;
		}
	}

	/// <summary>One settlement per row: the moment, the interval in hours (between 1 and 24) and the rate.</summary>
	public static List<FundingRate> ReadFunding(Stream zip, string name, CsvFacts? facts = null)
	{
		var rates = new List<FundingRate>();
		foreach (var (col, line) in Rows(zip, name, FundingHeader, [3], facts))
		{
			// An interval outside 1 to 24 hours throws rather than being clamped.
			if (!int.TryParse(col[1], out var interval) || interval is < 1 or > 24)
				throw Bad(name, line, $"funding interval «{col[1]}»");
			// The rate is parsed as a decimal with exponents allowed and is not put through the
			// eight-decimal parse, so its precision is not checked or recorded in the facts.
			if (!decimal.TryParse(col[2], NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint | NumberStyles.AllowExponent, CultureInfo.InvariantCulture, out var rate))
				throw Bad(name, line, $"funding rate «{col[2]}»");
			rates.Add(new FundingRate(Time(col[0], name, line, facts), interval, rate));
		}
		return rates;
	}

	/// <summary>The zip's one CSV file, split into rows. A first row that begins with a letter is a header and
	/// must match the expected one; every other row must have one of the given widths and cannot be empty.</summary>
	private static IEnumerable<(string[] Columns, int Line)> Rows(Stream zip, string name, string header, int[] widths, CsvFacts? facts)
	{
		using var archive = new ZipArchive(zip, ZipArchiveMode.Read, leaveOpen: true);
		var entries = archive.Entries.Where(e => e.FullName.EndsWith(".csv", StringComparison.OrdinalIgnoreCase)).ToList();
		// The zip must hold exactly one entry and it must be a CSV; a stray second file throws
		// even when only one of them is a CSV.
		if (entries.Count != 1 || archive.Entries.Count != 1)
			throw new InvalidDataException($"{name}: expected one CSV in the zip, found {archive.Entries.Count} entries");
		// Disposing the reader closes the entry's stream, while the zip stream itself stays open
		// for the caller because the archive was opened with leaveOpen.
		using var lines = new StreamReader(entries[0].Open(), Encoding.ASCII);
		var line = 0;
		while (lines.ReadLine() is { } row)
		{
			line++;
			// Lines are not trimmed, so only a truly empty line throws here; a line of spaces
			// fails on its column count instead.
			if (row.Length == 0) throw Bad(name, line, "empty line");
			// A header is recognised only on the first line; a data row always starts with a
			// digit, so a later line that starts with a letter fails on its fields instead.
			if (line == 1 && char.IsLetter(row[0])) // a file whose first character is a letter begins with a header
			{
				// TrimEnd tolerates trailing whitespace such as a stray carriage return after the
				// header.
				if (row.TrimEnd() != header) throw Bad(name, line, $"unknown header «{row}»");
				if (facts is not null) facts.Header = true;
			}
			else
			{
				var cells = row.Split(',');
				if (!widths.Contains(cells.Length))
					throw Bad(name, line, $"{cells.Length} columns, expected {string.Join(" or ", widths)}");
				// Only data rows are counted; the header never adds to Rows.
				if (facts is not null) facts.Rows++;
				yield return (cells, line);
			}
		}
	}

	/// <summary>A timestamp as the file's own text, unitless: the shape names the unit (thirteen digits in
	/// milliseconds, sixteen in µs) — and the facts remember which unit the first timestamp used, so a change
	/// within the facts' scope throws.</summary>
	private static long Time(string s, string name, int line, CsvFacts? facts)
	{
		if (!long.TryParse(s, out var t) || t <= 0) throw Bad(name, line, $"time «{s}»");
		// The unit comes from the digit count, not the value: 1700000000000 is milliseconds, and
		// 1700000000000000 is microseconds and becomes 1700000000000 after integer division.
		var unit = s.Length switch { 13 => "ms", 16 => "us", _ => throw Bad(name, line, $"time «{s}» is neither ms nor µs") };
		if (facts is not null)
		{
			// The first timestamp fixes the unit for every later one that shares the same facts,
			// across columns and across files.
			if (facts.TimeUnit is { } was && was != unit) throw Bad(name, line, $"time unit changes inside the file ({was} → {unit})");
			facts.TimeUnit = unit;
		}
		return unit == "ms" ? t : t / 1000;
	}

	private static long Price(string s, string name, int line, CsvFacts? facts)
	{
		if (!Fixed8.TryParse(s, out var value, out var decimals)) throw Bad(name, line, $"price «{s}»");
		// The facts record the most decimals any price showed, not the decimals of the last one
		// parsed.
		if (facts is not null && decimals > facts.PriceDecimals) facts.PriceDecimals = decimals;
		return value;
	}

	private static long Qty(string s, string name, int line, CsvFacts? facts)
	{
		// A negative quantity throws, while a zero quantity passes here; the readers that need a
		// positive size check it themselves.
		if (!Fixed8.TryParse(s, out var value, out var decimals) || value < 0) throw Bad(name, line, $"quantity «{s}»");
		if (facts is not null && decimals > facts.QtyDecimals) facts.QtyDecimals = decimals;
		return value;
	}

	/// <summary>
	/// Ids and counts must be zero or more; a negative value throws.
	/// </summary>
	private static long Int(string s, string name, int line) => long.TryParse(s, out var value) && value >= 0 ? value : throw Bad(name, line, $"integer «{s}»");

	private static bool Bool(string s, string name, int line) => s switch { "true" or "True" => true, "false" or "False" => false, _ => throw Bad(name, line, $"flag «{s}»") };

	private static InvalidDataException Bad(string name, int line, string what) => new($"{name}, line {line}: {what}");
}
