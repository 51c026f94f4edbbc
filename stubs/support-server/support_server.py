#!/usr/bin/env python3
"""Stand-in for IxtaRo's support server, which cannot be had here.

It serves POST /v1/support as SupportClient calls it: a JSON body with kind ("bug" or "feature"), message,
appVersion and os (non-empty strings), and email, logTail and eventId (each a string or null). A valid report
is appended, as one JSON line, to reports.jsonl in the folder given, and answered 201; anything else gets 400.

    python3 stubs/support-server/support_server.py [--port 8085] [--folder ./support-reports]

The port it listens on is printed first; --port 0 takes a free one.
"""
import argparse
import json
import os
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer

REQUIRED = ("message", "appVersion", "os")
OPTIONAL = ("email", "logTail", "eventId")


def problem(report):
    """What is wrong with a report, or None when it is acceptable."""
    if not isinstance(report, dict):
        return "the body is not a JSON object"
    if report.get("kind") not in ("bug", "feature"):
        return "kind must be bug or feature"
    for field in REQUIRED:
        if not isinstance(report.get(field), str) or not report[field].strip():
            return field + " is required"
    for field in OPTIONAL:
        if report.get(field) is not None and not isinstance(report[field], str):
            return field + " must be a string or null"
    return None


class Handler(BaseHTTPRequestHandler):
    def do_POST(self):
        if self.path.rstrip("/") != "/v1/support":
            return self.answer(404, {"error": "not found"})
        try:
            report = json.loads(self.body())
        except ValueError:
            return self.answer(400, {"error": "the body is not JSON"})
        error = problem(report)
        if error:
            return self.answer(400, {"error": error})
        with open(os.path.join(self.server.folder, "reports.jsonl"), "a", encoding="utf-8") as reports:
            reports.write(json.dumps(report) + "\n")
        self.answer(201, {"received": True})

    def body(self):
        """The request body, sent with a Content-Length or in chunks (as .NET's JSON content is)."""
        if self.headers.get("Transfer-Encoding", "").lower() != "chunked":
            return self.rfile.read(int(self.headers.get("Content-Length") or 0))
        data = b""
        while True:
            size = int(self.rfile.readline().split(b";")[0], 16)
            if size == 0:
                self.rfile.readline()
                return data
            data += self.rfile.read(size)
            self.rfile.readline()

    def answer(self, status, body):
        data = json.dumps(body).encode()
        self.send_response(status)
        self.send_header("Content-Type", "application/json")
        self.send_header("Content-Length", str(len(data)))
        self.end_headers()
        self.wfile.write(data)


def main():
    parser = argparse.ArgumentParser(description=__doc__.splitlines()[0])
    parser.add_argument("--port", type=int, default=8085)
    parser.add_argument("--folder", default="support-reports")
    args = parser.parse_args()
    os.makedirs(args.folder, exist_ok=True)
    server = ThreadingHTTPServer(("127.0.0.1", args.port), Handler)
    server.folder = args.folder
    print(server.server_address[1], flush=True)
    server.serve_forever()


if __name__ == "__main__":
    main()
