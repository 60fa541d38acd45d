#!/usr/bin/env python3
"""Stand-in for the battery recall web service that BatteryTest.exe asks (IXVEVO.BRCU.WebServices).

Serves GET <any path>?ct=<CT number>&sn=<serial> on 127.0.0.1 and answers the recall state
described in the host description (folder named by WINDOWS_HOST), file recalls.json:
    { "<CT number>": "Recall" | "Recalled" | "NoRecall", ... }
A battery not described answers NoRecall. Connections are kept open between answers (HTTP/1.1):
under Mono, with the idle time of 0 that the recall check sets, a request that follows a closed
connection is cancelled. Usage: recall_server.py [port] (0 or none: a free port);
it prints the address to set as the WebServiceUrl setting, then serves until stopped.
"""
import json
import os
import sys
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import parse_qs, urlparse


def recall_state(ct):
    path = os.path.join(os.environ.get("WINDOWS_HOST", ""), "recalls.json")
    described = {}
    if os.environ.get("WINDOWS_HOST") and os.path.isfile(path):
        with open(path, encoding="utf-8") as f:
            described = {k.lower(): v for k, v in json.load(f).items()}
    return described.get(ct.lower(), "NoRecall")


class Handler(BaseHTTPRequestHandler):
    protocol_version = "HTTP/1.1"

    def do_GET(self):
        query = parse_qs(urlparse(self.path).query)
        ct = query.get("ct", [""])[0]
        if not ct:
            self.send_error(400, "ct missing")
            return
        body = recall_state(ct).encode()
        self.send_response(200)
        self.send_header("Content-Type", "text/plain")
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        self.wfile.write(body)

    def log_message(self, *args):
        pass


server = ThreadingHTTPServer(("127.0.0.1", int(sys.argv[1]) if len(sys.argv) > 1 else 0), Handler)
print("http://127.0.0.1:%d/recall" % server.server_port, flush=True)
server.serve_forever()
