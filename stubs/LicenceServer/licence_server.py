# Stand-in for the vendor's licence / phone-home server: it always refuses.
import sys
from http.server import BaseHTTPRequestHandler, HTTPServer


class Handler(BaseHTTPRequestHandler):
    def refuse(self):
        self.send_response(403)
        self.end_headers()
        self.wfile.write(b"licence refused")

    do_GET = do_POST = refuse


HTTPServer(("127.0.0.1", int(sys.argv[1])), Handler).serve_forever()
