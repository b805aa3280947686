# Stand-in for the Selrivio sign-in and licence service: answers what src/Core/BackendClient.cs calls; licence endpoints always refuse.
# Start: python3 stubs/backend/server.py [port [config file]]   then point the program at it with SELRIVIO_API_URL=http://127.0.0.1:8787
import json
import os
import secrets
import sys
import time
from datetime import datetime, timezone
from http.server import BaseHTTPRequestHandler, HTTPServer

CONFIG_PATH = sys.argv[2] if len(sys.argv) > 2 else os.path.join(os.path.dirname(os.path.abspath(__file__)), "config.json")
# The files named in the config are relative to the config's folder.
HERE = os.path.dirname(os.path.abspath(CONFIG_PATH))
with open(CONFIG_PATH, encoding="utf-8") as f:
    CONFIG = json.load(f)
ACCOUNTS = {account["email"].lower(): account for account in CONFIG["accounts"]}

access_tokens = {}  # access token -> (email, expiry as Unix seconds)
refresh_tokens = {}  # refresh token -> email
mfa_tokens = {}  # MFA token -> (email, expiry as Unix seconds)
last_report = {}  # email -> Unix seconds of its last support report


class ApiError(Exception):
    """An error answered in the body shape BackendClient parses (ErrorBody)."""

    def __init__(self, status, code, message, details=None):
        super().__init__(message)
        self.status = status
        self.body = {"statusCode": status, "code": code, "message": message}
        if details is not None:
            self.body["details"] = details


def now_iso():
    return datetime.now(timezone.utc).isoformat()


def append_line(file_key, record):
    with open(os.path.join(HERE, CONFIG[file_key]), "a", encoding="utf-8") as f:
        f.write(json.dumps(record) + "\n")


def issue_session(email):
    access, refresh = secrets.token_urlsafe(24), secrets.token_urlsafe(32)
    access_tokens[access] = (email, time.time() + CONFIG["access_token_seconds"])
    refresh_tokens[refresh] = email
    return {"access_token": access, "refresh_token": refresh, "user": {"email": email}}


def bearer(headers):
    """(email, access token) of the request's bearer; an expired one is TOKEN_EXPIRED so the client refreshes."""
    auth = headers.get("Authorization", "")
    token = auth[len("Bearer "):] if auth.startswith("Bearer ") else ""
    if token not in access_tokens:
        raise ApiError(401, "TOKEN_INVALID", "Not signed in")
    email, expiry = access_tokens[token]
    if time.time() >= expiry:
        raise ApiError(401, "TOKEN_EXPIRED", "Access token expired")
    return email, token


def login(body, headers):
    account = ACCOUNTS.get(str(body.get("email", "")).strip().lower())
    if account is None or body.get("password") != account["password"]:
        raise ApiError(401, "INVALID_CREDENTIALS", "Wrong email or password")
    email = account["email"].lower()
    if account.get("mfa_code"):
        token = secrets.token_urlsafe(24)
        mfa_tokens[token] = (email, time.time() + CONFIG["mfa_token_seconds"])
        return {"mfa_required": True, "mfa_token": token}
    return issue_session(email)


def mfa_verify(body, headers):
    token = str(body.get("mfa_token", ""))
    if token not in mfa_tokens:
        raise ApiError(401, "TOKEN_INVALID", "Unknown sign-in step")
    email, expiry = mfa_tokens[token]
    if time.time() >= expiry:
        del mfa_tokens[token]
        raise ApiError(401, "TOKEN_EXPIRED", "Sign-in step expired")
    # A wrong code keeps the MFA token, so the user can try again.
    if body.get("code") != ACCOUNTS[email]["mfa_code"]:
        raise ApiError(401, "MFA_INVALID_CODE", "Incorrect code")
    del mfa_tokens[token]
    return issue_session(email)


