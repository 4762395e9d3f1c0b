#!/usr/bin/env python3
"""Stand-in for the product's two web servers, the tile-list CDN and the app-info service.

Run TileCreator with http_proxy=http://127.0.0.1:<port>: it tunnels each HTTPS request here with CONNECT,
and the requests in the tunnel are routed by path alone. Requests sent in the clear are refused.
  /op/appinfo?id=P  {"json": "{\"icon_url\": \"https://<host>/icons/P.png\"}"} when <root>/icons/P.png exists
  any other path    the file at that path under <root>
The first start makes a self-signed certificate for both host names in tls/ beside this script; each start
adds it to the user's Mono trust store (~/.config/.mono/new-certs/Trust, named by its subject hash).
Usage: server.py <port> [<root>]   (root: this script's folder by default)
"""
import json, os, posixpath, shutil, ssl, subprocess, sys
from http.server import BaseHTTPRequestHandler, HTTPServer
from urllib.parse import urlsplit, parse_qs

HERE = os.path.dirname(os.path.abspath(__file__))
ROOT = os.path.abspath(sys.argv[2] if len(sys.argv) > 2 else HERE)
HOSTS = ("cdn.appvendor.example", "opasanet.appspot.com")


def tls_context():
    cert, key = os.path.join(HERE, "tls", "cert.pem"), os.path.join(HERE, "tls", "key.pem")
    if not os.path.isfile(cert):
        os.makedirs(os.path.dirname(cert), exist_ok=True)
        subprocess.run(["openssl", "req", "-x509", "-newkey", "rsa:2048", "-nodes", "-days", "3650",
                        "-keyout", key, "-out", cert, "-subj", "/CN=TileCreator stand-in web server",
                        "-addext", "subjectAltName=" + ",".join("DNS:" + host for host in HOSTS),
                        "-addext", "basicConstraints=critical,CA:TRUE"], check=True, capture_output=True)
    subject_hash = subprocess.run(["openssl", "x509", "-hash", "-noout", "-in", cert],
                                  check=True, capture_output=True, text=True).stdout.strip()
    trust = os.path.expanduser("~/.config/.mono/new-certs/Trust")
    os.makedirs(trust, exist_ok=True)
    shutil.copy(cert, os.path.join(trust, subject_hash + ".0"))
    context = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER)
    context.load_cert_chain(cert, key)
    return context


class Handler(BaseHTTPRequestHandler):
    def do_CONNECT(self):
        self.send_response(200, "Connection established")
        self.end_headers()
        self.connection = TLS.wrap_socket(self.connection, server_side=True)
        self.rfile = self.connection.makefile("rb")
        self.wfile = self.connection.makefile("wb")
        self.close_connection = False

    def do_GET(self):
        if not isinstance(self.connection, ssl.SSLSocket):
            return self.send_error(403, "HTTPS only")
        url = urlsplit(self.path)
        if url.path == "/op/appinfo":
            pkg = parse_qs(url.query).get("id", [""])[0]
            icon = "/icons/" + pkg + ".png"
            if not os.path.isfile(self.local(icon)):
                return self.send_error(404)
            info = json.dumps({"icon_url": "https://" + self.headers["Host"] + icon})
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


TLS = tls_context()
HTTPServer(("127.0.0.1", int(sys.argv[1])), Handler).serve_forever()
