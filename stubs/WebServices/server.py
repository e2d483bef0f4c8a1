#!/usr/bin/env python3
# Stand-in for the IP echo (/icanhazip: answers the caller's address, or X-Forwarded-For when a
# test names one) and the OUI file service (/app/ouifile: serves oui.txt beside it, in the IEEE
# list's "(base 16)" format), which can't be reached here. Usage: server.py PORT
import sys
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from pathlib import Path


class Handler(BaseHTTPRequestHandler):
    def do_GET(self):
        if self.path.startswith("/icanhazip"):
            body = (self.headers.get("X-Forwarded-For") or self.client_address[0]) + "\n"
        elif self.path.startswith("/app/ouifile"):
            body = Path(__file__).with_name("oui.txt").read_text()
        else:
            self.send_error(404)
            return
        data = body.encode()
        self.send_response(200)
        self.send_header("Content-Type", "text/plain")
        self.send_header("Content-Length", str(len(data)))
        self.end_headers()
        self.wfile.write(data)
        print("GET", self.path, flush=True)

    def log_message(self, *args):
        pass


if __name__ == "__main__":
    ThreadingHTTPServer(("127.0.0.1", int(sys.argv[1])), Handler).serve_forever()
