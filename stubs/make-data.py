#!/usr/bin/env python3
"""Makes a data folder for the stand-ins behind outside.py (it stands in for no server itself).

  python3 stubs/make-data.py --out DIR [--coins BTCUSDT,ETHUSDT] [--days 3] [--last YYYY-MM-DD] [--listed 48] [--seed 1]

DIR/binance/      a small market: for each coin, trades made minute by minute (a random walk on the
                  coin's price step), and from them the archive's daily files of --days days ending on
                  --last (default: yesterday UTC): klines 1m, markPriceKlines 1m, aggTrades, trades;
                  funding every 8 h (monthly archive files for months that have ended, the rest in
                  live/); live/ klines and mark minutes of the days after --last up to the last closed
                  minute; exchange/<SYMBOL>.json (exchangeInfo entry, fundingInfo, margin brackets),
                  also for --listed more symbols (X01USDT...) that the exchange describes but that
                  have no data (the program keeps a brackets table only when it lists 50 coins).
DIR/tradingview/  US (and a few EU) calendar events from the month of the first day to 14 days past today.
DIR/google/       clients.json (client "stand-in-client", secret "stand-in-secret"), account.json.
DIR/google-client.json  the matching client file for the web program (copy it beside its binaries).
DIR/updates/      download/version.json (channel "release", version 99.0.0), its .sig made with a key of
                  this script (not the owner's: the program refuses it), and the installer it names.
DIR/telegram/     empty: the stand-in keeps what it is sent there.
Minutes are consistent with their trades, so the importer's checks pass on them.
"""
import argparse
import base64
import hashlib
import json
import os
import random
import subprocess
import tempfile
import time
import zipfile
from datetime import date, datetime, timedelta, timezone
from decimal import Decimal

MINUTE, HOUR, DAY = 60_000, 3_600_000, 86_400_000
KLINE = "open_time,open,high,low,close,volume,close_time,quote_volume,count,taker_buy_volume,taker_buy_quote_volume,ignore"
AGG = "agg_trade_id,price,quantity,first_trade_id,last_trade_id,transact_time,is_buyer_maker"
RAW = "id,price,qty,quote_qty,time,is_buyer_maker"
FUNDING = "calc_time,funding_interval_hours,last_funding_rate"

# price, price decimals, quantity decimals, maximum quantity in steps
COINS = {"BTCUSDT": (90000, 1, 3, 40), "ETHUSDT": (3000, 2, 3, 300), "SOLUSDT": (140, 2, 2, 500)}


def ms(d):
    return int(datetime(d.year, d.month, d.day, tzinfo=timezone.utc).timestamp() * 1000)


def text(value, decimals):
    return f"{value:.{decimals}f}"


def write_zip(path, name, header, rows):
    os.makedirs(os.path.dirname(path), exist_ok=True)
    body = "\n".join([header] + [",".join(map(str, r)) for r in rows]) + "\n"
    with zipfile.ZipFile(path, "w", zipfile.ZIP_DEFLATED) as z:
        z.writestr(name, body)


def write_csv(path, header, rows):
    os.makedirs(os.path.dirname(path), exist_ok=True)
    with open(path, "w") as f:
        f.write("\n".join([header] + [",".join(map(str, r)) for r in rows]) + "\n")


def market(symbol, first, until_ms, rnd):
    """Trades, kline rows and mark rows of every minute from `first` 00:00 UTC to until_ms."""
    price0, pd, qd, max_steps = COINS.get(symbol, (10, 3, 1, 1000))
    tick, step = Decimal(1).scaleb(-pd), Decimal(1).scaleb(-qd)
    price, trade_id = Decimal(price0), 1_000_000
    trades, klines, marks = [], [], []
    t = ms(first)
    while t + MINUTE <= until_ms:
        offsets = sorted(rnd.sample(range(0, 59_000), rnd.randint(1, 3)))
        minute = []
        for off in offsets:
            price = max(tick, price + tick * rnd.randint(-3, 3))
            qty = step * rnd.randint(1, max_steps)
            minute.append((trade_id, price, qty, t + off, rnd.random() < 0.5))
            trade_id += 1
        trades += minute
        prices = [p for _, p, _, _, _ in minute]
        volume = sum(q for _, _, q, _, _ in minute)
        quote = sum(p * q for _, p, q, _, _ in minute)
        buy = sum(q for _, _, q, _, m in minute if not m)
        buy_quote = sum(p * q for _, p, q, _, m in minute if not m)
        klines.append([t, text(prices[0], pd), text(max(prices), pd), text(min(prices), pd), text(prices[-1], pd),
                       text(volume, qd), t + MINUTE - 1, text(quote, pd + qd), len(minute), text(buy, qd),
                       text(buy_quote, pd + qd), 0])

        def mark(p):
            return text(p * Decimal("1.0001"), pd + 1)
        marks.append([t, mark(prices[0]), mark(max(prices)), mark(min(prices)), mark(prices[-1]), 0,
                      t + MINUTE - 1, 0, 0, 0, 0, 0])
        t += MINUTE
    return trades, klines, marks, pd, qd


