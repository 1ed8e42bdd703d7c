#!/usr/bin/env python3
"""Stand-in for the tweet API (v1.1 style) that Quarivex.lib.twitter.TwitterLib talks to.

Every API request must carry a valid OAuth 1.0a HMAC-SHA1 signature from a consumer key and an
access token this server knows; otherwise the reply is 401.
  GET  .../account/verify_credentials.json  the token's user
  GET  .../search/tweets.json?q=&count=&since_id=  stored posts, newest first; q is alternatives
       joined by " OR ", each a list of words that must all be in the text (case-insensitive);
       x-rate-limit-* headers count down per token and window, 429 once none remain
  POST .../statuses/update.json  (form: status) stores a post by the token's user
  POST /stub/tweet  (form: user, text) stores a post without signing, for demos

Point TwitterLib.ApiBaseUrl at http://127.0.0.1:PORT/1.1/ .

Usage: python3 stubs/twitter_server.py PORT [--consumer KEY:SECRET]... [--token TOKEN:SECRET:SCREEN_NAME]...
                                            [--limit N] [--window SECONDS]
Defaults: consumer YOUR_CONSUMER_KEY:YOUR_CONSUMER_SECRET (the program's built-in keys),
token demo-token:demo-secret:demo_user, 180 searches per 900 s window.
"""
import argparse
import base64
import hashlib
import hmac
import json
import re
import threading
import time
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import parse_qsl, quote, quote_plus, unquote, urlsplit

lock = threading.Lock()
consumers = {}   # key -> secret
tokens = {}      # token -> (secret, user)
users = {}       # screen_name -> user dict
tweets = []      # oldest first
rate = {}        # token -> [reset_epoch, remaining]
state = {"next_id": 1000, "limit": 180, "window": 900}


def enc(s):
    return quote(s, safe="-._~")


def get_user(screen_name):
    if screen_name not in users:
        uid = 100 + len(users)
        users[screen_name] = {"id": uid, "id_str": str(uid), "screen_name": screen_name, "name": screen_name}
    return users[screen_name]


def add_tweet(user, text):
    with lock:
        state["next_id"] += 1
        tid = state["next_id"]
        tweet = {"id": tid, "id_str": str(tid), "text": text,
                 "created_at": time.strftime("%a %b %d %H:%M:%S +0000 %Y", time.gmtime()),
                 "user": user}
        tweets.append(tweet)
        return tweet


def matches(text, q):
    text = text.lower()
    for alt in q.split(" OR "):
        words = alt.lower().split()
        if words and all(w in text for w in words):
            return True
    return False


