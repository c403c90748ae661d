"""Stand-in for the program's update site (UpdateService: the manifest https://updates.example/download/version.json,
its .sig and the installer beside it; FUTURES_TESTER_UPDATE_URL may point elsewhere).

Plain static files from DATA/updates/: a request for /download/version.json is DATA/updates/download/version.json.
Served for https://updates.example/... through the proxy and for plain requests to the proxy's own address
(http://127.0.0.1:PORT/download/version.json). The query (the program's ?t= cache breaker) is ignored.
Missing file: 404.
"""
import os
from email.utils import formatdate
from urllib.parse import unquote

from stubhttp import Response

KINDS = {".json": "application/json", ".sig": "text/plain", ".exe": "application/octet-stream"}


class Updates:
    HOSTS = ["updates.example"]

    def __init__(self, folder):
        self.folder = folder

    def handle(self, r):
        if r.method not in ("GET", "HEAD"):
            return Response(405, "method not allowed")
        parts = [p for p in unquote(r.path).split("/") if p]
        path = os.path.join(self.folder, *parts) if parts and ".." not in parts else None
        if path is None or not os.path.isfile(path):
            return Response(404, "not found")
        with open(path, "rb") as f:
            data = f.read()
        kind = KINDS.get(os.path.splitext(path)[1], "application/octet-stream")
        return Response(200, data, kind, [("Last-Modified", formatdate(os.path.getmtime(path), usegmt=True))])
