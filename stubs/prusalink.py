"""Stand-in for the printer's PrusaLink API: python3 stubs/prusalink.py PORT FOLDER PASSWORD

Answers GET /api/v1/status and /api/v1/job with FOLDER/status.json and FOLDER/job.json, read at
every request (edit them to move the printer), 404 when missing; user "maker" with PASSWORD by
HTTP Basic authentication. Listens on 127.0.0.1 only."""
import base64
import os
import sys
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer

port, folder, password = int(sys.argv[1]), sys.argv[2], sys.argv[3]
credentials = "Basic " + base64.b64encode(f"maker:{password}".encode()).decode()
files = {"/api/v1/status": "status.json", "/api/v1/job": "job.json"}


class PrusaLink(BaseHTTPRequestHandler):
    def do_GET(self):
        if self.headers.get("Authorization") != credentials:
            self.send_response(401)
            self.send_header("WWW-Authenticate", 'Basic realm="Printer API"')
            self.send_header("Content-Length", "0")
            self.end_headers()
            return
        path = os.path.join(folder, files.get(self.path, "-"))
        if not os.path.isfile(path):
            self.send_error(404)
            return
        with open(path, "rb") as f:
            body = f.read()
        self.send_response(200)
        self.send_header("Content-Type", "application/json")
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        self.wfile.write(body)


ThreadingHTTPServer(("127.0.0.1", port), PrusaLink).serve_forever()
