#!/usr/bin/env python3
"""Stand-in for the ad servers whose addresses are fixed in AdsenseWorker/AmazonLib:
the ad server (keyword list keywords.xml, schedule tclist.php) and the product-ad server
(amazon.php, product items in the product search XML layout).

Reached as an HTTP proxy: start the program with http_proxy=http://127.0.0.1:PORT, so requests
arrive with absolute URLs and are served by host + path. Anything else gets 404.

Usage: python3 stubs/ad_server.py PORT
"""
import json
import sys
import threading
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import parse_qs, urlsplit
from xml.sax.saxutils import escape

AD_HOST = "adserver.example"
PRODUCT_HOST = "advertise.example"
NS = "http://webservices.amazon.com/AWSECommerceService/2011-08-01"

lock = threading.Lock()

# Products the product-ad server holds; each is found by any of its keywords or its title.
items = [
    {"asin": "B000000001", "title": "サッカー観戦ガイドブック", "group": "Book",
     "maker": "Example Press", "keywords": ["サッカー", "soccer"]},
    {"asin": "B000000002", "title": "Amazon.co.jp 野球 名場面集 DVD", "group": "DVD",
     "maker": "Example Video", "keywords": ["野球", "baseball"]},
    {"asin": "B000000003", "title": "アニメ 主題歌ベスト", "group": "Music",
     "maker": "Example Records", "keywords": ["アニメ", "anime"]},
    {"asin": "B000000004", "title": "ニュース解説 入門", "group": "Book",
     "maker": "Example Press", "keywords": ["ニュース", "news"]},
]

# Schedule entries of the ad server; "hours" limits an entry to those hours of the day.
schedule = [
    {"title": "お知らせ", "url": "http://adserver.example/info.html",
     "content": "実況オーバーレイのお知らせ", "hours": None},
    {"title": "特集", "url": "http://adserver.example/feature.html",
     "content": "今週の特集ページ", "hours": None},
    {"title": "深夜枠", "url": "http://adserver.example/night.html",
     "content": "深夜の実況を楽しもう", "hours": [22, 23, 0, 1, 2, 3]},
]


def keywords_xml():
    with lock:
        words = []
        for it in items:
            for k in it["keywords"]:
                if k not in words:
                    words.append(k)
    body = "".join("<keyword>%s</keyword>" % escape(w) for w in words)
    return '<?xml version="1.0" encoding="UTF-8"?>\n<keywords>%s</keywords>' % body


def schedule_json(form):
    if "date" not in form or "hour" not in form:
        return None
    try:
        hour = int(form["hour"][0])
    except ValueError:
        return None
    with lock:
        chosen = [{"title": e["title"], "url": e["url"], "content": e["content"]}
                  for e in schedule if e["hours"] is None or hour in e["hours"]]
    return json.dumps({"status": "success", "scheduleList": chosen}, ensure_ascii=False)


def matches(item, keys):
    text = (item["title"] + " " + " ".join(item["keywords"])).lower()
    for key in keys:
        key = key.strip().lower()
        if not key:
            continue
        if key in text or any(k.lower() in key for k in item["keywords"]):
            return True
    return False


def items_xml(query):
    q = parse_qs(query, keep_blank_values=True)
    try:
        count = int(q.get("keycount", ["0"])[0])
    except ValueError:
        return None
    keys = [q.get("key%d" % (i + 1), [""])[0] for i in range(count)]
    with lock:
        found = [it for it in items if count == 0 or matches(it, keys)]
    parts = []
    for it in found:
        parts.append(
            "<Item><ASIN>%s</ASIN><DetailPageURL>http://%s/item/%s</DetailPageURL>"
            "<ItemAttributes><Manufacturer>%s</Manufacturer><ProductGroup>%s</ProductGroup>"
            "<Title>%s</Title></ItemAttributes></Item>"
            % (it["asin"], PRODUCT_HOST, it["asin"], escape(it["maker"]),
               escape(it["group"]), escape(it["title"])))
    return ('<?xml version="1.0" encoding="UTF-8"?>\n<ItemSearchResponse xmlns="%s">'
            "<Items><TotalResults>%d</TotalResults>%s</Items></ItemSearchResponse>"
            % (NS, len(found), "".join(parts)))


class Handler(BaseHTTPRequestHandler):
    protocol_version = "HTTP/1.1"

    def target(self):
        u = urlsplit(self.path)
        if self.path.startswith("http://"):
            host = u.hostname or ""
        else:
            host = (self.headers.get("Host") or "").split(":")[0]
        return host.lower(), u.path, u.query

    def send(self, code, body, ctype):
        data = body.encode("utf-8")
        self.send_response(code)
        self.send_header("Content-Type", ctype)
        self.send_header("Content-Length", str(len(data)))
        self.end_headers()
        self.wfile.write(data)

    def do_GET(self):
        host, path, query = self.target()
        body = None
        if host == AD_HOST and path == "/keywords.xml":
            body, ctype = keywords_xml(), "text/xml; charset=utf-8"
        elif host == PRODUCT_HOST and path == "/amazon.php":
            body, ctype = items_xml(query), "text/xml; charset=utf-8"
        if body is None:
            self.send(404, "not found", "text/plain")
            return
        self.send(200, body, ctype)

    def do_POST(self):
        host, path, _ = self.target()
        length = int(self.headers.get("Content-Length") or 0)
        raw = self.rfile.read(length).decode("ascii", "replace")
        body = None
        if host == AD_HOST and path == "/tclist.php":
            body = schedule_json(parse_qs(raw, keep_blank_values=True))
        if body is None:
            self.send(404, "not found", "text/plain")
            return
        self.send(200, body, "application/json; charset=utf-8")


def main():
    port = int(sys.argv[1])
    server = ThreadingHTTPServer(("127.0.0.1", port), Handler)
    server.daemon_threads = True
    server.serve_forever()


if __name__ == "__main__":
    main()
