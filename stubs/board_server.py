#!/usr/bin/env python3
# Stand-in for a 2ch-style text board (any board name under one host):
#   GET  /BOARD/subject.txt     thread list, newest thread first, Shift_JIS "KEY.dat<>title (count)"
#   GET  /BOARD/dat/KEY.dat     posts, Shift_JIS "name<>mail<>date ID:x<> body <>title"
#   POST /test/bbs.cgi          form bbs, key, time, FROM, mail, MESSAGE (Shift_JIS url-encoded,
#                               or the charset named in Content-Type); with subject and no key
#                               it starts a thread. A thread with 1000 posts takes no more.
# Usage: python3 board_server.py PORT [DATADIR] [--confirm]
#   DATADIR keeps the dat files (default: a new temporary folder).
#   --confirm: a client without the board's cookie gets the confirmation page (and the cookie).
import base64, datetime, hashlib, html, os, re, sys, tempfile, threading, time, urllib.parse
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer

MAX_POSTS = 1000
WEEK = "月火水木金土日"
lock = threading.Lock()
args = [a for a in sys.argv[1:] if not a.startswith("--")]
CONFIRM = "--confirm" in sys.argv
DATA = args[1] if len(args) > 1 else tempfile.mkdtemp(prefix="board_")


def dat_path(bbs, key):
    return os.path.join(DATA, bbs, "dat", key + ".dat")


def read_lines(path):
    with open(path, "rb") as f:
        return f.read().decode("shift_jis").splitlines()


def dat_line(name, mail, body, ip, bbs, title=""):
    now = datetime.datetime.now()
    day = now.strftime("%Y/%m/%d")
    uid = base64.b64encode(hashlib.md5((ip + day + bbs).encode()).digest()).decode()[:8]
    date = "%s(%s) %s.%02d ID:%s" % (day, WEEK[now.weekday()], now.strftime("%H:%M:%S"),
                                   now.microsecond // 10000, uid)
    esc = lambda s: html.escape(s, quote=False).replace("\r\n", "\n")
    return "%s<>%s<>%s<> %s <>%s\n" % (esc(name) or "名無しさん", esc(mail), date,
                                         esc(body).replace("\n", " <br> "), esc(title))


class Handler(BaseHTTPRequestHandler):
    def send(self, code, data, ctype="text/plain; charset=Shift_JIS", headers=()):
        self.send_response(code)
        self.send_header("Content-Type", ctype)
        self.send_header("Content-Length", str(len(data)))
        for h in headers:
            self.send_header(*h)
        self.end_headers()
        self.wfile.write(data)

    def do_GET(self):
        m = re.fullmatch(r"/(\w+)/(subject\.txt|dat/(\d+)\.dat)", self.path)
        if not m:
            return self.send(404, b"not found")
        bbs, key = m.group(1), m.group(3)
        with lock:
            if key:
                path = dat_path(bbs, key)
                if not os.path.exists(path):
                    return self.send(404, b"not found")
                with open(path, "rb") as f:
                    return self.send(200, f.read())
            folder = os.path.join(DATA, bbs, "dat")
            keys = sorted((n[:-4] for n in os.listdir(folder) if n.endswith(".dat")) if os.path.isdir(folder) else [],
                          key=int, reverse=True)
            out = []
            for k in keys:
                lines = read_lines(dat_path(bbs, k))
                out.append("%s.dat<>%s (%d)\n" % (k, lines[0].split("<>")[4], len(lines)))
        self.send(200, "".join(out).encode("shift_jis", "replace"))

    def page(self, title, text, kind, headers=()):
        body = ("<html><head><title>%s</title></head><body><!-- 2ch_X:%s -->%s</body></html>"
                % (title, kind, text)).encode("shift_jis", "replace")
        self.send(200, body, "text/html; charset=Shift_JIS", headers)

    def error(self, text):
        self.page("ＥＲＲＯＲ！", "<b>ERROR: %s</b>" % text, "error")

    def do_POST(self):
        if self.path != "/test/bbs.cgi":
            return self.send(404, b"not found")
        raw = self.rfile.read(int(self.headers.get("Content-Length") or 0)).decode("ascii", "replace")
        charset = re.search(r"charset=([\w-]+)", self.headers.get("Content-Type", ""))
        form = {k: v[0] for k, v in urllib.parse.parse_qs(
            raw, keep_blank_values=True, encoding=charset.group(1) if charset else "shift_jis",
            errors="replace").items()}
        bbs, key = form.get("bbs", ""), form.get("key", "")
        subject, message = form.get("subject", "").strip(), form.get("MESSAGE", "").strip()
        if not re.fullmatch(r"\w+", bbs) or (key and not key.isdigit()):
            return self.error("板またはスレッドの指定が正しくありません。")
        if not message:
            return self.error("本文がありません。")
        if CONFIRM and "PON=" not in self.headers.get("Cookie", ""):
            return self.page("■ 書き込み確認 ■", "書き込み確認します。もう一度書き込んでください。", "cookie",
                             [("Set-Cookie", "PON=%s; path=/" % self.client_address[0])])
        name, mail, ip = form.get("FROM", ""), form.get("mail", ""), self.client_address[0]
        with lock:
            if not key:
                if not subject:
                    return self.error("サブジェクトが存在しません。")
                key = int(time.time())
                while os.path.exists(dat_path(bbs, str(key))):
                    key += 1
                os.makedirs(os.path.join(DATA, bbs, "dat"), exist_ok=True)
                with open(dat_path(bbs, str(key)), "wb") as f:
                    f.write(dat_line(name, mail, message, ip, bbs, subject).encode("shift_jis", "replace"))
                return self.page("書きこみました。", "書きこみが終わりました。", "true")
            path = dat_path(bbs, key)
            if not os.path.exists(path):
                return self.error("該当するスレッドは存在しません。")
            if len(read_lines(path)) >= MAX_POSTS:
                return self.error("このスレッドは%dを超えました。新しいスレッドを立ててください。" % MAX_POSTS)
            with open(path, "ab") as f:
                f.write(dat_line(name, mail, message, ip, bbs).encode("shift_jis", "replace"))
        self.page("書きこみました。", "書きこみが終わりました。", "true")


if __name__ == "__main__":
    print("board stand-in on 127.0.0.1:%s, data in %s" % (args[0], DATA), flush=True)
    ThreadingHTTPServer(("127.0.0.1", int(args[0])), Handler).serve_forever()
