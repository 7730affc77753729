#!/usr/bin/env python3
# Stand-in for RoCaptain's licence server (the app reads its address from ROCAPTAIN_SERVER).
# It refuses every request: it signs no licence and links no device, so the app stays on the
# Free plan and the paid build tools stay locked.
#   python3 stubs/licence_server.py PORT
import http.server
import json
import sys


class Refuse(http.server.BaseHTTPRequestHandler):
    def refuse(self):
        length = int(self.headers.get("Content-Length") or 0)
        if length:
            self.rfile.read(length)
        body = json.dumps({"error": "refused",
                           "message": "This licence server refuses every request."}).encode()
        self.send_response(403)
        self.send_header("Content-Type", "application/json")
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        self.wfile.write(body)

    do_GET = do_POST = refuse

    def log_message(self, format, *args):
        sys.stderr.write("licence stand-in: refused %s\n" % self.requestline)


http.server.ThreadingHTTPServer(("127.0.0.1", int(sys.argv[1])), Refuse).serve_forever()
