#!/usr/bin/env python3
# Stand-in for the Screens account server, which can't be reached here. It keeps accounts in
# memory (from accounts.txt beside it or --account email:password[:2fa]), answers each endpoint
# the program calls with the JSON it reads, computed from the request, and logs what it receives.
# With --state FILE it keeps its accounts and signed-in computers in FILE across its own restarts.
# Usage: server.py PORT [--state FILE] [--account email:password[:2fa]] ...
import json, random, secrets, sys, threading, time
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from pathlib import Path
from urllib.parse import parse_qs, urlparse

SIGNED_IN, SIGNED_OUT, NOT_FOUND, WRONG_PASSWORD, NOT_VERIFIED = 21, 22, 19, 20, 25
WAITING_FOR_AUTH, BAD_CODE, BAD_CODE_REQUEST, CODE_EXPIRED, TWO_FA_UPDATED = 42, 43, 44, 45, 46
ALIAS_DOES_NOT_EXIST, OK = 13, 0
CODE_LIFETIME = 600

accounts = {}       # email -> {"password", "wants2fa", "verified"}
codes = {}          # email -> (code, issued at)
computers = {}      # UUID -> email signed in on it
apple_tokens = {}   # login_token -> (user_id, token) once approved, None while waiting
apple_users = {}    # user_id -> token
state_file = None   # Path the accounts and computers are written to, with --state
state_lock = threading.Lock()


def save_state():
    if state_file is None:
        return
    with state_lock:
        state_file.write_text(json.dumps({"accounts": accounts, "computers": computers}))


def add_account(spec):
    email, password, *rest = spec.split(":")
    accounts[email] = {"password": password, "wants2fa": "2fa" in rest, "verified": "unverified" not in rest}


def log(*parts):
    print(time.strftime("%H:%M:%S"), *parts, flush=True)


def new_code(email):
    code = "%06d" % random.randrange(1000000)
    codes[email] = (code, time.time())
    log("verification code for", email, "is", code)


def check(form, partner=False):
    """Returns (status, account) for the screensID and password of a request."""
    email, password = form.get("screensID", ""), form.get("password", "")
    if partner and email and password in (email + ".apple.com", email + ".google.com"):
        accounts.setdefault(email, {"password": password, "wants2fa": False, "verified": True})
    account = accounts.get(email)
    if account is None:
        return NOT_FOUND, None
    if account["password"] != password:
        return WRONG_PASSWORD, None
    return OK, account


def sign_in(form, partner=False):
    status, account = check(form, partner)
    if status != OK:
        return {"statusCode": status, "message": "Screens Account Does Not Exist" if status == NOT_FOUND else "Wrong password"}
    if not account["verified"]:
        return {"statusCode": NOT_VERIFIED, "message": "Screens Account is not verified"}
    if account["wants2fa"]:
        new_code(form["screensID"])
        return {"statusCode": WAITING_FOR_AUTH, "message": "Verification code sent", "wants2fa": True}
    computers[form.get("UUID", "")] = form["screensID"]
    save_state()
    return {"statusCode": SIGNED_IN, "message": "Signed in", "wants2fa": False}


def confirm(form):
    status, account = check(form)
    if status != OK:
        return {"statusCode": status, "message": "Wrong credentials"}
    sent = codes.get(form["screensID"])
    if sent is None:
        return {"statusCode": BAD_CODE_REQUEST, "message": "No verification code was requested"}
    if time.time() - sent[1] > CODE_LIFETIME:
        return {"statusCode": CODE_EXPIRED, "message": "The verification code has expired"}
    if form.get("vc") != sent[0]:
        return {"statusCode": BAD_CODE, "message": "The verification code is not valid"}
    del codes[form["screensID"]]
    computers[form.get("UUID", "")] = form["screensID"]
    save_state()
    return {"statusCode": SIGNED_IN, "message": "Signed in", "wants2fa": account["wants2fa"]}


def resend(form):
    status, _ = check(form)
    if status != OK or form["screensID"] not in codes:
        return {"statusCode": BAD_CODE_REQUEST, "message": "No verification code was requested"}
    new_code(form["screensID"])
    return {"statusCode": WAITING_FOR_AUTH, "message": "Verification code sent"}


def signed_in_on_computer(form):
    status, account = check(form)
    if status == OK and computers.get(form.get("UUID", "")) != form["screensID"]:
        return None, account
    return status, account


def status_of(form):
    status, account = signed_in_on_computer(form)
    if status is None:
        return {"statusCode": OK, "message": "Computer is not registered", "unregistered": True}
    if status != OK:
        return {"statusCode": status, "message": "Wrong credentials"}
    return {"statusCode": SIGNED_IN, "message": "Signed in", "wants2fa": account["wants2fa"]}


