#!/usr/bin/env python3
"""Stand-in for the analytics collect server (the Measurement Protocol endpoint).

Listens on 127.0.0.1 only, takes POST /collect with a form body, prints each hit on one line
as its decoded name=value fields in the order received and answers 200 with an empty body.
Other paths answer 404. Usage: python3 stubs/ga_collect.py [PORT] (default 8090).
"""
import sys
from http.server import BaseHTTPRequestHandler, HTTPServer
from urllib.parse import parse_qsl, urlsplit


class CollectHandler(BaseHTTPRequestHandler):
    def do_POST(self):
        body = self.rfile.read(int(self.headers.get("Content-Length", 0))).decode("utf-8")
        if urlsplit(self.path).path != "/collect":
            self.send_error(404)
            return
        fields = parse_qsl(body, keep_blank_values=True)
        print(" ".join(f"{name}={value}" for name, value in fields), flush=True)
        self.send_response(200)
        self.send_header("Content-Length", "0")
        self.end_headers()

    def log_message(self, format, *args):
        pass


if __name__ == "__main__":
    port = int(sys.argv[1]) if len(sys.argv) > 1 else 8090
    HTTPServer(("127.0.0.1", port), CollectHandler).serve_forever()
