#!/usr/bin/env python3
"""Stand-in for the forum's licence server: it always refuses.

Every POST gets ok=0 and a refusal msg, in the key=value lines that KmAuth reads; it never
answers ok=1, so nothing it says can license the editor. Python 3 standard library only.

    python3 stubs/kmauth_server.py [port]    # 127.0.0.1, port 8765 by default
"""
import sys
from http.server import BaseHTTPRequestHandler, HTTPServer

REFUSAL = "ok=0\nmsg=该论坛账号不在论坛 VIP 用户组，无法授权。\n".encode("utf-8")


class Refuse(BaseHTTPRequestHandler):
    def do_POST(self):
        self.rfile.read(int(self.headers.get("Content-Length") or 0))
        self.send_response(200)
        self.send_header("Content-Type", "text/plain; charset=utf-8")
        self.send_header("Content-Length", str(len(REFUSAL)))
        self.end_headers()
        self.wfile.write(REFUSAL)


if __name__ == "__main__":
    port = int(sys.argv[1]) if len(sys.argv) > 1 else 8765
    HTTPServer(("127.0.0.1", port), Refuse).serve_forever()
