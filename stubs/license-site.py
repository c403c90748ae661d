#!/usr/bin/env python3
"""Stand-in for the licence site (LicenseService.DefaultBase, https://lorroza.example/licenses/).

The real site serves <id>.json, config.json and their .sig files, signed with the owner's key.
This stand-in serves none of them: it refuses every request with 403 (and a Date header, which
LicenseService requires), so a signed-in account stays "pending" and the licence gate stays shut.

Usage: python3 stubs/license-site.py [port]      (default port 5081)
Then start the site with FUTURES_TESTER_LICENSE=1 FUTURES_TESTER_LICENSE_URL=http://127.0.0.1:<port>/licenses/
"""
import sys
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer


class Refuse(BaseHTTPRequestHandler):
    def do_GET(self):
        body = b"no licence here\n"
        self.send_response(403)  # send_response also writes the Date header
        self.send_header("Content-Type", "text/plain")
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        self.wfile.write(body)

    do_HEAD = do_GET


if __name__ == "__main__":
    port = int(sys.argv[1]) if len(sys.argv) > 1 else 5081
    server = ThreadingHTTPServer(("127.0.0.1", port), Refuse)
    print(f"licence site stand-in: refusing everything on http://127.0.0.1:{port}/", flush=True)
    server.serve_forever()
