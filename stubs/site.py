#!/usr/bin/env python3
"""Stand-in for the club site, https://www.drivers-club.example, served on 127.0.0.1:443 with the
certificate that up.sh makes. Only the routes the programs call:
  /setup/checker.json        site/checker.json (any query)
  /api/server[?s=KEY]        the status of a server in site/servers.json (the first without s)
  /api/steam-check?id=ID     linked, discord and crew of a Steam account in site/accounts.json
  /files/NAME                files in .run/files (up.sh puts the Content Manager zip there)
"""
import json
import os
import ssl
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import parse_qs, urlparse

HERE = os.path.dirname(os.path.abspath(__file__))


def data(name):
    with open(os.path.join(HERE, "site", name), encoding="utf-8") as f:
        return json.load(f)


def server_status(key):
    servers = data("servers.json")
    s = servers[0] if key is None else next((s for s in servers if s["key"] == key), None)
    if s is None:
        return {"online": False}
    return {"online": True, "players": len(s["drivers"]), "playerSlots": s["slots"], "drivers": s["drivers"]}


def steam_check(steam_id):
    a = data("accounts.json").get(steam_id)
    return {"linked": a is not None, "discord": bool(a and a["discord"]), "crew": bool(a and a["crew"])}


class Site(BaseHTTPRequestHandler):
    def do_GET(self):
        url = urlparse(self.path)
        q = parse_qs(url.query, keep_blank_values=True)
        body = None
        if url.path == "/setup/checker.json":
            with open(os.path.join(HERE, "site", "checker.json"), "rb") as f:
                body = f.read()
        elif url.path == "/api/server":
            body = json.dumps(server_status(q["s"][0] if "s" in q else None)).encode()
        elif url.path == "/api/steam-check":
            body = json.dumps(steam_check(q.get("id", [""])[0])).encode()
        elif url.path.startswith("/files/"):
            path = os.path.join(HERE, ".run", "files", os.path.basename(url.path))
            if os.path.isfile(path):
                with open(path, "rb") as f:
                    body = f.read()
        self.send_response(200 if body is not None else 404)
        self.send_header("Content-Length", str(len(body or b"")))
        self.end_headers()
        self.wfile.write(body or b"")


ctx = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER)
ctx.load_cert_chain(os.path.join(HERE, ".run", "site.crt"), os.path.join(HERE, ".run", "site.key"))
httpd = ThreadingHTTPServer(("127.0.0.1", 443), Site)
httpd.socket = ctx.wrap_socket(httpd.socket, server_side=True)
print("site: https://www.drivers-club.example", flush=True)
httpd.serve_forever()
