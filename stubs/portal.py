#!/usr/bin/env python3
"""Stand-in du portail PRIVARIA (application web et API), qui n'est pas dans ce dépôt : la page, les actions des
notifications et la version publiée de l'application de bureau. Bibliothèque standard seulement, sur 127.0.0.1.
python3 stubs/portal.py [--port 8080] [--release VERSION FILE] [--url URL] (adresse du téléchargement annoncée)"""
import argparse, html, json, os, re, secrets
from http.cookies import SimpleCookie
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import urlsplit

parser = argparse.ArgumentParser()
parser.add_argument("--port", type=int, default=8080)
parser.add_argument("--release", nargs=2, metavar=("VERSION", "FILE"))
parser.add_argument("--url")
args = parser.parse_args()
download = "/downloads/" + os.path.basename(args.release[1]) if args.release else None
sessions, acted = set(), set()
MESSAGES = {"approve": "Demande approuvée.", "done": "Marqué comme fait."}


class Portal(BaseHTTPRequestHandler):
    def session(self):
        cookie = SimpleCookie(self.headers.get("Cookie", ""))
        return "session" in cookie and cookie["session"].value in sessions

    def reply(self, status, body, kind="application/json", cookie=None):
        data = body if isinstance(body, bytes) else (json.dumps(body) if kind == "application/json" else body).encode()
        self.send_response(status)
        self.send_header("Content-Type", kind)
        self.send_header("Content-Length", str(len(data)))
        if cookie:
            self.send_header("Set-Cookie", f"session={cookie}; Path=/; HttpOnly")
        self.end_headers()
        self.wfile.write(data)

    def do_GET(self):
        path = urlsplit(self.path).path  # aussi la forme absolue, reçue comme proxy
        if path == "/":
            cookie = None
            if not self.session():
                cookie = secrets.token_hex(16)
                sessions.add(cookie)
            page = ("<!doctype html><html lang='fr'><head><meta charset='utf-8'><title>PRIVARIA - Accueil</title></head>"
                    f"<body><h1>PRIVARIA</h1><p>Vos demandes et notifications.</p><p>Adresse : {html.escape(self.path)}</p></body></html>")
            self.reply(200, page, "text/html; charset=utf-8", cookie)
        elif download and path == "/api/desktop/version":
            self.reply(200, {"version": args.release[0], "url": args.url or download})
        elif download and path == download:
            with open(args.release[1], "rb") as f:
                self.reply(200, f.read(), "application/octet-stream")
        else:
            self.reply(404, {"error": "Page introuvable."})

    def do_POST(self):
        found = re.fullmatch(r"/api/notifications/([^/]+)/act", self.path)
        if not found:
            return self.reply(404, {"error": "Page introuvable."})
        length = int(self.headers.get("Content-Length", 0))
        action = json.loads(self.rfile.read(length) or b"{}").get("action")
        if self.headers.get("X-Mayele") != "1" or not self.session():
            self.reply(401, {"error": "Session expirée : ouvrez PRIVARIA pour vous reconnecter."})
        elif action not in MESSAGES:
            self.reply(400, {"error": "Action inconnue."})
        elif found[1] in acted:
            self.reply(409, {"error": "Cette notification a déjà été traitée."})
        else:
            acted.add(found[1])
            self.reply(200, {"message": MESSAGES[action]})


ThreadingHTTPServer(("127.0.0.1", args.port), Portal).serve_forever()