def update_2fa(form):
    status, account = signed_in_on_computer(form)
    if status != OK:
        return {"statusCode": 49, "message": "Invalid request"}
    account["wants2fa"] = form.get("wants2faw", "").lower() in ("1", "true", "yes")
    save_state()
    return {"statusCode": TWO_FA_UPDATED, "message": "Two-factor preference updated", "wants2fa": account["wants2fa"]}


def sign_out(form):
    status, _ = check(form)
    if status != OK or computers.pop(form.get("UUID", ""), None) is None:
        return {"statusCode": ALIAS_DOES_NOT_EXIST, "message": "Computer was not signed in"}
    save_state()
    return {"statusCode": SIGNED_OUT, "message": "Signed out"}


def update(form):
    status, _ = signed_in_on_computer(form)
    if status != OK:
        return {"statusCode": status or 29, "message": "Computer is not registered", "unregistered": status is None}
    log("computer update", json.dumps({k: form.get(k) for k in (
        "screensID", "ComputerName", "LocalHostname", "UUID", "IPAddress", "SCServicePort", "vncPort", "sshPort",
        "MappedService", "manualMode", "rm", "lastMappingStatus", "wininfo")}))
    return {"statusCode": OK, "message": "Computer updated"}


def apple_status(form):
    token = form.get("login_token", "")
    if token not in apple_tokens:
        return 404, {"success": False}
    approved = apple_tokens[token]
    if approved is None:
        return 200, {"success": False}
    return 200, {"success": True, "user_id": approved[0], "token": approved[1]}


def apple_validate(form):
    user_id = form.get("user_id", "")
    valid = user_id in apple_users and apple_users[user_id] == form.get("token")
    return {"success": valid, "user_id": user_id if valid else None}


POSTS = {
    "/app/6.0/computer/signin.php": sign_in,
    "/app/6.0/computer/signinwpartner.php": lambda f: sign_in(f, partner=True),
    "/app/6.0/computer/signinConfirm.php": confirm,
    "/app/6.0/computer/resendVerificationCode.php": resend,
    "/app/6.0/computer/signout.php": sign_out,
    "/app/6.0/computer/updateWin.php": update,
    "/app/6.0/computer/signinStatus.php": status_of,
    "/app/6.0/2FA/update2FA.php": update_2fa,
    "/auth/apple/validate/": apple_validate,
}


class Handler(BaseHTTPRequestHandler):
    def reply(self, code, body, kind="application/json"):
        data = (json.dumps(body) if kind == "application/json" else body).encode()
        self.send_response(code)
        self.send_header("Content-Type", kind)
        self.send_header("Content-Length", str(len(data)))
        self.end_headers()
        self.wfile.write(data)

    def do_POST(self):
        length = int(self.headers.get("Content-Length", 0))
        form = {k: v[0] for k, v in parse_qs(self.rfile.read(length).decode(), keep_blank_values=True).items()}
        path = urlparse(self.path).path
        log("POST", path, form.get("screensID", form.get("login_token", form.get("user_id", ""))))
        if path == "/auth/apple/status/index.php":
            self.reply(*apple_status(form))
        elif path in POSTS:
            self.reply(200, POSTS[path](form))
        else:
            self.reply(404, {"statusCode": 99, "message": "Unknown endpoint"})

    def do_GET(self):
        url = urlparse(self.path)
        log("GET", self.path)
        if url.path == "/auth/apple/start/":
            token = parse_qs(url.query).get("login_token", [""])[0]
            apple_tokens[token] = None
            user_id = "apple." + token[:8]
            apple_users[user_id] = secrets.token_hex(16)
            apple_tokens[token] = (user_id, apple_users[user_id])
            self.reply(200, "<html><body>Signed in with Apple as %s</body></html>" % user_id, "text/html")
        elif url.path in ("/create", "/forgot"):
            self.reply(200, "<html><body>%s</body></html>" % url.path[1:], "text/html")
        else:
            self.reply(404, "not found", "text/plain")

    def log_message(self, *args):
        pass


if __name__ == "__main__":
    accounts_file = Path(__file__).with_name("accounts.txt")
    for line in accounts_file.read_text().split() if accounts_file.exists() else []:
        add_account(line)
    args = sys.argv[2:]
    if "--state" in args:
        state_file = Path(args[args.index("--state") + 1])
        if state_file.exists():
            state = json.loads(state_file.read_text())
            accounts.update(state["accounts"])
            computers.update(state["computers"])
    for i, arg in enumerate(args):
        if arg == "--account":
            add_account(args[i + 1])
    server = ThreadingHTTPServer(("127.0.0.1", int(sys.argv[1])), Handler)
    log("account server stand-in on port", sys.argv[1], "with accounts", ", ".join(accounts))
    server.serve_forever()
