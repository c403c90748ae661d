using System;
using System.Collections.Generic;
using System.Linq;

namespace FuturesTester.Data.Instruments
{
    /// <summary>
    /// The instruments this product reads: the registered CME ones, plus coins built through
    /// <see cref="Coin"/>.
    ///
    /// An instrument is one row of four things: the calendar that fixes its session
    /// boundaries, the rule that fixes when its front contract changes, the main-session
    /// clock, and the registry naming the instruments the cache may show. Adding one is one
    /// row here and nothing else.
    ///
    /// A coin trades around the clock, so its RTH is midnight<->midnight; a coin has no
    /// front contract and rolls never (Perpetual). A coin's Root is its Binance symbol
    /// verbatim — «BTCUSDT» — the cache files under data/ follow it.
    /// </summary>
    public sealed record Instrument
    {
        /// <summary>
        /// Shared by the four index pairs and the Dow; gold passes its own session clock.
        /// </summary>
        static readonly TimeOnly IndexOpen = new(9, 30), IndexClose = new(16, 0);

        /// <param name="OnSite">Whether this product reads the instrument from data/ (volume
        /// profile) or only shows its tape.</param>
        public Instrument(string Root, decimal TickSize, decimal PointValue,
            CalendarGroup Calendar, RollRule Roll, TimeOnly RthOpen, TimeOnly RthClose,
            string Name, bool OnSite)
        {
            // The parameters share the property names, so every assignment needs this.
            this.Root = Root;
            this.TickSize = TickSize;
            this.PointValue = PointValue;
            this.Calendar = Calendar;
            this.Roll = Roll;
            this.RthOpen = RthOpen;
            this.RthClose = RthClose;
            this.Name = Name;
            this.OnSite = OnSite;
        }

        /// <summary>The root symbol; the cache files are named after it.</summary>
        public string Root { get; init; }

        /// <summary>Price an instrument for the CME data contract: tick size, point value,
        /// calendar group, roll rule, and its main-session clock.</summary>
        public decimal TickSize { get; init; }
        /// <summary>
        /// Contract value per point; TickValue multiplies it by TickSize, e.g. 0.25 * 2 = 0.50 for
        /// MNQ.
        /// </summary>
        public decimal PointValue { get; init; }
        public CalendarGroup Calendar { get; init; }
        public RollRule Roll { get; init; }
        /// <summary>
        /// A coin passes midnight for both ends, meaning the whole day.
        /// </summary>
        public TimeOnly RthOpen { get; init; }
        public TimeOnly RthClose { get; init; }

        /// <summary>Display name.</summary>
        public string Name { get; init; }

        /// <summary>Whether this instrument sits in the ingest market cache (data/…) — the
        /// volume profile reads both sides, so it needs <c>data/</c> on disk. The rest
        /// read only the delimited tape and say the cache has nothing for them.</summary>
        public bool OnSite { get; init; }

        /// <summary>
        /// Assigned inside the All initializer, so each field and its row in All are the same
        /// object.
        /// </summary>
        public static readonly Instrument Mnq, Nq, Mes, Es, M2k, Mym, Mgc;

