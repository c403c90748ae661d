"""Stand-in for Google sign-in (OAuth 2.0 with PKCE, as GoogleSignIn uses it):
  https://accounts.google.com/o/oauth2/v2/auth     the browser's sign-in page
  https://oauth2.googleapis.com/token              the code exchanged for an id_token
  https://www.googleapis.com/oauth2/v3/certs       the keys the id_token is checked with (JWKS)

From the folder DATA/google/:
  clients.json   [{"client_id": ..., "client_secret": ...}]   the registered OAuth clients
  account.json   {"email": ..., "name": ..., "email_verified": true}   who signs in at the browser
The auth page checks the client, response_type=code and the S256 challenge, and sends the browser
back (302) to redirect_uri with a one-time code and the state. The token endpoint checks the code
(10 minutes, once), the client and its secret, redirect_uri and the PKCE verifier, and answers with an
RS256 id_token (iss accounts.google.com, aud/azp = client_id, sub, email, email_verified, name, iat, exp)
signed by an RSA key made at start in the state folder; /oauth2/v3/certs serves its public JWK.
Signing uses the openssl command.
"""
import base64
import hashlib
import json
import os
import secrets
import subprocess
import threading
import time
from urllib.parse import parse_qs, urlencode, urlsplit

from stubhttp import Response, json_response


def b64url(data):
    return base64.urlsafe_b64encode(data).rstrip(b"=").decode("ascii")


class Google:
    HOSTS = ["accounts.google.com", "oauth2.googleapis.com", "www.googleapis.com"]

    def __init__(self, folder, state):
        self.folder = folder
        self.key = os.path.join(state, "google-signing.key")
        if not os.path.exists(self.key):
            subprocess.run(["openssl", "genpkey", "-algorithm", "RSA", "-pkeyopt", "rsa_keygen_bits:2048",
                            "-out", self.key], check=True, capture_output=True)
            os.chmod(self.key, 0o600)
        out = subprocess.run(["openssl", "rsa", "-in", self.key, "-noout", "-modulus"], check=True,
                             capture_output=True, text=True).stdout
        modulus = bytes.fromhex(out.strip().split("=", 1)[1])
        self.jwk = {"kty": "RSA", "alg": "RS256", "use": "sig", "e": "AQAB", "n": b64url(modulus),
                    "kid": hashlib.sha256(modulus).hexdigest()[:40]}
        self.codes = {}
        self.lock = threading.Lock()

    def read(self, name, default):
        path = os.path.join(self.folder, name)
        if not os.path.exists(path):
            return default
        with open(path, encoding="utf-8") as f:
            return json.load(f)

    def client(self, client_id):
        return next((c for c in self.read("clients.json", []) if c.get("client_id") == client_id), None)

    def handle(self, r):
        if r.host == "accounts.google.com" and r.path == "/o/oauth2/v2/auth":
            return self.auth(r)
        if r.host == "oauth2.googleapis.com" and r.path == "/token" and r.method == "POST":
            return self.token(r)
        if r.host == "www.googleapis.com" and r.path == "/oauth2/v3/certs":
            return json_response(200, {"keys": [self.jwk]})
        return Response(404, "not found")

    def auth(self, r):
        client_id, redirect = r.arg("client_id"), r.arg("redirect_uri", "")
        if not self.client(client_id):
            return Response(401, "Error 401: invalid_client\nThe OAuth client was not found.\n")
        target = urlsplit(redirect)
        if target.scheme != "http" or target.hostname not in ("127.0.0.1", "localhost", "::1"):
            return Response(400, "Error 400: redirect_uri_mismatch\n")

        def back(**fields):
            joiner = "&" if target.query else "?"
            return Response(302, b"", "text/html", [("Location", redirect + joiner + urlencode(fields))])

        state = r.arg("state")
        extra = {"state": state} if state is not None else {}
        if r.arg("response_type") != "code":
            return back(error="unsupported_response_type", **extra)
        if "openid" not in (r.arg("scope") or "").split():
            return back(error="invalid_scope", **extra)
        challenge, method = r.arg("code_challenge"), r.arg("code_challenge_method", "plain")
        if challenge is None or method not in ("S256", "plain"):
            return back(error="invalid_request", **extra)
        account = self.read("account.json", None)
        if not account or not account.get("email"):
            return back(error="access_denied", **extra)
        code = "4/" + secrets.token_urlsafe(32)
        with self.lock:
            self.codes[code] = {"client_id": client_id, "redirect_uri": redirect, "challenge": challenge,
                                "method": method, "account": account, "made": time.time()}
        return back(code=code, scope="email profile openid", authuser="0", prompt="consent", **extra)

    def token(self, r):
        form = {k: v[0] for k, v in parse_qs(r.body.decode("utf-8"), keep_blank_values=True).items()}
        client = self.client(form.get("client_id"))
        if not client or client.get("client_secret") != form.get("client_secret"):
            return json_response(401, {"error": "invalid_client", "error_description": "Unauthorized"})
        if form.get("grant_type") != "authorization_code":
            return json_response(400, {"error": "unsupported_grant_type", "error_description": "Invalid grant_type"})
        with self.lock:
            given = self.codes.pop(form.get("code", ""), None)
        if (given is None or time.time() - given["made"] > 600 or given["client_id"] != client["client_id"]
                or given["redirect_uri"] != form.get("redirect_uri")):
            return json_response(400, {"error": "invalid_grant", "error_description": "Bad Request"})
        verifier = form.get("code_verifier", "")
        made = b64url(hashlib.sha256(verifier.encode("ascii")).digest()) if given["method"] == "S256" else verifier
        if made != given["challenge"]:
            return json_response(400, {"error": "invalid_grant", "error_description": "Invalid code verifier."})
        account, now = given["account"], int(time.time())
        claims = {"iss": "https://accounts.google.com", "azp": client["client_id"], "aud": client["client_id"],
                  "sub": str(int(hashlib.sha256(account["email"].lower().encode()).hexdigest()[:15], 16)),
                  "email": account["email"], "email_verified": account.get("email_verified", True),
                  "iat": now, "exp": now + 3600}
        if account.get("name"):
            claims["name"] = account["name"]
        return json_response(200, {"access_token": "ya29." + secrets.token_urlsafe(40), "expires_in": 3599,
                                   "scope": "openid https://www.googleapis.com/auth/userinfo.email "
                                            "https://www.googleapis.com/auth/userinfo.profile",
                                   "token_type": "Bearer", "id_token": self.sign(claims)})

    def sign(self, claims):
        head = b64url(json.dumps({"alg": "RS256", "kid": self.jwk["kid"], "typ": "JWT"}).encode())
        body = b64url(json.dumps(claims, separators=(",", ":")).encode())
        signed = (head + "." + body).encode("ascii")
        sig = subprocess.run(["openssl", "dgst", "-sha256", "-sign", self.key], input=signed, check=True,
                             capture_output=True).stdout
        return head + "." + body + "." + b64url(sig)
