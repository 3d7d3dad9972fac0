#!/usr/bin/env python3
"""Stand-in for the card-key server that UnitAgent talks to, which can't be had here.

Serves only the six POST /agent/api/... paths the client calls, on 127.0.0.1, from the agents and
cards seeded in unit_data.json beside this file (expiry and last log-in given in days from now).
Changes stay in memory. Start: python3 stubs/unit_server.py [port]   (8000 unless given)
"""
import datetime, json, os, secrets, sys
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer

FMT = "%Y-%m-%d %H:%M:%S"


def load():
    with open(os.path.join(os.path.dirname(os.path.abspath(__file__)), "unit_data.json"), encoding="utf-8") as f:
        agents = json.load(f)["agents"]
    now = datetime.datetime.now()
    for a in agents:
        for c in a["cards"]:
            c["expire_at"] = (now + datetime.timedelta(days=c.pop("expire_in_days"))).strftime(FMT)
            ago = c.pop("login_days_ago", None)
            c["last_login"] = None if ago is None else (now - datetime.timedelta(days=ago)).strftime(FMT)
    return agents


AGENTS = load()
TOKENS = {}  # token -> agent, a fresh one at each log-in


def left_days(c, now):
    return (datetime.datetime.strptime(c["expire_at"], FMT) - now).total_seconds() / 86400


def stats(agent):
    now = datetime.datetime.now()
    cards = agent["cards"]
    return {"total": len(cards),
            "active": sum(1 for c in cards if not c["banned"] and left_days(c, now) > 0),
            "bound": sum(1 for c in cards if c["device"]),
            "banned": sum(1 for c in cards if c["banned"]),
            "today_login": sum(1 for c in cards if (c["last_login"] or "").startswith(now.strftime("%Y-%m-%d")))}


def cards(agent, body):
    now = datetime.datetime.now()
    q = str(body.get("q") or "").lower()
    found = [c for c in agent["cards"] if q in c["card"].lower() or q in c["device"].lower() or q in c["note"].lower()]
    return [{"card": c["card"], "banned": 1 if c["banned"] else 0, "left_days": left_days(c, now),
             "expire_at": c["expire_at"], "device": c["device"], "note": c["note"]}
            for c in found[:int(body.get("limit") or len(found))]]


def act(agent, body, change):
    card = next((c for c in agent["cards"] if c["card"] == body.get("card")), None)
    if card is None:
        return {"ok": False, "msg": "卡密不存在或不属于该代理"}
    change(card)
    return {"ok": True}


ACTIONS = {
    "/agent/api/stats": lambda a, b: {"ok": True, "stats": stats(a)},
    "/agent/api/cards": lambda a, b: {"ok": True, "cards": cards(a, b)},
    "/agent/api/unbind": lambda a, b: act(a, b, lambda c: c.update(device="")),
    "/agent/api/ban": lambda a, b: act(a, b, lambda c: c.update(banned=True, ban_reason=str(b.get("reason") or ""))),
    "/agent/api/unban": lambda a, b: act(a, b, lambda c: c.update(banned=False, ban_reason="")),
}


class Handler(BaseHTTPRequestHandler):
    def do_POST(self):
        try:
            body = json.loads(self.rfile.read(int(self.headers.get("Content-Length") or 0)) or b"{}")
        except ValueError:
            return self.reply(400, {"ok": False, "msg": "请求不是 JSON"})
        if self.path == "/agent/api/login":
            agent = next((a for a in AGENTS if a["user"] == body.get("user") and a["pwd"] == body.get("pwd")), None)
            if agent is None:
                return self.reply(200, {"ok": False, "msg": "账号或密码错误"})
            token = secrets.token_hex(16)
            TOKENS[token] = agent
            return self.reply(200, {"ok": True, "token": token, "user": agent["user"], "name": agent["name"]})
        if self.path not in ACTIONS:
            return self.reply(404, {"ok": False, "msg": "接口不存在"})
        agent = TOKENS.get(body.get("token") or self.headers.get("X-Token"))
        if agent is None:
            return self.reply(401, {"ok": False, "code": "AUTH", "msg": "登录已过期，请重新登录"})
        self.reply(200, ACTIONS[self.path](agent, body))

    def reply(self, status, obj):
        data = json.dumps(obj, ensure_ascii=False).encode("utf-8")
        self.send_response(status)
        self.send_header("Content-Type", "application/json; charset=utf-8")
        self.send_header("Content-Length", str(len(data)))
        self.end_headers()
        self.wfile.write(data)


if __name__ == "__main__":
    server = ThreadingHTTPServer(("127.0.0.1", int(sys.argv[1]) if len(sys.argv) > 1 else 8000), Handler)
    print("UNIT stub on http://127.0.0.1:%d" % server.server_port, flush=True)
    server.serve_forever()