class Handler(BaseHTTPRequestHandler):
    def reply(self, code, obj, headers=None):
        body = json.dumps(obj, ensure_ascii=False).encode("utf-8")
        self.send_response(code)
        self.send_header("Content-Type", "application/json; charset=utf-8")
        self.send_header("Content-Length", str(len(body)))
        for k, v in (headers or {}).items():
            self.send_header(k, v)
        self.end_headers()
        self.wfile.write(body)

    def form(self):
        n = int(self.headers.get("Content-Length") or 0)
        raw = self.rfile.read(n).decode("utf-8") if n else ""
        return parse_qsl(raw, keep_blank_values=True)

    def authorize(self, params):
        """Returns the token's (token, user) when the OAuth signature is right, else None."""
        auth = self.headers.get("Authorization", "")
        if not auth.startswith("OAuth "):
            return None
        oauth = {k: unquote(v) for k, v in re.findall(r'([\w%.~-]+)="([^"]*)"', auth[6:])}
        secret = consumers.get(oauth.get("oauth_consumer_key"))
        tok = tokens.get(oauth.get("oauth_token"))
        sig = oauth.pop("oauth_signature", None)
        if secret is None or tok is None or sig is None or oauth.get("oauth_signature_method") != "HMAC-SHA1":
            return None
        pairs = sorted((enc(k), enc(v)) for k, v in params + list(oauth.items()))
        base_url = "http://" + self.headers.get("Host", "").lower() + urlsplit(self.path).path
        base = "&".join([self.command, enc(base_url), enc("&".join(k + "=" + v for k, v in pairs))])
        key = (enc(secret) + "&" + enc(tok[0])).encode()
        expect = base64.b64encode(hmac.new(key, base.encode(), hashlib.sha1).digest()).decode()
        if not hmac.compare_digest(expect, sig):
            return None
        return oauth["oauth_token"], tok[1]

    def unauthorized(self):
        self.reply(401, {"errors": [{"code": 32, "message": "Could not authenticate you."}]})

    def do_GET(self):
        url = urlsplit(self.path)
        params = parse_qsl(url.query, keep_blank_values=True)
        if url.path.endswith("/account/verify_credentials.json"):
            who = self.authorize(params)
            return self.reply(200, who[1]) if who else self.unauthorized()
        if url.path.endswith("/search/tweets.json"):
            who = self.authorize(params)
            if not who:
                return self.unauthorized()
            return self.search(who[0], dict(params))
        self.reply(404, {"errors": [{"code": 34, "message": "Sorry, that page does not exist."}]})

    def search(self, token, p):
        now = int(time.time())
        with lock:
            window = rate.get(token)
            if window is None or window[0] <= now:
                window = rate[token] = [now + state["window"], state["limit"]]
            headers = {"x-rate-limit-limit": str(state["limit"]), "x-rate-limit-reset": str(window[0])}
            if window[1] <= 0:
                headers["x-rate-limit-remaining"] = "0"
                return self.reply(429, {"errors": [{"code": 88, "message": "Rate limit exceeded"}]}, headers)
            window[1] -= 1
            headers["x-rate-limit-remaining"] = str(window[1])
            q = p.get("q", "")
            since_id = int(p.get("since_id") or 0)
            count = max(1, min(100, int(p.get("count") or 15)))
            found = [t for t in reversed(tweets) if t["id"] > since_id and matches(t["text"], q)][:count]
        max_id = found[0]["id"] if found else 0
        meta = {"query": quote_plus(q), "count": count, "since_id": since_id, "since_id_str": str(since_id),
                "max_id": max_id, "max_id_str": str(max_id), "completed_in": 0.001}
        self.reply(200, {"statuses": found, "search_metadata": meta}, headers)

    def do_POST(self):
        url = urlsplit(self.path)
        params = self.form()
        p = dict(params)
        if url.path == "/stub/tweet":
            if not p.get("user") or not p.get("text"):
                return self.reply(400, {"errors": [{"code": 38, "message": "user and text are required."}]})
            with lock:
                user = get_user(p["user"])
            return self.reply(200, add_tweet(user, p["text"]))
        if url.path.endswith("/statuses/update.json"):
            who = self.authorize(params + parse_qsl(url.query, keep_blank_values=True))
            if not who:
                return self.unauthorized()
            if not p.get("status", "").strip():
                return self.reply(403, {"errors": [{"code": 170, "message": "Missing required parameter: status."}]})
            return self.reply(200, add_tweet(who[1], p["status"]))
        self.reply(404, {"errors": [{"code": 34, "message": "Sorry, that page does not exist."}]})

    def log_message(self, fmt, *args):
        pass


def main():
    ap = argparse.ArgumentParser()
    ap.add_argument("port", type=int)
    ap.add_argument("--consumer", action="append", default=[])
    ap.add_argument("--token", action="append", default=[])
    ap.add_argument("--limit", type=int, default=180)
    ap.add_argument("--window", type=int, default=900)
    a = ap.parse_args()
    for c in a.consumer or ["YOUR_CONSUMER_KEY:YOUR_CONSUMER_SECRET"]:
        key, secret = c.split(":", 1)
        consumers[key] = secret
    for t in a.token or ["demo-token:demo-secret:demo_user"]:
        tok, secret, name = t.split(":", 2)
        tokens[tok] = (secret, get_user(name))
    state["limit"], state["window"] = a.limit, a.window
    ThreadingHTTPServer(("127.0.0.1", a.port), Handler).serve_forever()


if __name__ == "__main__":
    main()
