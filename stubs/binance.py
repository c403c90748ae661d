"""Stand-in for Binance: the public archive data.binance.vision (its S3 listing on
s3-ap-northeast-1.amazonaws.com/data.binance.vision, the files and their .CHECKSUM files, Range
requests), the USDT-M futures REST API fapi.binance.com (exchangeInfo, fundingInfo, ticker/24hr,
klines, markPriceKlines, fundingRate) and the margin brackets page of www.binance.com.

Everything is answered from the folder DATA/binance/ (make-data.py makes one):
  archive/<key>          the bucket: each file at its key, e.g.
                         archive/data/futures/um/daily/klines/BTCUSDT/1m/BTCUSDT-1m-2026-12-10.zip.
                         <key>.CHECKSUM is "<sha256 of the file>  <name>", computed from the file,
                         unless the folder holds a .CHECKSUM file of its own (then that is served).
                         ETag = MD5 of the file, LastModified = its modification time.
  exchange/<SYMBOL>.json {"info": <the symbol as exchangeInfo describes it>,
                          "fundingInfo": {...} (optional: listed by /fapi/v1/fundingInfo),
                          "riskBrackets": [...] (optional: on the brackets page)}
  live/<SYMBOL>/klines.csv, markPriceKlines.csv, fundingRate.csv
                         what the exchange knows past the archive (same columns as the archive CSVs).
The REST answers are made from the archive's CSVs of the symbol plus its live/ files, filtered by the
request (symbol, interval, startTime, endTime, limit), as the exchange documents them.
"""
import csv
import hashlib
import io
import json
import os
import threading
import time
import zipfile
from datetime import datetime, timezone
from decimal import Decimal
from email.utils import formatdate
from xml.sax.saxutils import escape

from stubhttp import Response, json_response

S3_HOST = "s3-ap-northeast-1.amazonaws.com"
BUCKET = "data.binance.vision"
MINUTE = 60_000
INTERVALS = {"1m": 1, "3m": 3, "5m": 5, "15m": 15, "30m": 30, "1h": 60, "2h": 120, "4h": 240,
             "6h": 360, "8h": 480, "12h": 720, "1d": 1440}


def utf8(s):
    return s.encode("utf-8")


def error(status, code, msg):
    return json_response(status, {"code": code, "msg": msg})


