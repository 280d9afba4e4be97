# Stand-in for the ConnectWise Manage REST API (a billing service): keeps the records POSTed to it and answers GETs, with the Basic key of its arguments, filtered by "conditions".
import base64, json, re, sys
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import urlsplit, parse_qs

port, company_id, public_key, private_key = sys.argv[1:5]
credential = "Basic " + base64.b64encode(f"{company_id}+{public_key}:{private_key}".encode()).decode()
collections = {}


def field(record, path):
    for name in path.split("/"):
        record = record.get(name) if isinstance(record, dict) else None
    return record


# A condition is field, operator and value (quoted, with \" inside, or plain); conditions are joined by "and" outside quotes.
condition = re.compile(r'\s*([\w/]+)\s*(like|=)\s*(?:"((?:[^"\\]|\\.)*)"|(\S+))\s*(?:and\s+|$)', re.I)


def matches(record, conditions):
    pos = 0
    while pos < len(conditions):
        m = condition.match(conditions, pos)
        pos = m.end()
        wanted = m.group(4) if m.group(3) is None else re.sub(r"\\(.)", r"\1", m.group(3))
        value = str(field(record, m.group(1)))
        if m.group(2).lower() == "like":
            pattern = ".*".join(re.escape(p) for p in wanted.split("%"))
            if not re.fullmatch(pattern, value, re.I | re.S):
                return False
        elif value.lower() != wanted.lower():
            return False
    return True


class Handler(BaseHTTPRequestHandler):
    protocol_version = "HTTP/1.1"

    def answer(self, status, body):
        data = json.dumps(body).encode()
        self.send_response(status)
        self.send_header("Content-Type", "application/json")
        self.send_header("Content-Length", str(len(data)))
        self.end_headers()
        self.wfile.write(data)

    def do_GET(self):
        if self.headers.get("Authorization") != credential:
            return self.answer(401, {"code": "Unauthorized", "message": "The credentials are not valid"})
        url = urlsplit(self.path)
        conditions = parse_qs(url.query).get("conditions", [""])[0]
        records = collections.get(url.path.rstrip("/"), [])
        self.answer(200, [r for r in records if not conditions or matches(r, conditions)])

    def do_POST(self):
        record = json.loads(self.rfile.read(int(self.headers.get("Content-Length", 0))))
        records = collections.setdefault(urlsplit(self.path).path.rstrip("/"), [])
        record.setdefault("id", max([r["id"] for r in records], default=0) + 1)
        records.append(record)
        self.answer(201, record)


ThreadingHTTPServer(("127.0.0.1", int(port)), Handler).serve_forever()