        /// <summary>Every registered instrument, one row each.</summary>
        public static IReadOnlyList<Instrument> All { get; } =
        [
            Mnq = new("MNQ", 0.25m, 2m, CalendarGroup.EquityIndex,
                RollRule.QuarterlyBeforeThirdFriday, IndexOpen, IndexClose, "Micro E-mini Nasdaq-100", OnSite: true),
            Nq  = new("NQ", 0.25m, 20m, CalendarGroup.EquityIndex,
                RollRule.QuarterlyBeforeThirdFriday, IndexOpen, IndexClose, "E-mini Nasdaq-100", OnSite: false),
            Mes = new("MES", 0.25m, 5m, CalendarGroup.EquityIndex,
                RollRule.QuarterlyBeforeThirdFriday, IndexOpen, IndexClose, "Micro E-mini S&P 500", OnSite: true),
            Es  = new("ES", 0.25m, 50m, CalendarGroup.EquityIndex,
                RollRule.QuarterlyBeforeThirdFriday, IndexOpen, IndexClose, "E-mini S&P 500", OnSite: false),

            M2k = new("M2K", 0.1m, 5m, CalendarGroup.EquityIndex,
                RollRule.QuarterlyBeforeThirdFriday, IndexOpen, IndexClose, "Micro E-mini Russell 2000", OnSite: true),
            // Micro E-mini Dow: TickSize 1, TickValue $0.5.
            Mym = new("MYM", 1m, 0.5m, CalendarGroup.EquityIndex,
                RollRule.QuarterlyBeforeThirdFriday, IndexOpen, IndexClose, "Micro E-mini Dow", OnSite: false),

            // Gold is the first non-index CME micro instrument: a tick is 0.1 USD, a contract
            // 10 oz of gold, and its front contract rolls with the COMEX, not the index roll.
            // Its session is 08:20<->13:30, not the index 09:30<->16:00.
            Mgc = new("MGC", 0.1m, 10m, CalendarGroup.Metals,
                RollRule.GoldBeforeFirstNotice, new(8, 20), new(13, 30), "Micro Gold", OnSite: true)
        ];

        /// <summary>The instruments read from the cache, so a page can name the instrument it shows.</summary>
        public static IReadOnlyList<Instrument> Site { get; } = [.. All.Where(i => i.OnSite)];

        /// <summary>
        /// Whether the two roots are the same market — same calendar, so one timeline.
        /// True for a name against itself; a root this registry does not know is the market nobody
        /// registered. MNQ/NQ share one market. Coins join through <see cref="Coin"/>: any two
        /// coins are one market.
        /// </summary>
        public static bool SameMarket(string a, string b) =>
            a == b ||
            All.FirstOrDefault(i => i.Root == a) is { } x &&
            All.FirstOrDefault(i => i.Root == b) is { } y && x.Calendar == y.Calendar ||
            IsCoin(a) && IsCoin(b);

        /// <summary>A Binance USDT-M pair namespace, e.g. <c>«BTCUSDT»</c>. The set is open — no
        /// registry of pairs exists. Two rules hold besides the suffix: a coin is never a
        /// registered instrument — <c>MNQ</c>/<c>MES</c> and the rest are CME, a registered root
        /// is never a coin — and a root is a file name using no separator or control character, so
        /// a name arriving with blank space or an odd character is closed before it is echoed
        /// anywhere.</summary>
        public static bool IsCoin(string root) =>
            root.Length > 4
            && root.EndsWith("USDT", StringComparison.Ordinal)
            && All.All(i => i.Root != root)
            && root.All(c => !char.IsWhiteSpace(c) && !char.IsControl(c) &&
                c is not ('/' or '\\' or '|' or '.'));

        /// <summary>The one constructor a coin comes through. The root names the cache-file
        /// namespaces verbatim (never uppercased); the decimals are the price and lot step
        /// decimals. Nine decimals or more is not a price step and is refused.</summary>
        public static Instrument Coin(string symbol, int priceDecimals, int qtyDecimals)
        {
            // IsCoin also rejects registered roots and separator characters, so a coin can never
            // shadow a CME row or a path in data/.
            if (!IsCoin(symbol))
                throw new ArgumentException($"«{symbol}» — не монета USDT Binance (D-157)");
            // Zero to eight decimals only; Pow10 divides by ten once per decimal, so 8 gives
            // 0.00000001.
            if (priceDecimals is < 0 or > 8 || qtyDecimals is < 0 or > 8)
                throw new ArgumentException(
                    $"{symbol}: знаков цены {priceDecimals}, лота {qtyDecimals} — от 0 до 8");
            // The lot step goes into PointValue, so a coin's TickValue is price step times lot
            // step; e.g. 2 and 3 decimals give 0.01 * 0.001 = 0.00001.
            return new(symbol, Pow10(-priceDecimals), Pow10(-qtyDecimals),
                CalendarGroup.Crypto, RollRule.Perpetual, TimeOnly.MinValue, TimeOnly.MinValue,
                symbol, OnSite: false);
        }

