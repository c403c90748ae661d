#!/usr/bin/env python3
"""Stand-in for the outside servers the programs call over HTTPS, which can't be reached from here.

One local HTTPS intercepting proxy on 127.0.0.1. The programs keep their fixed https:// URLs; .NET's
HttpClient is pointed at this proxy by the standard HTTPS_PROXY variable, and trusts the certificate
authority this proxy makes at start through SSL_CERT_FILE. The proxy answers CONNECT for the hosts
of the stand-ins below, ends TLS itself with a certificate for that host signed by its own CA, and hands
each request to the host's stand-in, which answers from its own folder of data (DATA/<stand-in>/):

  binance.py      data.binance.vision, its S3 listing, fapi.binance.com, the brackets page  (DATA/binance/)
  tradingview.py  economic-calendar.tradingview.com                                        (DATA/tradingview/)
  google.py       accounts.google.com, oauth2.googleapis.com, www.googleapis.com            (DATA/google/)
  telegram.py     api.telegram.org                                                          (DATA/telegram/)
  updates.py      updates.example, and plain http://127.0.0.1:PORT/ requests                (DATA/updates/)

CONNECT to any other host is refused (403): nothing is tunnelled out.

Usage: python3 stubs/outside.py --data DIR [--state DIR] [--port N]
  --state  where the CA, the host certificates and the Google signing key are made (default: a new
           temp folder); nothing secret is kept in the repository.
  --port   0 (default 5090; 0 = a free port). The line "ready http://127.0.0.1:PORT ca=PATH" is printed
           when the proxy listens, and STATE/env holds the settings to export:
             HTTPS_PROXY=http://127.0.0.1:PORT  SSL_CERT_FILE=STATE/ca.pem
Needs python3 (standard library only) and the openssl command.
"""
import argparse
import os
import ssl
import subprocess
import sys
import tempfile
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import urlsplit

HERE = os.path.dirname(os.path.abspath(__file__))
sys.path.insert(0, HERE)
sys.dont_write_bytecode = True  # no __pycache__ in the repository

from stubhttp import Request, Response  # noqa: E402
import binance  # noqa: E402
import google  # noqa: E402
import telegram  # noqa: E402
import tradingview  # noqa: E402
import updates  # noqa: E402


# ------------------------------------------------------------------ certificates

def openssl(*args, stdin=None):
    return subprocess.run(["openssl", *args], input=stdin, check=True, capture_output=True).stdout


def make_ca(state):
    key, cert = os.path.join(state, "ca.key"), os.path.join(state, "ca.pem")
    if not os.path.exists(cert):
        openssl("req", "-x509", "-newkey", "ec", "-pkeyopt", "ec_paramgen_curve:prime256v1", "-nodes",
                "-keyout", key, "-out", cert, "-days", "30", "-subj", "/CN=FuturesTester stand-in CA",
                "-addext", "basicConstraints=critical,CA:TRUE",
                "-addext", "keyUsage=critical,keyCertSign,cRLSign")
        os.chmod(key, 0o600)
    return key, cert


def make_host_cert(state, ca_key, ca_cert, host):
    folder = os.path.join(state, "hosts")
    os.makedirs(folder, exist_ok=True)
    key, cert = os.path.join(folder, host + ".key"), os.path.join(folder, host + ".pem")
    if not os.path.exists(cert):
        csr, ext = os.path.join(folder, host + ".csr"), os.path.join(folder, host + ".ext")
        openssl("req", "-newkey", "ec", "-pkeyopt", "ec_paramgen_curve:prime256v1", "-nodes",
                "-keyout", key, "-out", csr, "-subj", "/CN=" + host)
        with open(ext, "w") as f:
            f.write(f"subjectAltName=DNS:{host}\nbasicConstraints=critical,CA:FALSE\n"
                    "keyUsage=critical,digitalSignature\nextendedKeyUsage=serverAuth\n")
        openssl("x509", "-req", "-in", csr, "-CA", ca_cert, "-CAkey", ca_key, "-set_serial",
                str(int.from_bytes(os.urandom(8), "big")), "-days", "30", "-extfile", ext, "-out", cert)
        os.remove(csr)
        os.remove(ext)
    ctx = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER)
    ctx.load_cert_chain(cert, key)
    ctx.set_alpn_protocols(["http/1.1"])
    return ctx


# ------------------------------------------------------------------ HTTP

