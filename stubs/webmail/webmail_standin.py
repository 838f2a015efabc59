#!/usr/bin/env python3
# Stand-in for the webmail sites that 005 RenvoTix's mixi, Hotmail, Gmail, LiveDoor and Yahoo! checkers
# read (their pages can't be had): an HTTP forward proxy on 127.0.0.1 (ctrl/proxySettings.txt points
# RenvoTix at it) answering mixi.jp, login.live.com/mail.live.com, mail.google.com/www.google.com,
# member.livedoor.com and login/mail/www.yahoo.co.jp (HTTPS by CONNECT, TLS 1.0 on a certificate made with openssl) with a
# login form, a session cookie for the accounts of the data file, and the inbox list table built from
# that file's messages (read again on every request, so a line added there is a new mail); Gmail and
# Yahoo! also show a message's page. Yahoo!'s login form takes the .albatross token its page's
# script sets; its top page has the "メールの確認" form only while the inbox holds mail, and its list
# links the newest mail as "showMessage?" (the message page without a mid shows the newest).
# LiveDoor's Gmail (mail.google.com/a/livedoor.com) signs in at livedoor: its entry sends to
# member.livedoor.com's loginForm (livedoor_id, password), whose answer is the acsForm carrying a
# one-time SAMLResponse to www.google.com/a/livedoor.com/acs; that sets the session and leads to
# the inbox (/a/livedoor.com/h/), served as Gmail's.
# Usage: webmail_standin.py <port> <data file>; data lines: "account SITE USER PASSWORD" and
# "mail SITE USER FROM SUBJECT..." with SITE mixi, hotmail, gmail, livedoor (USER: the livedoor_id) or yahoo.
import html, os, secrets, ssl, subprocess, sys, tempfile, urllib.parse
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer

PORT, DATA = int(sys.argv[1]), sys.argv[2]
SITES = {  # host -> site, login path, inbox path, user field, password field, list class
    "mixi.jp": ("mixi", "/login.pl", "/list_message.pl", "email", "password", "messageList"),
    "login.live.com": ("hotmail", "/login.srf", None, "login", "passwd", None),
    "mail.live.com": ("hotmail", None, "/mail/InboxLight.aspx", None, None, "InboxTable"),
}
INBOX = {"mixi": "http://mixi.jp/list_message.pl", "hotmail": "http://mail.live.com/mail/InboxLight.aspx"}
GMAIL_BASE = "http://mail.google.com/mail/h/1/"
LIVEDOOR_BASE = "http://mail.google.com/a/livedoor.com/h/"
sessions = {}  # cookie value -> (site, user)
albatross = set()  # tokens the Yahoo! login pages handed out
saml = {}  # SAMLResponse token -> livedoor_id, handed out by the livedoor login

def data():
    acc, mails = {}, []
    for line in open(DATA, encoding="utf-8"):
        w = line.split()
        if len(w) >= 4 and w[0] == "account": acc[(w[1], w[2])] = w[3]
        elif len(w) >= 5 and w[0] == "mail": mails.append((w[1], w[2], w[3], " ".join(w[4:])))
    return acc, mails