def refresh(body, headers):
    # Each refresh token is used once: it is swapped for a new pair.
    email = refresh_tokens.pop(str(body.get("refresh_token", "")), None)
    if email is None:
        raise ApiError(401, "TOKEN_INVALID", "Unknown refresh token")
    return issue_session(email)


def logout(body, headers):
    email, token = bearer(headers)
    del access_tokens[token]
    refresh_token = str(body.get("refresh_token", ""))
    if refresh_tokens.get(refresh_token) == email:
        del refresh_tokens[refresh_token]
    return {}


def app_versions(body, headers):
    return CONFIG["versions"]


def support_report(body, headers):
    email = str(body.get("email", "")).strip().lower()
    if not email or not body.get("message"):
        raise ApiError(400, "VALIDATION_ERROR", "Email and message are required")
    wait = last_report.get(email, 0) + CONFIG["report_interval_seconds"] - time.time()
    if wait > 0:
        raise ApiError(429, "RATE_LIMITED", f"Too many reports; try again in {int(wait) + 1} s")
    last_report[email] = time.time()
    append_line("reports_file", {"received_at": now_iso(), **body})
    return {}


def eula_accept(body, headers):
    bearer(headers)
    if body.get("version") != CONFIG["eula_version"]:
        raise ApiError(409, "EULA_VERSION_MISMATCH", "Another EULA version is current",
                       {"eula_version": CONFIG["eula_version"]})
    return {"accepted": body["version"]}


def display_report(body, headers):
    append_line("displays_file", {"received_at": now_iso(), **body})
    return {}


def refuse_licence(body, headers):
    raise ApiError(403, "LICENSE_REVOKED", "This stand-in grants no licence")


def refuse_device(body, headers):
    # Device calls are signed in, so an expired access token still goes through the refresh path first.
    bearer(headers)
    refuse_licence(body, headers)


GET_ROUTES = {"/app/versions": app_versions}
POST_ROUTES = {
    "/auth/login": login,
    "/auth/mfa/verify": mfa_verify,
    "/auth/refresh": refresh,
    "/auth/logout": logout,
    "/support/report": support_report,
    "/device/activate": refuse_device,
    "/device/deactivate": refuse_device,
    "/license/check": refuse_licence,
    "/session/grant": refuse_licence,
    "/eula/accept": eula_accept,
    "/session/display": display_report,
}


class Handler(BaseHTTPRequestHandler):
    def reply(self, status, payload):
        data = json.dumps(payload).encode("utf-8")
        self.send_response(status)
        self.send_header("Content-Type", "application/json")
        self.send_header("Content-Length", str(len(data)))
        self.end_headers()
        self.wfile.write(data)

    def answer(self, routes, read_body):
        try:
            route = routes.get(self.path)
            if route is None:
                raise ApiError(404, "NOT_FOUND", "No such endpoint")
            body = {}
            if read_body:
                raw = self.rfile.read(int(self.headers.get("Content-Length") or 0))
                try:
                    body = json.loads(raw or b"{}")
                except ValueError:
                    raise ApiError(400, "BAD_REQUEST", "Body is not JSON")
                if not isinstance(body, dict):
                    raise ApiError(400, "BAD_REQUEST", "Body is not a JSON object")
            self.reply(200, route(body, self.headers))
        except ApiError as e:
            self.reply(e.status, e.body)
        except Exception as e:
            self.log_error("internal error: %r", e)
            self.reply(500, ApiError(500, "INTERNAL", "Request failed").body)

    def do_GET(self):
        self.answer(GET_ROUTES, False)

    def do_POST(self):
        self.answer(POST_ROUTES, True)


if __name__ == "__main__":
    port = int(sys.argv[1]) if len(sys.argv) > 1 else CONFIG["port"]
    server = HTTPServer(("127.0.0.1", port), Handler)
    print(f"sign-in/licence stand-in on http://127.0.0.1:{port}", flush=True)
    server.serve_forever()
