"""Request and answer shapes shared by the stand-ins behind outside.py (no stand-in of its own)."""
import json
from urllib.parse import urlsplit, parse_qs


class Request:
    """One HTTP request as the stand-ins see it."""

    def __init__(self, method, host, target, headers, body):
        parts = urlsplit(target)
        self.method = method
        self.host = host
        self.path = parts.path or "/"
        self.raw_query = parts.query
        self.query = parse_qs(parts.query, keep_blank_values=True)
        self.headers = headers
        self.body = body

    def arg(self, name, default=None):
        values = self.query.get(name)
        return values[0] if values else default


class Response:
    def __init__(self, status, body=b"", content_type="text/plain; charset=utf-8", headers=None):
        self.status = status
        self.body = body if isinstance(body, bytes) else body.encode("utf-8")
        self.headers = [("Content-Type", content_type)] + list(headers or [])


def json_response(status, value, headers=None):
    return Response(status, json.dumps(value, ensure_ascii=False, separators=(",", ":")),
                    "application/json; charset=utf-8", headers)