class Exchange(BaseHTTPRequestHandler):
    """Reads requests, hands them to the stand-in of their host, writes the answers (HTTP/1.1, keep-alive)."""
    protocol_version = "HTTP/1.1"
    server_version = "stand-in"
    tunnel_host = None

    def log_message(self, fmt, *args):
        if self.server.verbose:
            sys.stderr.write(f"{self.tunnel_host or '-'} {fmt % args}\n")

    def read_body(self):
        if self.headers.get("Transfer-Encoding", "").lower() == "chunked":
            data = b""
            while True:
                size = int(self.rfile.readline().split(b";")[0].strip() or b"0", 16)
                if size == 0:
                    while self.rfile.readline() not in (b"\r\n", b"\n", b""):
                        pass
                    return data
                data += self.rfile.read(size)
                self.rfile.readline()
        length = int(self.headers.get("Content-Length") or 0)
        return self.rfile.read(length) if length else b""

    def answer(self):
        body = self.read_body()
        if self.tunnel_host:
            host, target = self.tunnel_host, self.path
        elif self.path.startswith(("http://", "https://")):
            parts = urlsplit(self.path)  # a plain proxied request in absolute form
            host = parts.hostname or ""
            target = parts.path + ("?" + parts.query if parts.query else "")
        else:
            host, target = "", self.path  # a direct request to the proxy's own address
        handler = self.server.routes.get(host.lower()) if host else self.server.direct
        if handler is None:
            response = Response(403, f"no stand-in for {host}\n")
        else:
            request = Request(self.command, host, target, self.headers, body)
            try:
                response = handler.handle(request)
            except Exception as e:  # a stand-in's own fault: a 500, as a server would give
                import traceback
                traceback.print_exc()
                response = Response(500, f"stand-in error: {e}\n")
        self.send_response(response.status)
        for name, value in response.headers:
            self.send_header(name, value)
        self.send_header("Content-Length", str(len(response.body)))
        self.end_headers()
        if self.command != "HEAD":
            self.wfile.write(response.body)

    do_GET = do_POST = do_PUT = do_DELETE = do_HEAD = answer

    def do_CONNECT(self):
        host = self.path.rsplit(":", 1)[0].lower()
        if host not in self.server.routes:
            self.send_response(403)
            self.send_header("Content-Length", "0")
            self.end_headers()
            return
        self.send_response(200, "Connection Established")
        self.end_headers()
        self.wfile.flush()
        try:
            tls = self.server.contexts[host].wrap_socket(self.connection, server_side=True)
        except (ssl.SSLError, OSError) as e:
            self.log_message("TLS with %s failed: %s", host, e)
            self.close_connection = True
            return
        inner = type("Tunnel", (Exchange,), {"tunnel_host": host})
        try:
            inner(tls, self.client_address, self.server)
        except (ssl.SSLError, ConnectionError, OSError):
            pass
        self.close_connection = True


class Server(ThreadingHTTPServer):
    daemon_threads = True
    allow_reuse_address = True


def main():
    p = argparse.ArgumentParser(description=__doc__.splitlines()[0])
    p.add_argument("--data", required=True, help="folder with binance/, tradingview/, google/, telegram/, updates/")
    p.add_argument("--state", help="folder for the CA, certificates and keys made at start (default: a temp folder)")
    p.add_argument("--port", type=int, default=5090)
    p.add_argument("--page", type=int, default=1000, help="S3 listing page size (max-keys cap)")
    p.add_argument("--verbose", action="store_true")
    a = p.parse_args()

    data = os.path.abspath(a.data)
    state = os.path.abspath(a.state) if a.state else tempfile.mkdtemp(prefix="futurestester-stubs-")
    os.makedirs(state, exist_ok=True)
    ca_key, ca_cert = make_ca(state)

    stand_ins = [
        binance.Binance(os.path.join(data, "binance"), page=a.page),
        tradingview.TradingView(os.path.join(data, "tradingview")),
        google.Google(os.path.join(data, "google"), state),
        telegram.Telegram(os.path.join(data, "telegram")),
    ]
    site = updates.Updates(os.path.join(data, "updates"))
    stand_ins.append(site)

    server = Server(("127.0.0.1", a.port), Exchange)
    server.verbose = a.verbose
    server.routes = {h: s for s in stand_ins for h in s.HOSTS}
    server.direct = site
    server.contexts = {h: make_host_cert(state, ca_key, ca_cert, h) for h in server.routes}
    port = server.server_address[1]

    with open(os.path.join(state, "env"), "w") as f:
        f.write(f"HTTPS_PROXY=http://127.0.0.1:{port}\nSSL_CERT_FILE={ca_cert}\n")
    with open(os.path.join(state, "port"), "w") as f:
        f.write(str(port))
    print(f"ready http://127.0.0.1:{port} ca={ca_cert} state={state}", flush=True)
    try:
        server.serve_forever()
    except KeyboardInterrupt:
        pass


if __name__ == "__main__":
    main()