        /// <summary>Step sizes are powers of ten; decimal has no 10^e.</summary>
        static decimal Pow10(int e)
        {
            var v = 1m;
            // Repeated division keeps decimal exact; e is never positive here, so the loop yields
            // one or a negative power of ten.
            for (var i = 0; i < -e; i++) v /= 10m;
            return v;
        }

        /// <summary>Unknown roots are closed, not defaulted: an instrument outside CME tables maps to
        /// the wrong X-minute marker, the wrong roll, and the wrong session boundary otherwise.</summary>
        public static Instrument ByRoot(string root) =>
            All.FirstOrDefault(i => i.Root == root) ?? throw new ArgumentException(
                IsCoin(root)
                    ? $"«{root}» — монета Binance, а не инструмент CME: у неё нет календаря CME, переходов контрактов " +
                      $"и основной сессии. Здесь считается только CME; страницы Volume profile, Ловушки и Lab для крипты " +
                      $"пока закрыты (D-157)"
                    : $"Инструмент «{root}» не зарегистрирован: нет его календаря CME, правила перехода " +
                      $"и часов основной сессии (есть: {string.Join(", ", All.Select(i => i.Root))}; " +
                      $"запись — Instrument.All)");

        /// <summary>
        /// Price of one tick in account currency: $0.50 an MNQ tick and $12.50 an ES tick, so
        /// the tick value is a property of the instrument, not the program.
        /// </summary>
        public decimal TickValue => TickSize * PointValue;

        /// <summary>
        /// Price counted in whole ticks — the unit the data arrives in and the
        /// volume profile is built from. False when the price is not a whole number of ticks
        /// (a stream mid-quote, a corrupt file): there is no honest tick for it.
        /// </summary>
        public bool TryToTicks(double price, out int ticks)
        {
            // Ticks is zero on every false return, so a caller ignoring the result reads zero
            // rather than a partial value.
            ticks = 0;
            // NaN and infinities never pass the hundredth-of-a-tick test meaningfully, so they are
            // turned away first.
            if (!double.IsFinite(price)) return false;
            var exact = price / (double)TickSize;
            var rounded = Math.Round(exact);
            // A hundredth of a tick absorbs binary-double error from dividing by a decimal step;
            // e.g. 18250.25 / 0.25 = 73001 exactly, while 18250.30 is 73001.2 ticks and is
            // refused.
            if (Math.Abs(exact - rounded) > 0.01) return false;  // more than a hundredth of a tick off
            // Checked before the cast, because casting an out-of-range double to int does not
            // yield a usable count.
            if (rounded is > int.MaxValue or < int.MinValue) return false;  // too many ticks for an int
            ticks = (int)rounded;
            return true;
        }

        /// <summary>The exact price a tick was counted from.</summary>
        public double FromTicks(int ticks) => ticks * (double)TickSize;

        /// <summary>
        /// Hand-written because the primary-constructor-style parameters are spelled out as a
        /// normal constructor, so the record synthesizes no Deconstruct.
        /// </summary>
        public void Deconstruct(out string Root, out decimal TickSize, out decimal PointValue,
            out CalendarGroup Calendar, out RollRule Roll, out TimeOnly RthOpen, out TimeOnly RthClose,
            out string Name, out bool OnSite)
        {
            Root = this.Root;
            TickSize = this.TickSize;
            PointValue = this.PointValue;
            Calendar = this.Calendar;
            Roll = this.Roll;
            RthOpen = this.RthOpen;
            RthClose = this.RthClose;
            Name = this.Name;
            OnSite = this.OnSite;
        }
    }
}
