#!/usr/bin/env python3
"""Stand-in for the game's web server, which can't be had here.

Usage: server.py PORT VERSION [UPDATE_FILE]
Listens on 127.0.0.1:PORT and answers what the launcher asks of the real server:
  GET  any page                       -> 200 (AuthClient.Ping)
  POST username, password to any page -> <param name="movie" ...> or <div class="error">
  POST /Request/AccountRegister.ashx  -> message="true" when the account was made
  GET  /launcher/version.ini          -> Version=VERSION, Url=/launcher/LanroNorLauncher.exe
  GET  /launcher/LanroNorLauncher.exe -> the bytes of UPDATE_FILE
Accounts live in memory for the life of the process.
"""
import html, secrets, sys, threading
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import parse_qs, quote

PORT, VERSION = int(sys.argv[1]), sys.argv[2]
UPDATE_FILE = sys.argv[3] if len(sys.argv) > 3 else None
ACCOUNTS = {}
LOCK = threading.Lock()


class Handler(BaseHTTPRequestHandler):
    def send(self, status, body, content_type='text/html; charset=utf-8'):
        data = body.encode('utf-8') if isinstance(body, str) else body
        self.send_response(status)
        self.send_header('Content-Type', content_type)
        self.send_header('Content-Length', str(len(data)))
        self.end_headers()
        self.wfile.write(data)

    def do_GET(self):
        path = self.path.split('?')[0]
        if path == '/launcher/version.ini':
            self.send(200, 'Version=%s\nUrl=/launcher/LanroNorLauncher.exe\nMessage=Bản %s\n' % (VERSION, VERSION),
                      'text/plain; charset=utf-8')
        elif path == '/launcher/LanroNorLauncher.exe':
            if UPDATE_FILE is None:
                self.send(404, 'Không có bản cập nhật.')
            else:
                with open(UPDATE_FILE, 'rb') as f:
                    self.send(200, f.read(), 'application/octet-stream')
        else:
            self.send(200, '<html><body>Máy chủ Gà Bất Tử</body></html>')

    def do_POST(self):
        length = int(self.headers.get('Content-Length') or 0)
        form = parse_qs(self.rfile.read(length).decode('utf-8'))
        username = form.get('username', [''])[0]
        password = form.get('password', [''])[0]
        if self.path.split('?')[0] == '/Request/AccountRegister.ashx':
            with LOCK:
                made = bool(username) and username.lower() not in ACCOUNTS
                if made:
                    ACCOUNTS[username.lower()] = password
            self.send(200, '<Result value="%s" message="%s" />' % (str(made).lower(), str(made).lower()), 'text/xml; charset=utf-8')
            return
        with LOCK:
            known = ACCOUNTS.get(username.lower())
        if known is None:
            self.send(200, '<div class="error">Tài khoản không tồn tại.</div>')
        elif known != password:
            self.send(200, '<div class="error">Sai mật khẩu.</div>')
        else:
            movie = 'http://127.0.0.1:%d/flash/Loading.swf?user=%s&key=%s' % (PORT, quote(username), secrets.token_hex(16))
            self.send(200, '<object><param name="movie" value="%s" /></object>' % html.escape(movie))

    def log_message(self, *args):
        pass


ThreadingHTTPServer(('127.0.0.1', PORT), Handler).serve_forever()
