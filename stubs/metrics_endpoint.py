#!/usr/bin/env python3
"""Stand-in for the metrics server, which can't be had here: on 127.0.0.1:8931 (or the port given),
prints each POSTed metric as one line and answers 200."""
import http.server, json, sys


class Handler(http.server.BaseHTTPRequestHandler):
    def do_POST(self):
        print(json.dumps(json.loads(self.rfile.read(int(self.headers["Content-Length"])))), flush=True)
        self.send_response(200)
        self.end_headers()

    def log_message(self, *args):
        pass


http.server.HTTPServer(("127.0.0.1", int(sys.argv[1]) if sys.argv[1:] else 8931), Handler).serve_forever()