def exchange_entry(symbol, first, pd, qd):
    base = symbol[:-4]
    tick, step = text(Decimal(1).scaleb(-pd), pd), text(Decimal(1).scaleb(-qd), qd)
    info = {"symbol": symbol, "pair": symbol, "contractType": "PERPETUAL", "deliveryDate": 4133404800000,
            "onboardDate": ms(first), "status": "TRADING", "maintMarginPercent": "2.5000",
            "requiredMarginPercent": "5.0000", "baseAsset": base, "quoteAsset": "USDT", "marginAsset": "USDT",
            "pricePrecision": pd, "quantityPrecision": qd, "baseAssetPrecision": 8, "quotePrecision": 8,
            "underlyingType": "COIN", "underlyingSubType": ["Layer-1"], "triggerProtect": "0.0500",
            "liquidationFee": "0.012500", "marketTakeBound": "0.05", "maxMoveOrderLimit": 10000,
            "filters": [
                {"filterType": "PRICE_FILTER", "minPrice": tick, "maxPrice": "4529764", "tickSize": tick},
                {"filterType": "LOT_SIZE", "stepSize": step, "maxQty": "1000", "minQty": step},
                {"filterType": "MARKET_LOT_SIZE", "stepSize": step, "maxQty": "120", "minQty": step},
                {"filterType": "MAX_NUM_ORDERS", "limit": 200},
                {"filterType": "MAX_NUM_ALGO_ORDERS", "limit": 10},
                {"filterType": "MIN_NOTIONAL", "notional": "5"},
                {"filterType": "PERCENT_PRICE", "multiplierUp": "1.0500", "multiplierDown": "0.9500",
                 "multiplierDecimal": "4"}],
            "orderTypes": ["LIMIT", "MARKET", "STOP", "STOP_MARKET", "TAKE_PROFIT", "TAKE_PROFIT_MARKET"],
            "timeInForce": ["GTC", "IOC", "FOK", "GTX"]}
    ladder = [(0, 50_000, "0.004", 0, 125), (50_000, 600_000, "0.005", 50, 100),
              (600_000, 3_000_000, "0.0065", 950, 75), (3_000_000, 20_000_000, "0.01", 11_450, 50)]
    brackets = [{"bracketSeq": i + 1, "bracketNotionalFloor": lo, "bracketNotionalCap": hi,
                 "bracketMaintenanceMarginRate": float(rate), "cumFastMaintenanceAmount": cum,
                 "maxOpenPosLeverage": lev} for i, (lo, hi, rate, cum, lev) in enumerate(ladder)]
    return {"info": info,
            "fundingInfo": {"adjustedFundingRateCap": "0.02000000", "adjustedFundingRateFloor": "-0.02000000",
                            "fundingIntervalHours": 8, "disclaimer": False},
            "riskBrackets": brackets}


def write_entry(out, symbol, entry):
    folder = os.path.join(out, "binance", "exchange")
    os.makedirs(folder, exist_ok=True)
    with open(os.path.join(folder, symbol + ".json"), "w") as f:
        json.dump(entry, f, indent=1)