class Binance:
    HOSTS = [S3_HOST, BUCKET, "fapi.binance.com", "www.binance.com"]

    def __init__(self, folder, page=1000):
        self.folder = folder
        self.archive = os.path.join(folder, "archive")
        self.page = page
        self._cache = {}
        self._lock = threading.Lock()

    def handle(self, r):
        if r.host == S3_HOST:
            if r.path.rstrip("/") != "/" + BUCKET:
                return Response(404, "<Error><Code>NoSuchBucket</Code></Error>", "application/xml")
            return self.listing(r)
        if r.host == BUCKET:
            return self.file(r)
        if r.host == "www.binance.com":
            if r.path == "/bapi/futures/v1/friendly/future/common/brackets":
                return self.brackets()
            return Response(404, "not found")
        routes = {"/fapi/v1/exchangeInfo": self.exchange_info, "/fapi/v1/fundingInfo": self.funding_info,
                  "/fapi/v1/ticker/24hr": self.ticker, "/fapi/v1/klines": self.klines,
                  "/fapi/v1/markPriceKlines": self.mark_klines, "/fapi/v1/fundingRate": self.funding_rate}
        route = routes.get(r.path)
        return route(r) if route else error(404, -1000, "unknown path " + r.path)

    # ------------------------------------------------------------ the archive

    def keys(self):
        """Every object of the bucket: the files, and a .CHECKSUM beside each file that has none."""
        found = set()
        for root, _, files in os.walk(self.archive):
            for name in files:
                if name.endswith(".part"):
                    continue
                found.add(os.path.relpath(os.path.join(root, name), self.archive).replace(os.sep, "/"))
        for key in list(found):
            if not key.endswith(".CHECKSUM"):
                found.add(key + ".CHECKSUM")
        return sorted(found, key=utf8)

    def path_of(self, key):
        if not key or ".." in key.split("/") or key.startswith("/"):
            return None
        return os.path.join(self.archive, *key.split("/"))

    def content(self, key):
        """(bytes, mtime) of an object, or None; a missing .CHECKSUM is computed from its file."""
        path = self.path_of(key)
        if path is None:
            return None
        if os.path.isfile(path):
            with open(path, "rb") as f:
                return f.read(), os.path.getmtime(path)
        if key.endswith(".CHECKSUM"):
            data = os.path.join(self.archive, *key[:-len(".CHECKSUM")].split("/"))
            if os.path.isfile(data):
                with open(data, "rb") as f:
                    digest = hashlib.sha256(f.read()).hexdigest()
                return f"{digest}  {os.path.basename(data)}\n".encode(), os.path.getmtime(data)
        return None

    def listing(self, r):
        prefix, delimiter, marker = r.arg("prefix", ""), r.arg("delimiter", ""), r.arg("marker", "")
        try:
            max_keys = min(int(r.arg("max-keys", "1000")), self.page)
        except ValueError:
            return Response(400, "<Error><Code>InvalidArgument</Code></Error>", "application/xml")
        contents, prefixes, truncated, last = [], [], False, None
        for key in self.keys():
            if not key.startswith(prefix) or utf8(key) <= utf8(marker):
                continue
            folder = None
            if delimiter:
                i = key.find(delimiter, len(prefix))
                if i >= 0:
                    folder = key[:i + len(delimiter)]
                    if (prefixes and prefixes[-1] == folder) or utf8(folder) <= utf8(marker):
                        continue
            if len(contents) + len(prefixes) >= max_keys:
                truncated = True
                break
            if folder:
                prefixes.append(folder)
                last = folder
            else:
                data, mtime = self.content(key)
                contents.append((key, mtime, hashlib.md5(data).hexdigest(), len(data)))
                last = key
        out = ['<?xml version="1.0" encoding="UTF-8"?>',
               '<ListBucketResult xmlns="http://s3.amazonaws.com/doc/2006-03-01/">',
               f"<Name>{BUCKET}</Name><Prefix>{escape(prefix)}</Prefix><Marker>{escape(marker)}</Marker>",
               f"<MaxKeys>{max_keys}</MaxKeys>"]
        if delimiter:
            out.append(f"<Delimiter>{escape(delimiter)}</Delimiter>")
        out.append(f"<IsTruncated>{'true' if truncated else 'false'}</IsTruncated>")
        if truncated and delimiter:
            out.append(f"<NextMarker>{escape(last)}</NextMarker>")
        for key, mtime, etag, size in contents:
            stamp = datetime.fromtimestamp(mtime, timezone.utc).strftime("%Y-%m-%dT%H:%M:%S.000Z")
            out.append(f"<Contents><Key>{escape(key)}</Key><LastModified>{stamp}</LastModified>"
                       f"<ETag>&quot;{etag}&quot;</ETag><Size>{size}</Size>"
                       "<StorageClass>STANDARD</StorageClass></Contents>")
        for folder in prefixes:
            out.append(f"<CommonPrefixes><Prefix>{escape(folder)}</Prefix></CommonPrefixes>")
        out.append("</ListBucketResult>")
        return Response(200, "".join(out), "application/xml")

    def file(self, r):
        from urllib.parse import unquote
        key = unquote(r.path.lstrip("/"))
        got = self.content(key)
        if got is None:
            return Response(404, f"<Error><Code>NoSuchKey</Code><Key>{escape(key)}</Key></Error>", "application/xml")
        data, mtime = got
        head = [("ETag", '"' + hashlib.md5(data).hexdigest() + '"'),
                ("Last-Modified", formatdate(mtime, usegmt=True)), ("Accept-Ranges", "bytes")]
        kind = "text/plain" if key.endswith(".CHECKSUM") else "application/zip"
        wanted = r.headers.get("Range")
        if not wanted:
            return Response(200, data, kind, head)
        try:
            unit, _, spec = wanted.partition("=")
            first, _, last = spec.split(",")[0].strip().partition("-")
            if unit.strip() != "bytes":
                raise ValueError
            if first == "":
                start, end = max(0, len(data) - int(last)), len(data) - 1
            else:
                start, end = int(first), (int(last) if last else len(data) - 1)
        except ValueError:
            return Response(200, data, kind, head)
        if start >= len(data) or start > end:
            return Response(416, b"", "application/xml", head + [("Content-Range", f"bytes */{len(data)}")])
        end = min(end, len(data) - 1)
        return Response(206, data[start:end + 1], kind, head + [("Content-Range", f"bytes {start}-{end}/{len(data)}")])

    # ------------------------------------------------------------ rows of a symbol

    def csv_rows(self, name, data):
        """The CSV rows of one zip (or plain CSV) of the folder, header dropped."""
        if name.endswith(".zip"):
            with zipfile.ZipFile(io.BytesIO(data)) as z:
                text = z.read(z.namelist()[0]).decode("ascii")
        else:
            text = data.decode("ascii")
        rows = [row for row in csv.reader(io.StringIO(text)) if row]
        return rows[1:] if rows and rows[0] and rows[0][0][:1].isalpha() else rows

    def rows(self, symbol, kind):
        """All rows of one kind (klines, markPriceKlines, fundingRate) of a symbol: the archive's files
        (monthly and daily) and then live/, keyed by their time, sorted; later sources win a time."""
        dirs = {"klines": ["data/futures/um/monthly/klines/{s}/1m", "data/futures/um/daily/klines/{s}/1m"],
                "markPriceKlines": ["data/futures/um/monthly/markPriceKlines/{s}/1m",
                                    "data/futures/um/daily/markPriceKlines/{s}/1m"],
                "fundingRate": ["data/futures/um/monthly/fundingRate/{s}"]}[kind]
        files = []
        for d in dirs:
            folder = os.path.join(self.archive, *d.format(s=symbol).split("/"))
            if os.path.isdir(folder):
                files += sorted(os.path.join(folder, n) for n in os.listdir(folder) if n.endswith(".zip"))
        live = os.path.join(self.folder, "live", symbol, kind + ".csv")
        if os.path.isfile(live):
            files.append(live)
        stamp = tuple((f, os.path.getmtime(f)) for f in files)
        with self._lock:
            cached = self._cache.get((symbol, kind))
            if cached and cached[0] == stamp:
                return cached[1]
        by_time = {}
        for f in files:
            with open(f, "rb") as h:
                for row in self.csv_rows(f, h.read()):
                    t = int(row[0])
                    by_time[t // 1000 if len(row[0]) == 16 else t] = row
        rows = [by_time[t] for t in sorted(by_time)]
        with self._lock:
            self._cache[(symbol, kind)] = (stamp, rows)
        return rows

    def symbols(self):
        folder = os.path.join(self.folder, "exchange")
        out = {}
        if os.path.isdir(folder):
            for name in sorted(os.listdir(folder)):
                if name.endswith(".json"):
                    with open(os.path.join(folder, name), encoding="utf-8") as f:
                        out[name[:-5]] = (json.load(f), os.path.getmtime(os.path.join(folder, name)))
        return out

    def known(self, r, required=True):
        symbol = r.arg("symbol")
        if symbol is None:
            return None, (error(400, -1102, "Mandatory parameter 'symbol' was not sent, was empty/null, or malformed.")
                          if required else None)
        if symbol not in self.symbols():
            return None, error(400, -1121, "Invalid symbol.")
        return symbol, None

    # ------------------------------------------------------------ fapi

    def exchange_info(self, r):
        symbols = [d["info"] for d, _ in self.symbols().values()]
        return json_response(200, {"timezone": "UTC", "serverTime": int(time.time() * 1000),
                                   "futuresType": "U_MARGINED", "rateLimits": [], "exchangeFilters": [],
                                   "assets": [], "symbols": symbols})

    def funding_info(self, r):
        return json_response(200, [dict(d["fundingInfo"], symbol=s) for s, (d, _) in self.symbols().items()
                                   if d.get("fundingInfo")])

    def brackets(self):
        table = [{"symbol": s, "updateTime": int(mtime * 1000), "riskBrackets": d["riskBrackets"]}
                 for s, (d, mtime) in self.symbols().items() if d.get("riskBrackets")]
        return json_response(200, {"code": "000000", "message": None, "messageDetail": None,
                                   "data": {"brackets": table}, "success": True})

    def window(self, r, rows, default_limit, max_limit, time_of=lambda row: int(row[0])):
        """Rows by startTime/endTime (both inclusive) and limit, as the exchange pages them."""
        try:
            start = int(r.arg("startTime")) if r.arg("startTime") else None
            end = int(r.arg("endTime")) if r.arg("endTime") else None
            limit = int(r.arg("limit", default_limit))
        except ValueError:
            return None, error(400, -1100, "Illegal characters found in a parameter.")
        if limit < 1:
            return None, error(400, -1130, "Data sent for parameter 'limit' is not valid.")
        limit = min(limit, max_limit)
        picked = [row for row in rows if (start is None or time_of(row) >= start)
                  and (end is None or time_of(row) <= end)]
        return (picked[:limit] if start is not None else picked[-limit:]), None

    def candles(self, r, kind):
        symbol, fault = self.known(r)
        if fault:
            return fault
        minutes = INTERVALS.get(r.arg("interval", ""))
        if minutes is None:
            return error(400, -1120, "Invalid interval.")
        rows = self.rows(symbol, kind)
        if minutes > 1:
            rows = aggregate(rows, minutes * MINUTE)
        picked, fault = self.window(r, rows, 500, 1500)
        if fault:
            return fault
        return json_response(200, [[int(x[0]), x[1], x[2], x[3], x[4], x[5], int(x[6]), x[7], int(x[8]),
                                    x[9], x[10], "0"] for x in picked])

    def klines(self, r):
        return self.candles(r, "klines")

    def mark_klines(self, r):
        return self.candles(r, "markPriceKlines")

    def funding_rate(self, r):
        symbol, fault = self.known(r, required=False)
        if fault:
            return fault
        out = []
        for s in ([symbol] if symbol else list(self.symbols())):
            marks = {int(m[0]): m[1] for m in self.rows(s, "markPriceKlines")}
            for row in self.rows(s, "fundingRate"):
                t = int(row[0])
                out.append({"symbol": s, "fundingTime": t, "fundingRate": row[2],
                            "markPrice": marks.get(t - t % MINUTE, "")})
        out.sort(key=lambda x: x["fundingTime"])
        picked, fault = self.window(r, out, 100, 1000, time_of=lambda x: x["fundingTime"])
        return fault or json_response(200, picked)

    def ticker(self, r):
        symbol, fault = self.known(r, required=False)
        if fault:
            return fault
        now = int(time.time() * 1000) // MINUTE * MINUTE
        out = []
        for s in ([symbol] if symbol else list(self.symbols())):
            rows = self.rows(s, "klines")
            if not rows:
                continue
            # the last 24 hours of closed minutes; a market whose data stops earlier: its last 24 hours
            close = min(now, int(rows[-1][0]) + MINUTE)
            day = [x for x in rows if close - 86_400_000 <= int(x[0]) < close]
            if not day:
                continue
            volume = sum(Decimal(x[5]) for x in day)
            quote = sum(Decimal(x[7]) for x in day)
            first, last = Decimal(day[0][1]), Decimal(day[-1][4])
            change = last - first
            out.append({"symbol": s, "priceChange": str(change),
                        "priceChangePercent": f"{(change / first * 100 if first else 0):.3f}",
                        "weightedAvgPrice": str((quote / volume).quantize(first) if volume else first),
                        "lastPrice": day[-1][4], "lastQty": "0", "openPrice": day[0][1],
                        "highPrice": str(max(Decimal(x[2]) for x in day)),
                        "lowPrice": str(min(Decimal(x[3]) for x in day)),
                        "volume": str(volume), "quoteVolume": str(quote),
                        "openTime": int(day[0][0]), "closeTime": close - 1,
                        "firstId": 0, "lastId": 0, "count": sum(int(x[8]) for x in day)})
        return json_response(200, out[0] if symbol and out else out)


def aggregate(rows, span):
    """1-minute kline rows joined into bars of `span` ms (open, high, low, close, summed volumes)."""
    out, group = [], []

    def flush():
        if group:
            o = int(group[0][0]) // span * span
            out.append([str(o), group[0][1], str(max(Decimal(x[2]) for x in group)),
                        str(min(Decimal(x[3]) for x in group)), group[-1][4],
                        str(sum(Decimal(x[5]) for x in group)), str(o + span - 1),
                        str(sum(Decimal(x[7]) for x in group)), str(sum(int(x[8]) for x in group)),
                        str(sum(Decimal(x[9]) for x in group)), str(sum(Decimal(x[10]) for x in group)), "0"])

    for row in rows:
        if group and int(row[0]) // span != int(group[0][0]) // span:
            flush()
            group = []
        group.append(row)
    flush()
    return out
