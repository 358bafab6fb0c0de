#!/usr/bin/env python3
"""Stand-in for the plug-in's update server (Updater in Updates.cs), over HTTPS.

POST /Update/ with {currentPluginVersion, iikoVersion, name, ...} is answered from what the folder
holds: the version offered (the file `version`), Updater.exe and one *.zip package, as
{partUriForUpdate, isUpdate, newPluginVersion, message}. GET /Update/<file> serves a file of the folder.
Every request is printed. Usage: update_server.py <folder> <cert.pem> <key.pem> [port]
"""
import json
import os
import ssl
import sys
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer

FOLDER, CERT, KEY = sys.argv[1], sys.argv[2], sys.argv[3]
PORT = int(sys.argv[4]) if len(sys.argv) > 4 else 8990


def version_tuple(text):
    return tuple(int(part) for part in text.split("."))


class Handler(BaseHTTPRequestHandler):
    def answer(self, status, body, content_type="application/json"):
        self.send_response(status)
        self.send_header("Content-Type", content_type)
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        self.wfile.write(body)

    def do_POST(self):
        request = json.loads(self.rfile.read(int(self.headers.get("Content-Length", 0))) or b"{}")
        print(f"UPDATE <- POST {self.path} {json.dumps(request, ensure_ascii=False)}", flush=True)
        with open(os.path.join(FOLDER, "version")) as f:
            offered = f.read().strip()
        packages = sorted(name for name in os.listdir(FOLDER) if name.endswith(".zip"))
        newer = version_tuple(offered) > version_tuple(request.get("currentPluginVersion", "0.0"))
        response = {
            "partUriForUpdate": packages[0] if packages else None,
            "isUpdate": newer and bool(packages) and os.path.exists(os.path.join(FOLDER, "Updater.exe")),
            "newPluginVersion": offered,
            "message": "update available" if newer else "up to date",
        }
        print(f"UPDATE -> {json.dumps(response)}", flush=True)
        self.answer(200, json.dumps(response).encode())

    def do_GET(self):
        name = os.path.basename(self.path.split("?")[0])
        path = os.path.join(FOLDER, name)
        print(f"UPDATE <- GET {self.path}", flush=True)
        if not self.path.startswith("/Update/") or not name or not os.path.isfile(path):
            self.answer(404, b"not found", "text/plain")
            return
        with open(path, "rb") as f:
            self.answer(200, f.read(), "application/octet-stream")

    def log_message(self, *args):
        pass


server = ThreadingHTTPServer(("127.0.0.1", PORT), Handler)
context = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER)
context.load_cert_chain(CERT, KEY)
server.socket = context.wrap_socket(server.socket, server_side=True)
print(f"Update server stand-in on https://updates.example:{PORT}/Update/ serving {FOLDER}", flush=True)
server.serve_forever()
