# Stand-in for the pwned-passwords range service: GET /range/<first 5 hex of SHA-1> answers "SUFFIX:COUNT" lines from passwords.txt.
import hashlib
import os
import sys
from http.server import BaseHTTPRequestHandler, HTTPServer

HASHES = {}
with open(os.path.join(os.path.dirname(os.path.abspath(__file__)), "passwords.txt"), encoding="utf-8") as data:
    for line in data:
        password, _, count = line.rstrip("\n").rpartition(":")
        if password:
            HASHES[hashlib.sha1(password.encode("utf-8")).hexdigest().upper()] = int(count)


class Handler(BaseHTTPRequestHandler):
    def do_GET(self):
        prefix = self.path.rsplit("/", 1)[-1].upper()
        if not self.path.startswith("/range/") or len(prefix) != 5:
            self.send_response(400)
            self.end_headers()
            return
        body = "".join(f"{h[5:]}:{n}\r\n" for h, n in sorted(HASHES.items()) if h.startswith(prefix)).encode()
        self.send_response(200)
        self.send_header("Content-Type", "text/plain")
        self.end_headers()
        self.wfile.write(body)


HTTPServer(("127.0.0.1", int(sys.argv[1])), Handler).serve_forever()
