#!/usr/bin/env python3
# Stands in for the live channel service used by DalvoDex.overlay.NicoLiveAPI.NicoLive:
# the login form (session cookie), the XML player status (getplayerstatus: thread id, comment
# server address and port), post keys (getpostkey), and the XML comment socket (<thread>,
# <chat>, <chat_result>, NUL separated). Also POST /stub/chat (form: channel, text, mail) to
# add a chat by hand.
#
#   python3 stubs/nicolive_server.py HTTPPORT COMMENTPORT
#   NicoLive.LoginUrl   = http://127.0.0.1:HTTPPORT/secure/login?site=niconico
#   NicoLive.ApiBaseUrl = http://127.0.0.1:HTTPPORT/api/
# Account: user@example.com / pass. Channels: jk1, jk2.
import hashlib
import secrets
import socketserver
import sys
import threading
import time
import xml.etree.ElementTree as ET
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import parse_qs, urlparse
from xml.sax.saxutils import escape, quoteattr

ACCOUNTS = {"user@example.com": {"password": "pass", "user_id": "1000", "premium": "0"}}
START = int(time.time())
CHANNELS = {
    "jk1": {"title": "Channel 1", "thread": "1300000001"},
    "jk2": {"title": "Channel 2", "thread": "1300000002"},
}
THREADS = {c["thread"]: {"chats": [], "listeners": []} for c in CHANNELS.values()}
SESSIONS = {}   # cookie value -> account
POSTKEYS = {}   # key -> (thread, user_id)
LOCK = threading.Lock()
COMMENT_PORT = 0


def chat_xml(c):
    attrs = "".join(" %s=%s" % (k, quoteattr(str(c[k])))
                    for k in ("thread", "no", "vpos", "date", "date_usec", "mail", "user_id", "premium"))
    return "<chat%s>%s</chat>" % (attrs, escape(c["text"]))


def add_chat(thread, text, mail, user_id, premium, vpos=None):
    """Stores a chat and sends it to every listener of the thread; returns its number."""
    now = time.time()
    if "184" in mail.split():
        user_id = hashlib.sha1((thread + user_id).encode()).hexdigest()[:27]
    with LOCK:
        t = THREADS[thread]
        c = {"thread": thread, "no": len(t["chats"]) + 1,
             "vpos": vpos if vpos is not None else int((now - START) * 100),
             "date": int(now), "date_usec": int((now % 1) * 1e6), "mail": mail,
             "user_id": user_id, "premium": premium, "text": text}
        t["chats"].append(c)
        listeners = list(t["listeners"])
    for conn in listeners:
        conn.send_item(chat_xml(c))
    return c["no"]


class HttpHandler(BaseHTTPRequestHandler):
    def account(self):
        for part in self.headers.get("Cookie", "").split(";"):
            name, _, value = part.strip().partition("=")
            if name == "user_session" and value in SESSIONS:
                return SESSIONS[value]
        return None

    def form(self):
        n = int(self.headers.get("Content-Length", 0))
        q = parse_qs(self.rfile.read(n).decode("utf-8"), keep_blank_values=True)
        return {k: v[0] for k, v in q.items()}

    def reply(self, code, body, ctype="text/xml; charset=utf-8", headers=()):
        data = body.encode("utf-8")
        self.send_response(code)
        for h in headers:
            self.send_header(*h)
        self.send_header("Content-Type", ctype)
        self.send_header("Content-Length", str(len(data)))
        self.end_headers()
        self.wfile.write(data)

    def do_POST(self):
        url = urlparse(self.path)
        f = self.form()
        if url.path == "/secure/login":
            acc = ACCOUNTS.get(f.get("mail") or f.get("mail_tel"))
            if acc and acc["password"] == f.get("password"):
                token = "user_session_%s_%s" % (acc["user_id"], secrets.token_hex(16))
                with LOCK:
                    SESSIONS[token] = acc
                self.reply(302, "", headers=[("Location", "/"),
                                             ("Set-Cookie", "user_session=%s; Path=/" % token)])
            else:
                self.reply(302, "", headers=[("Location", "/secure/login?message=cant_login")])
        elif url.path == "/stub/chat":
            ch = CHANNELS.get(f.get("channel"))
            if not ch:
                self.reply(404, "no such channel\n", "text/plain")
                return
            no = add_chat(ch["thread"], f.get("text", ""), f.get("mail", ""), f.get("user_id", "stub"), "0")
            self.reply(200, "no=%d\n" % no, "text/plain")
        else:
            self.reply(404, "not found\n", "text/plain")

    def do_GET(self):
        url = urlparse(self.path)
        q = {k: v[0] for k, v in parse_qs(url.query).items()}
        acc = self.account()
        if url.path == "/api/getplayerstatus":
            ch = CHANNELS.get(q.get("v"))
            if acc is None or ch is None:
                code = "notlogin" if acc is None else "notfound"
                self.reply(200, '<?xml version="1.0" encoding="utf-8"?>'
                           '<getplayerstatus status="fail" time="%d"><error><code>%s</code></error>'
                           '</getplayerstatus>' % (time.time(), code))
                return
            self.reply(200, '<?xml version="1.0" encoding="utf-8"?>'
                       '<getplayerstatus status="ok" time="%d">'
                       '<stream><id>%s</id><title>%s</title><base_time>%d</base_time></stream>'
                       '<user><user_id>%s</user_id><is_premium>%s</is_premium></user>'
                       '<ms><addr>127.0.0.1</addr><port>%d</port><thread>%s</thread></ms>'
                       '</getplayerstatus>' % (time.time(), escape(q["v"]), escape(ch["title"]), START,
                                               acc["user_id"], acc["premium"], COMMENT_PORT, ch["thread"]))
        elif url.path == "/api/getpostkey":
            if acc is None or q.get("thread") not in THREADS:
                self.reply(200, "postkey=", "text/plain")
                return
            key = secrets.token_urlsafe(12)
            with LOCK:
                POSTKEYS[key] = (q["thread"], acc["user_id"])
            self.reply(200, "postkey=" + key, "text/plain")
        else:
            self.reply(404, "not found\n", "text/plain")

    def log_message(self, *args):
        pass


