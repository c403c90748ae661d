"""Stand-in for the TradingView economic calendar feed, https://economic-calendar.tradingview.com/events
(what `news-import` reads).

Answers GET /events?from=<ISO time>&to=<ISO time>&countries=US,EU... from the folder DATA/tradingview/:
every *.json file there holds a JSON array of events in the feed's own shape
({"id", "title", "country", "indicator", "period", "actual", "previous", "forecast", "importance",
"date": "2024-01-05T13:30:00.000Z", ...}). The answer is {"status": "ok", "result": [...]}: the events
whose date lies within [from, to] and whose country is one of `countries` (all, when not given),
in time order.
"""
import json
import os
from datetime import datetime, timezone

from stubhttp import Response, json_response


def moment(text):
    t = datetime.fromisoformat(text.replace("Z", "+00:00"))
    return t if t.tzinfo else t.replace(tzinfo=timezone.utc)


class TradingView:
    HOSTS = ["economic-calendar.tradingview.com"]

    def __init__(self, folder):
        self.folder = folder

    def events(self):
        out = []
        if os.path.isdir(self.folder):
            for name in sorted(os.listdir(self.folder)):
                if name.endswith(".json"):
                    with open(os.path.join(self.folder, name), encoding="utf-8") as f:
                        out += json.load(f)
        return out

    def handle(self, r):
        if r.path.rstrip("/") != "/events":
            return Response(404, "not found")
        try:
            start, end = moment(r.arg("from")), moment(r.arg("to"))
        except (TypeError, ValueError):
            return json_response(400, {"status": "error", "error": "from and to are required ISO times"})
        countries = {c for c in (r.arg("countries") or "").split(",") if c}
        picked = [e for e in self.events()
                  if start <= moment(e["date"]) <= end and (not countries or e.get("country") in countries)]
        picked.sort(key=lambda e: moment(e["date"]))
        return json_response(200, {"status": "ok", "result": picked})
