#!/usr/bin/env python3
"""Stand-in for the profile site, not part of SwitchDesk.

Serves, on 127.0.0.1, /profiles/index.json (every monitors/*.json and devices/*.json of a folder,
each with its SHA-256, computed on each request) and the files themselves, and saves each report
POSTed to /report as a file in a reports folder. Point SwitchDesk at it with
SWITCHDESK_SERVER=http://127.0.0.1:PORT/.

    python3 stubs/profile_site.py --folder DIR --reports DIR [--port 8765]
"""
import argparse
import hashlib
import json
import os
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer

KINDS = ("monitors", "devices")


def index(folder):
    listing = {kind: [] for kind in KINDS}
    for kind in KINDS:
        path = os.path.join(folder, kind)
        for name in sorted(os.listdir(path)) if os.path.isdir(path) else []:
            if name.endswith(".json"):
                with open(os.path.join(path, name), "rb") as f:
                    listing[kind].append({"file": f"{kind}/{name}", "sha256": hashlib.sha256(f.read()).hexdigest()})
    return listing


class Site(BaseHTTPRequestHandler):
    def answer(self, status, body, kind="application/json"):
        self.send_response(status)
        self.send_header("Content-Type", kind)
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        self.wfile.write(body)

    def do_GET(self):
        path = self.path.split("?")[0]
        if path == "/profiles/index.json":
            return self.answer(200, json.dumps(index(self.server.folder)).encode())
        parts = path.split("/")
        # /profiles/<kind>/<file>.json, and nothing that climbs out of the folder
        if len(parts) == 4 and parts[1] == "profiles" and parts[2] in KINDS and ".." not in parts[3]:
            file = os.path.join(self.server.folder, parts[2], parts[3])
            if os.path.isfile(file):
                with open(file, "rb") as f:
                    return self.answer(200, f.read())
        self.answer(404, b"not found", "text/plain")

    def read_body(self):
        if self.headers.get("Transfer-Encoding", "").lower() != "chunked":
            return self.rfile.read(int(self.headers.get("Content-Length", 0)))
        body = b""
        while True:
            size = int(self.rfile.readline().split(b";")[0], 16)
            body += self.rfile.read(size)
            self.rfile.readline()  # the line end after each chunk
            if size == 0:
                return body

    def do_POST(self):
        if self.path != "/report":
            return self.answer(404, b"not found", "text/plain")
        body = self.read_body()
        try:
            json.loads(body)
        except ValueError:
            return self.answer(400, b"The report is not JSON.", "text/plain")
        os.makedirs(self.server.reports, exist_ok=True)
        number = len(os.listdir(self.server.reports)) + 1
        with open(os.path.join(self.server.reports, f"report-{number}.json"), "wb") as f:
            f.write(body)
        self.answer(200, f"Report {number} received. Thank you.".encode(), "text/plain")


def main():
    parser = argparse.ArgumentParser()
    parser.add_argument("--folder", required=True)
    parser.add_argument("--reports", required=True)
    parser.add_argument("--port", type=int, default=8765)
    args = parser.parse_args()
    server = ThreadingHTTPServer(("127.0.0.1", args.port), Site)
    server.folder, server.reports = args.folder, args.reports
    server.serve_forever()


if __name__ == "__main__":
    main()
