#!/usr/bin/env python3
"""Stand-in for the servers that WelviFen talks to: the soft-key server (POST /Actions/SoftKeyHostCode on
127.0.0.1:<ServerPort>) and the update platforms sk5 and sk4, whose requests come through the ProxyServer
setting as absolute URIs. Usage: hosts.py PORT PLATFORM_FOLDER. PLATFORM_FOLDER has a subfolder for each
platform host name (sk4.platform.example, ...) holding packages named <flag>_<version>.zip; a host without
one answers 502, as an unreachable platform would."""
import hashlib
import json
import os
import socket
import sys
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import urlsplit


def host_code():
    try:
        with open("/etc/machine-id") as f:
            seed = f.read().strip()
    except OSError:
        seed = socket.gethostname()
    return hashlib.sha256(seed.encode()).hexdigest()[:16].upper()


def newest_package(folder, flag):
    packages = []
    for name in os.listdir(folder):
        if name.startswith(flag + "_") and name.endswith(".zip"):
            version = name[len(flag) + 1:-4]
            packages.append((tuple(int(part) for part in version.split(".")), version, name))
    return max(packages) if packages else None


class Hosts(BaseHTTPRequestHandler):
    def send(self, status, body, content_type="application/json;charset=utf-8"):
        self.send_response(status)
        self.send_header("Content-Type", content_type)
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        self.wfile.write(body)

    def answer(self, code, content):
        self.send(200, json.dumps({"Code": code, "Data": {"Content": content}}).encode())

    def platform_folder(self, url):
        folder = os.path.join(sys.argv[2], url.hostname or "")
        if url.hostname and os.path.isdir(folder):
            return folder
        self.send(502, b"platform unreachable", "text/plain")
        return None

    def do_POST(self):
        url = urlsplit(self.path)
        request = json.loads(self.rfile.read(int(self.headers.get("Content-Length", 0))) or b"{}")
        if url.path == "/Actions/SoftKeyHostCode":
            return self.answer(0, host_code())
        if url.path != "/api/Values/GetVersion":
            return self.send(404, b"not found", "text/plain")
        folder = self.platform_folder(url)
        if folder:
            package = newest_package(folder, request["Data"]["Content"])
            if package is None:
                return self.answer(1, "")
            _, version, name = package
            self.answer(0, "%s\n%s\n%d" % (version, name, os.path.getsize(os.path.join(folder, name))))

    def do_GET(self):
        url = urlsplit(self.path)
        folder = self.platform_folder(url)
        if folder:
            file = os.path.join(folder, url.path[len("/ZipFile/"):])
            if not url.path.startswith("/ZipFile/") or not os.path.isfile(file):
                return self.send(404, b"not found", "text/plain")
            with open(file, "rb") as f:
                self.send(200, f.read(), "application/zip")


if __name__ == "__main__":
    ThreadingHTTPServer(("127.0.0.1", int(sys.argv[1])), Hosts).serve_forever()
