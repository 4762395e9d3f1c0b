#!/usr/bin/env python3
"""Stand-in for the product's two web servers, the tile-list CDN and the app-info service.

Run TileCreator with http_proxy=http://127.0.0.1:<port>: the absolute URLs it asks for
arrive here and are routed by path alone.
  /op/appinfo?id=P  {"json": "{\"icon_url\": \"http://<host>/icons/P.png\"}"} when <root>/icons/P.png exists
  any other path    the file at that path under <root>
Usage: server.py <port> [<root>]   (root: this script's folder by default)
"""
import json, os, posixpath, sys
from http.server import BaseHTTPRequestHandler, HTTPServer
from urllib.parse import urlsplit, parse_qs

ROOT = os.path.abspath(sys.argv[2] if len(sys.argv) > 2 else os.path.dirname(__file__))


class Handler(BaseHTTPRequestHandler):
    def do_GET(self):
        url = urlsplit(self.path)
        if url.path == "/op/appinfo":
            pkg = parse_qs(url.query).get("id", [""])[0]
            icon = "/icons/" + pkg + ".png"
            if not os.path.isfile(self.local(icon)):
                return self.send_error(404)
            info = json.dumps({"icon_url": "http://" + self.headers["Host"] + icon})
            return self.reply(json.dumps({"json": info}).encode(), "application/json")
        path = self.local(url.path)
        if not os.path.isfile(path):
            return self.send_error(404)
        with open(path, "rb") as f:
            self.reply(f.read(), "application/octet-stream")

    def local(self, path):
        return os.path.join(ROOT, posixpath.normpath(path).lstrip("/"))

    def reply(self, body, kind):
        self.send_response(200)
        self.send_header("Content-Type", kind)
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        self.wfile.write(body)


HTTPServer(("127.0.0.1", int(sys.argv[1])), Handler).serve_forever()