class Proxy(BaseHTTPRequestHandler):
    def send(self, code, body="", headers=()):
        b = body.encode("utf-8")
        self.send_response(code)
        for k, v in headers: self.send_header(k, v)
        self.send_header("Content-Type", "text/html; charset=UTF-8")
        self.send_header("Content-Length", str(len(b)))
        self.end_headers()
        self.wfile.write(b)

    def route(self, body):
        u = urllib.parse.urlsplit(self.path)
        host = u.hostname or self.headers.get("Host", "").split(":")[0]
        if host in ("mail.google.com", "www.google.com"): return self.gmail(u, body)
        if host == "member.livedoor.com": return self.livedoor_login(u, body)
        if host in ("login.yahoo.co.jp", "mail.yahoo.co.jp", "www.yahoo.co.jp"): return self.yahoo(host, u, body)
        if host not in SITES: return self.send(404, "no such site")
        site, login, inbox, uf, pf, cls = SITES[host]
        cookie = dict(c.strip().split("=", 1) for c in self.headers.get("Cookie", "").split(";") if "=" in c)
        who = sessions.get(cookie.get("wmsess"))
        if u.path == login and body is None:
            return self.send(200, "<html><body><form method=\"post\" action=\"" + login + "\"><input type=\"text\" name=\"" + uf
                             + "\"><input type=\"password\" name=\"" + pf + "\"><input type=\"submit\"></form></body></html>")
        if u.path == login:
            f = urllib.parse.parse_qs(body)
            user, pw = f.get(uf, [""])[0], f.get(pf, [""])[0]
            if data()[0].get((site, user)) != pw: return self.send(200, "<html><body>login failed</body></html>")
            s = secrets.token_hex(8)
            sessions[s] = (site, user)
            return self.send(302, "", [("Location", INBOX[site]), ("Set-Cookie", "wmsess=" + s + "; path=/; domain=" + (".live.com" if site == "hotmail" else host))])
        if u.path == inbox:
            if who is None or who[0] != site:
                return self.send(302, "", [("Location", "http://" + ("mixi.jp/login.pl" if site == "mixi" else "login.live.com/login.srf"))])
            rows = "".join("<tr><td>" + html.escape(m[2]) + "</td><td><a href=\"/view?" + str(i) + "\">" + html.escape(m[3]) + "</a></td></tr>"
                           for i, m in reversed(list(enumerate(data()[1]))) if m[0] == site and m[1] == who[1])
            return self.send(200, "<html><body><table class=\"" + cls + "\">" + rows + "</table></body></html>")
        self.send(404, "not found")

    def gmail(self, u, body):
        cookie = dict(c.strip().split("=", 1) for c in self.headers.get("Cookie", "").split(";") if "=" in c)
        who = sessions.get(cookie.get("wmsess"))
        if u.path.startswith("/a/livedoor.com"): return self.livedoor(u, body, who)
        if u.path == "/mail" and u.query == "view=page&name=browser":
            return self.send(200, "<html><body><form id=\"gaia_loginform\" method=\"post\" action=\"https://www.google.com/accounts/ServiceLoginAuth\">"
                             "<input type=\"hidden\" name=\"continue\" value=\"http://mail.google.com/mail/?ui=html&amp;zy=n\">"
                             "<input type=\"text\" name=\"Email\"><input type=\"password\" name=\"Passwd\"></form></body></html>")
        if u.path == "/accounts/ServiceLoginAuth" and body is not None:
            f = urllib.parse.parse_qs(body)
            user, pw = f.get("Email", [""])[0], f.get("Passwd", [""])[0]
            if data()[0].get(("gmail", user)) != pw: return self.send(200, "<html><body>login failed</body></html>")
            s = secrets.token_hex(8)
            sessions[s] = ("gmail", user)
            return self.send(302, "", [("Location", f.get("continue", ["http://mail.google.com/mail/"])[0]), ("Set-Cookie", "wmsess=" + s + "; path=/; domain=.google.com")])
        if not u.path.startswith("/mail"): return self.send(200, "<html><body>Gmail</body></html>")
        if who is None or who[0] != "gmail":
            return self.send(302, "", [("Location", "https://mail.google.com/mail?view=page&name=browser")])
        return self.mailbox(u, who, GMAIL_BASE)

    def mailbox(self, u, who, base):  # the inbox list at base, a message at base?v=c&th=N
        head = "<html><head><base href=\"" + base + "\"></head><body>"
        mails = [(i, m) for i, m in enumerate(data()[1]) if m[0] == who[0] and m[1] == who[1]]
        q = urllib.parse.parse_qs(u.query)
        if u.path == urllib.parse.urlsplit(base).path and q.get("v") == ["c"]:
            m = [m for i, m in mails if str(i) == q.get("th", [""])[0]]
            return self.send(200, head + ("<div class=\"msg\">From: " + html.escape(m[0][2]) + "<br>" + html.escape(m[0][3]) + "</div>" if m else "") + "</body></html>")
        if u.path == urllib.parse.urlsplit(base).path:
            rows = "".join("<tr><td>" + html.escape(m[2]) + "</td><td><a href=\"?v=c&th=" + str(i) + "\">" + html.escape(m[3]) + "</a></td></tr>"
                           for i, m in reversed(mails))
            return self.send(200, head + "<table class=\"th\">" + rows + "</table></body></html>")
        return self.send(200, head + "Gmail</body></html>")

    def livedoor(self, u, body, who):
        if u.path == "/a/livedoor.com/acs" and body is not None:
            f = urllib.parse.parse_qs(body)
            user = saml.pop(f.get("SAMLResponse", [""])[0], None)
            if user is None: return self.send(403, "<html><body>bad SAMLResponse</body></html>")
            s = secrets.token_hex(8)
            sessions[s] = ("livedoor", user)
            return self.send(302, "", [("Location", f.get("RelayState", [LIVEDOOR_BASE])[0]), ("Set-Cookie", "wmsess=" + s + "; path=/; domain=.google.com")])
        if who is None or who[0] != "livedoor" or u.path.rstrip("/") == "/a/livedoor.com":  # the domain's entry signs in at livedoor
            return self.send(302, "", [("Location", "https://member.livedoor.com/login/?.next=gmail")])
        return self.mailbox(u, who, LIVEDOOR_BASE)

    def livedoor_login(self, u, body):
        if u.path == "/login/index" and body is not None:
            f = urllib.parse.parse_qs(body)
            user, pw = f.get("livedoor_id", [""])[0], f.get("password", [""])[0]
            if data()[0].get(("livedoor", user)) != pw: return self.send(200, "<html><body>login failed</body></html>")
            tok = secrets.token_hex(8)
            saml[tok] = user
            return self.send(200, "<html><body><form id=\"acsForm\" method=\"post\" action=\"https://www.google.com/a/livedoor.com/acs\">"
                             "<input type=\"hidden\" name=\"SAMLResponse\" value=\"" + tok + "\"><input type=\"hidden\" name=\"RelayState\" value=\"" + LIVEDOOR_BASE + "\">"
                             "</form></body></html>")
        return self.send(200, "<html><body><form name=\"loginForm\" method=\"post\" action=\"https://member.livedoor.com/login/index\">"
                         "<input type=\"text\" name=\"livedoor_id\"><input type=\"password\" name=\"password\"></form></body></html>")

    def yahoo(self, host, u, body):
        cookie = dict(c.strip().split("=", 1) for c in self.headers.get("Cookie", "").split(";") if "=" in c)
        who = sessions.get(cookie.get("wmsess"))
        if host == "login.yahoo.co.jp" and u.path == "/config/login" and body is not None:
            f = urllib.parse.parse_qs(body)
            user, pw, tok = f.get("login", [""])[0], f.get("passwd", [""])[0], f.get(".albatross", [""])[0]
            if tok in albatross and data()[0].get(("yahoo", user)) == pw:
                albatross.discard(tok)
                s = secrets.token_hex(8)
                sessions[s] = ("yahoo", user)
                return self.send(302, "", [("Location", f.get(".done", ["http://mail.yahoo.co.jp/"])[0]), ("Set-Cookie", "wmsess=" + s + "; path=/; domain=.yahoo.co.jp")])
        if host == "login.yahoo.co.jp":
            tok = secrets.token_hex(8)
            albatross.add(tok)
            return self.send(200, "<html><head><title>Yahoo! JAPAN - ログイン</title></head><body><form name=\"login_form\" method=\"post\" action=\"https://login.yahoo.co.jp/config/login?\">"
                             "<input type=\"hidden\" name=\".src\" value=\"\"><input type=\"hidden\" name=\".done\" value=\"\"><input type=\"hidden\" name=\".albatross\" value=\"\">"
                             "<input type=\"hidden\" name=\".nojs\" value=\"1\"><input type=\"text\" name=\"login\"><input type=\"password\" name=\"passwd\"></form>"
                             "<script>document.getElementsByName(\".albatross\")[0].value = \"" + tok + "\";</script></body></html>")
        if host == "www.yahoo.co.jp":
            if u.path == "/r/ma": return self.send(302, "", [("Location", "http://mail.yahoo.co.jp/")])
            return self.send(200, "<html><head><title>Yahoo! JAPAN</title></head><body>Yahoo! JAPAN</body></html>")
        if who is None or who[0] != "yahoo":
            return self.send(302, "", [("Location", "https://login.yahoo.co.jp/config/login_verify2?.src=ym")])
        mails = [(i, m) for i, m in enumerate(data()[1]) if m[0] == "yahoo" and m[1] == who[1]]
        q = urllib.parse.parse_qs(u.query)
        if u.path in ("", "/"):
            button = "<input type=\"submit\" value=\"メールの確認\">" if mails else "<button type=\"submit\">メールの確認</button>"
            return self.send(200, "<html><body><form method=\"get\" action=\"/ym/ShowFolder\"><input type=\"hidden\" name=\"fid\" value=\"Inbox\">" + button + "</form></body></html>")
        if u.path == "/ym/ShowFolder":
            rows = "".join("<tr><td><input type=\"checkbox\" name=\"mid\" value=\"" + str(i) + "\"></td><td>" + html.escape(m[2]) + "</td><td><div><h2><a href=\"showMessage?"
                           + ("" if k == 0 else "mid=" + str(i)) + "\">" + html.escape(m[3]) + "</a></h2></div></td></tr>" for k, (i, m) in enumerate(reversed(mails)))
            inner = ("<input type=\"submit\" value=\"選択したメールを移動\"><table class=\"tbldata\">" + rows + "</table>") if mails else "<p>受信箱フォルダにメールはありません。</p>"
            return self.send(200, "<html><body><div id=\"yui-main\"><div id=\"container\"><form method=\"post\" action=\"/ym/MoveMessages\">" + inner + "</form></div></div></body></html>")
        if u.path == "/ym/showMessage":
            m = [m for i, m in mails if str(i) == q.get("mid", [""])[0]] or [m for i, m in mails[-1:]]
            return self.send(200, "<html><body>" + ("<div class=\"plainMail\">From: " + html.escape(m[0][2]) + "<br>" + html.escape(m[0][3]) + "</div>" if m else "") + "</body></html>")
        self.send(404, "not found")

    def do_CONNECT(self):
        self.send_response(200)
        self.end_headers()
        self.wfile.flush()
        tls = CTX.wrap_socket(self.connection, server_side=True)
        self.rfile, self.wfile = tls.makefile("rb"), tls.makefile("wb")
        while True:
            self.close_connection = True
            self.handle_one_request()
            if self.close_connection: break

    def do_GET(self): self.route(None)
    def do_POST(self): self.route(self.rfile.read(int(self.headers.get("Content-Length", 0))).decode())

# the HTTPS side: TLS 1.0 with AES-CBC-SHA (what RenvoTix's own TLS client speaks), a certificate made here
tmp = tempfile.mkdtemp()
subprocess.run(["openssl", "req", "-x509", "-newkey", "rsa:2048", "-nodes", "-keyout", tmp + "/k.pem", "-out", tmp + "/c.pem",
                "-days", "30", "-subj", "/CN=webmail-standin"], check=True, capture_output=True)
CTX = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER)
CTX.minimum_version = ssl.TLSVersion.TLSv1
CTX.set_ciphers("AES128-SHA:AES256-SHA:@SECLEVEL=0")
CTX.load_cert_chain(tmp + "/c.pem", tmp + "/k.pem")
srv = ThreadingHTTPServer(("127.0.0.1", PORT), Proxy)
print("webmail stand-in on 127.0.0.1:" + str(PORT), flush=True)
srv.serve_forever()