class CommentHandler(socketserver.BaseRequestHandler):
    def setup(self):
        self.send_lock = threading.Lock()
        self.ticket = None
        self.thread = None

    def send_item(self, xml):
        try:
            with self.send_lock:
                self.request.sendall(xml.encode("utf-8") + b"\0")
        except OSError:
            pass

    def handle(self):
        buf = b""
        try:
            while True:
                data = self.request.recv(4096)
                if not data:
                    break
                buf += data
                while b"\0" in buf:
                    item, buf = buf.split(b"\0", 1)
                    if item.strip():
                        self.item(ET.fromstring(item.decode("utf-8")))
        except (OSError, ET.ParseError):
            pass
        finally:
            if self.thread:
                with LOCK:
                    THREADS[self.thread]["listeners"].remove(self)

    def item(self, e):
        tid = e.get("thread", "")
        if e.tag == "thread":
            if tid not in THREADS or self.thread:
                self.send_item('<thread resultcode="1" thread=%s/>' % quoteattr(tid))
                return
            self.ticket = "0x" + secrets.token_hex(4)
            with LOCK:
                chats = THREADS[tid]["chats"]
                n = int(e.get("res_from", "-1000"))
                backlog = chats[n:] if n < 0 else chats[max(n - 1, 0):]
                self.send_item('<thread resultcode="0" thread="%s" last_res="%d" ticket="%s" revision="1" '
                               'server_time="%d"/>' % (tid, len(chats), self.ticket, time.time()))
                for c in backlog:
                    self.send_item(chat_xml(c))
                self.thread = tid
                THREADS[tid]["listeners"].append(self)
        elif e.tag == "chat":
            user = e.get("user_id", "")
            ok = (tid == self.thread and e.get("ticket") == self.ticket
                  and POSTKEYS.pop(e.get("postkey", ""), None) == (tid, user))
            if not ok:
                self.send_item('<chat_result thread=%s status="4"/>' % quoteattr(tid))
                return
            vpos = e.get("vpos", "0")
            no = add_chat(tid, e.text or "", e.get("mail", ""), user, e.get("premium", "0"),
                          int(vpos) if vpos.lstrip("-").isdigit() else None)
            self.send_item('<chat_result thread="%s" status="0" no="%d"/>' % (tid, no))


class TcpServer(socketserver.ThreadingTCPServer):
    daemon_threads = True
    allow_reuse_address = True


def main():
    global COMMENT_PORT
    http_port, COMMENT_PORT = int(sys.argv[1]), int(sys.argv[2])
    comments = TcpServer(("127.0.0.1", COMMENT_PORT), CommentHandler)
    threading.Thread(target=comments.serve_forever, daemon=True).start()
    ThreadingHTTPServer(("127.0.0.1", http_port), HttpHandler).serve_forever()


if __name__ == "__main__":
    main()
