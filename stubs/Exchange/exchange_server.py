# Stand-in for Exchange over remote PowerShell: runs the retention cmdlets CloudPanel sends, keeping the policies and tags it is given.
import json
import sys
import uuid
from http.server import BaseHTTPRequestHandler, HTTPServer

store = {"RetentionPolicy": {}, "RetentionPolicyTag": {}}
fixed = ("Guid", "RetentionId", "RetentionType")  # not changed by Set-*


class Handler(BaseHTTPRequestHandler):
    def answer(self, code, body):
        data = json.dumps(body).encode()
        self.send_response(code)
        self.send_header("Content-Type", "application/json")
        self.send_header("Content-Length", str(len(data)))
        self.end_headers()
        self.wfile.write(data)

    def do_GET(self):
        self.answer(200, {noun: list(objects.values()) for noun, objects in store.items()})

    def do_POST(self):
        request = json.loads(self.rfile.read(int(self.headers["Content-Length"])))
        verb, noun = request["Command"].split("-", 1)
        objects, identity = store[noun], request["Identity"]
        if verb == "New":
            guid = str(uuid.uuid4())
            item = dict(request["Parameters"], Guid=guid)
            if noun == "RetentionPolicy":
                item["RetentionId"] = str(uuid.uuid4())
            objects[guid] = item
            return self.answer(200, item)
        if identity not in objects:
            return self.answer(404, "The operation couldn't be performed because object '%s' couldn't be found." % identity)
        if verb == "Set":
            objects[identity].update({k: v for k, v in request["Parameters"].items() if k not in fixed})
        else:
            del objects[identity]
        self.answer(200, None)


HTTPServer(("127.0.0.1", int(sys.argv[1])), Handler).serve_forever()