def binance(out, coins, first, last, listed, rnd):
    for i in range(1, listed + 1):
        write_entry(out, f"X{i:02d}USDT", exchange_entry(f"X{i:02d}USDT", first, 3, 1))
    now = int(time.time() * 1000) // MINUTE * MINUTE
    archive = os.path.join(out, "binance", "archive", "data", "futures", "um")
    this_month = ms(datetime.now(timezone.utc).date().replace(day=1))
    for symbol in coins:
        trades, klines, marks, pd, qd = market(symbol, first, now, rnd)
        end = ms(last) + DAY
        d = first
        while d <= last:
            lo, hi, day = ms(d), ms(d) + DAY, d.isoformat()
            rows = [k for k in klines if lo <= k[0] < hi]
            write_zip(f"{archive}/daily/klines/{symbol}/1m/{symbol}-1m-{day}.zip", f"{symbol}-1m-{day}.csv", KLINE, rows)
            rows = [k for k in marks if lo <= k[0] < hi]
            write_zip(f"{archive}/daily/markPriceKlines/{symbol}/1m/{symbol}-1m-{day}.zip", f"{symbol}-1m-{day}.csv", KLINE, rows)
            rows = [x for x in trades if lo <= x[3] < hi]
            write_zip(f"{archive}/daily/aggTrades/{symbol}/{symbol}-aggTrades-{day}.zip", f"{symbol}-aggTrades-{day}.csv", AGG,
                      [[i, text(p, pd), text(q, qd), i, i, t, str(m).lower()] for i, p, q, t, m in rows])
            write_zip(f"{archive}/daily/trades/{symbol}/{symbol}-trades-{day}.zip", f"{symbol}-trades-{day}.csv", RAW,
                      [[i, text(p, pd), text(q, qd), text(p * q, pd + qd), t, str(m).lower()] for i, p, q, t, m in rows])
            d += timedelta(days=1)
        live = os.path.join(out, "binance", "live", symbol)
        write_csv(os.path.join(live, "klines.csv"), KLINE, [k for k in klines if k[0] >= end])
        write_csv(os.path.join(live, "markPriceKlines.csv"), KLINE, [k for k in marks if k[0] >= end])
        # funding at 00, 08 and 16 UTC; months that ended are archived, the rest is what the exchange lists
        funding = [[t, 8, text(Decimal("0.0001") + Decimal(rnd.randint(-50, 50)).scaleb(-6), 8)]
                   for t in range(ms(first), now + 1, 8 * HOUR)]
        months = sorted({(datetime.fromtimestamp(t / 1000, timezone.utc).year,
                          datetime.fromtimestamp(t / 1000, timezone.utc).month) for t, _, _ in funding})
        for y, m in months:
            start = ms(date(y, m, 1))
            if start >= this_month:
                continue
            stop = ms(date(y + m // 12, m % 12 + 1, 1))
            name = f"{symbol}-fundingRate-{y:04d}-{m:02d}"
            write_zip(f"{archive}/monthly/fundingRate/{symbol}/{name}.zip", name + ".csv", FUNDING,
                      [f for f in funding if start <= f[0] < stop])
        write_csv(os.path.join(live, "fundingRate.csv"), FUNDING, [f for f in funding if f[0] >= this_month])
        write_entry(out, symbol, exchange_entry(symbol, first, pd, qd))


def calendar(out, first, rnd):
    """Recurring US releases (and an EU one) from the first day's month to 14 days past today."""
    events, d, stop = [], first.replace(day=1), datetime.now(timezone.utc).date() + timedelta(days=14)
    today = datetime.now(timezone.utc).date()

    def add(day, hh, mm, title, indicator, country="US", importance=1, unit="%"):
        stamp = datetime(day.year, day.month, day.day, hh, mm, tzinfo=timezone.utc)
        past = day < today
        value = round(rnd.uniform(-0.5, 0.8), 1)
        events.append({"id": hashlib.sha1(f"{country}{title}{day}".encode()).hexdigest()[:12], "title": title,
                       "country": country, "indicator": indicator, "ticker": "", "comment": "", "category": "",
                       "period": stamp.strftime("%b"), "referenceDate": stamp.strftime("%Y-%m-01T00:00:00.000Z"),
                       "source": "", "source_url": "", "actual": value if past else None,
                       "previous": round(rnd.uniform(-0.5, 0.8), 1), "forecast": round(value + rnd.choice([-0.1, 0, 0.1]), 1),
                       "currency": "USD" if country == "US" else "EUR", "unit": unit, "scale": "",
                       "importance": importance, "date": stamp.strftime("%Y-%m-%dT%H:%M:%S.000Z")})

    while d <= stop:
        if d.weekday() == 3:
            add(d, 13, 30, "Initial Jobless Claims", "Initial Jobless Claims", importance=0, unit="K")
        if d.weekday() == 4 and d.day <= 7:
            add(d, 13, 30, "Non Farm Payrolls", "Non Farm Payrolls", unit="K")
            add(d, 13, 30, "Unemployment Rate", "Unemployment Rate")
        if d.day == 12:
            add(d, 13, 30, "Core Inflation Rate MoM", "Core Inflation Rate MoM")
            add(d, 13, 30, "Inflation Rate MoM", "Inflation Rate MoM")
        if d.day == 15:
            add(d, 13, 30, "Retail Sales MoM", "Retail Sales MoM")
        if d.weekday() == 2 and 15 <= d.day <= 21 and d.month % 2 == 0:
            add(d, 19, 0, "Fed Interest Rate Decision", "Interest Rate", unit="%")
        if d.weekday() == 3 and d.day <= 7:
            add(d, 13, 15, "ECB Interest Rate Decision", "Interest Rate", country="EU")
        d += timedelta(days=1)
    os.makedirs(os.path.join(out, "tradingview"), exist_ok=True)
    with open(os.path.join(out, "tradingview", "events.json"), "w") as f:
        json.dump(events, f, indent=1)


def google_and_updates(out):
    folder = os.path.join(out, "google")
    os.makedirs(folder, exist_ok=True)
    client = {"client_id": "stand-in-client.apps.googleusercontent.com", "client_secret": "stand-in-secret"}
    with open(os.path.join(folder, "clients.json"), "w") as f:
        json.dump([client], f, indent=1)
    with open(os.path.join(folder, "account.json"), "w") as f:
        json.dump({"email": "trader@example.com", "name": "Stand-in Trader", "email_verified": True}, f, indent=1)
    with open(os.path.join(out, "google-client.json"), "w") as f:
        json.dump({"installed": client}, f, indent=1)
    os.makedirs(os.path.join(out, "telegram"), exist_ok=True)

    site = os.path.join(out, "updates", "download")
    os.makedirs(site, exist_ok=True)
    installer = b"stand-in installer of LorroZa 99.0.0\n"
    with open(os.path.join(site, "LorroZa-Setup-99.0.0.exe"), "wb") as f:
        f.write(installer)
    manifest = json.dumps({"release": {"version": "99.0.0", "file": "LorroZa-Setup-99.0.0.exe",
                                       "size": len(installer), "sha256": hashlib.sha256(installer).hexdigest(),
                                       "summary": "stand-in release", "notes": ["made by make-data.py"],
                                       "important": False}}, indent=1).encode()
    with open(os.path.join(site, "version.json"), "wb") as f:
        f.write(manifest)
    # signed with a key made here and thrown away: a signature, but not the owner's
    with tempfile.TemporaryDirectory() as tmp:
        key = os.path.join(tmp, "k.pem")
        subprocess.run(["openssl", "ecparam", "-name", "prime256v1", "-genkey", "-noout", "-out", key],
                       check=True, capture_output=True)
        sig = subprocess.run(["openssl", "dgst", "-sha256", "-sign", key], input=manifest, check=True,
                             capture_output=True).stdout
    with open(os.path.join(site, "version.json.sig"), "w") as f:
        f.write(base64.b64encode(sig).decode())


def main():
    p = argparse.ArgumentParser(description=__doc__.splitlines()[0])
    p.add_argument("--out", required=True)
    p.add_argument("--coins", default="BTCUSDT,ETHUSDT")
    p.add_argument("--days", type=int, default=3)
    p.add_argument("--last", help="last archived day, YYYY-MM-DD (default: yesterday UTC)")
    p.add_argument("--listed", type=int, default=48, help="symbols described by the exchange without data")
    p.add_argument("--seed", type=int, default=1)
    a = p.parse_args()
    last = date.fromisoformat(a.last) if a.last else datetime.now(timezone.utc).date() - timedelta(days=1)
    first = last - timedelta(days=a.days - 1)
    rnd = random.Random(a.seed)
    binance(a.out, [c.strip() for c in a.coins.split(",") if c.strip()], first, last, a.listed, rnd)
    calendar(a.out, first, rnd)
    google_and_updates(a.out)
    print(f"data for {a.coins} {first}..{last} (live minutes to now) in {os.path.abspath(a.out)}")


if __name__ == "__main__":
    main()
