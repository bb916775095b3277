"""Stand-in for a Discord webhook: python3 stubs/discord_webhook.py PORT FOLDER

Keeps each POST's multipart form in FOLDER: payload_json as N.json, the attached file as N.jpg
(N = 1, 2, ...), and answers 204. Listens on 127.0.0.1 only."""
import os
import sys
import threading
from email.parser import BytesParser
from email.policy import HTTP
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer

port, folder = int(sys.argv[1]), sys.argv[2]
lock = threading.Lock()
count = 0


class Webhook(BaseHTTPRequestHandler):
    def do_POST(self):
        global count
        body = self.rfile.read(int(self.headers["Content-Length"]))
        head = f"Content-Type: {self.headers['Content-Type']}\r\n\r\n".encode()
        form = BytesParser(policy=HTTP).parsebytes(head + body)
        with lock:
            count += 1
            n = count
        parts = {part.get_param("name", header="content-disposition"): part.get_payload(decode=True)
                 for part in form.iter_parts()}
        # the picture first, so that N.jpg is there once N.json is
        for name, ending in (("files[0]", "jpg"), ("payload_json", "json")):
            if name in parts:
                path = os.path.join(folder, f"{n}.{ending}")
                with open(path + ".part", "wb") as f:
                    f.write(parts[name])
                os.replace(path + ".part", path)
        self.send_response(204)
        self.end_headers()


ThreadingHTTPServer(("127.0.0.1", port), Webhook).serve_forever()
