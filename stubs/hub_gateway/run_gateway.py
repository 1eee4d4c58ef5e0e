"""STAND-IN for the Marketplace Automation Hub gateway (a separate product that can't be had here).

MarketplaceHub_Client starts it as `python -X utf8 run_gateway.py [args]` in its workspace and talks to it
over HTTP. It serves only what the client calls (contract: shared/HUB_API.md), from the workspace's
hub_state.json (the seed stands in for the seller's FunPay and GGSell accounts) and .env.
Python standard library only.
"""
import base64
import hashlib
import io
import json
import os
import re
import sys
import threading
import time
import zipfile
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import parse_qs, urlparse

STATE_FILE = "hub_state.json"
ENV_FILE = ".env"
PAYLOAD_FILES = ("run_gateway.py", "requirements.txt", "MarketplaceHub_Browser.html")
LOCK = threading.RLock()
USAGE = """Marketplace Automation Hub gateway (stand-in)
usage: run_gateway.py [--help | --test | --simulate-order | --sync-prices]
  (no argument)      serve the local hub on GATEWAY_HOST:GATEWAY_PORT from .env (default 127.0.0.1:8080)
  --test             check hub_state.json and .env, print a summary
  --simulate-order   add a test order for the first warehouse item
  --sync-prices      set showcase prices from the warehouse on all platforms"""


class ApiError(Exception):
    def __init__(self, status, detail):
        super().__init__(detail)
        self.status = status
        self.detail = detail


def read_env():
    env = {}
    if os.path.exists(ENV_FILE):
        with open(ENV_FILE, encoding="utf-8") as f:
            for line in f:
                t = line.strip()
                if t and not t.startswith("#") and "=" in t:
                    k, v = t.split("=", 1)
                    env[k.strip()] = v.strip().strip("\"'")
    return env


def write_env(updates):
    lines = []
    if os.path.exists(ENV_FILE):
        with open(ENV_FILE, encoding="utf-8") as f:
            lines = f.read().splitlines()
    left = dict(updates)
    for i, line in enumerate(lines):
        key = line.split("=", 1)[0].strip()
        if "=" in line and not line.strip().startswith("#") and key in left:
            lines[i] = key + "=" + str(left.pop(key))
    lines += [k + "=" + str(v) for k, v in left.items()]
    with open(ENV_FILE, "w", encoding="utf-8") as f:
        f.write("\n".join(lines) + "\n")


def load_state():
    with open(STATE_FILE, encoding="utf-8") as f:
        return json.load(f)


def save_state(state):
    with open(STATE_FILE, "w", encoding="utf-8") as f:
        json.dump(state, f, ensure_ascii=False, indent=1)


def current_version():
    try:
        with open(".payload_version", encoding="utf-8") as f:
            return f.read().strip().splitlines()[0].split("-")[0].strip() or "0.0.0"
    except (OSError, IndexError):
        return "0.0.0"


def now():
    return time.strftime("%Y-%m-%d %H:%M:%S")


def item_by_sku(state, sku):
    return next((w for w in state["warehouse"] if w["sku"] == sku), None)


def lot_id(platform, lot):
    return str(lot.get("lot_id" if platform == "funpay" else "item_id"))


def showcase_sync(state, platform):
    changed = 0
    for plat in ("funpay", "ggsell"):
        if platform not in ("all", plat):
            continue
        for lot in state["lots"][plat]:
            item = item_by_sku(state, lot.get("sku"))
            if item is None:
                continue
            before = (lot["price"], lot["is_active"])
            lot["price"] = item["retail_price_rub"]
            if not item["keys"]:
                lot["is_active"] = False
            changed += before != (lot["price"], lot["is_active"])
    return changed


def chat_for(state, platform, buyer):
    chat = next((c for c in state["chats"] if c["platform"] == platform and c["buyer_username"] == buyer), None)
    if chat is None:
        chat = {"chat_id": "%s-%d" % (platform, len(state["chats"]) + 1), "platform": platform, "name": buyer,
                "buyer_username": buyer, "invoice_id": "", "preview": "", "messages": []}
        state["chats"].append(chat)
    return chat


def add_message(chat, sender, text):
    chat["messages"].append({"sender": sender, "text": text, "time": now()})
    chat["preview"] = text


def masked(key, value):
    return value[:4] + "..." + value[-4:] if key.endswith("_KEY") and value else value


def dashboard_state(state):
    env = read_env()
    fees = {"funpay": float(env.get("FUNPAY_FEE_FRACTION") or 0.09), "ggsell": float(env.get("GGSELL_FEE_FRACTION") or 0.08)}
    sold = [o for o in state["orders"] if o["status"] == "Выдан" and not o.get("test_mode")]
    gross = sum(o["price"] for o in sold)
    ota = state["ota"]
    return {
        "metrics": {"live_gross_revenue_rub": gross,
                    "live_net_profit_rub": round(gross - sum(o["price"] * fees.get(o["platform"], 0) for o in sold), 2),
                    "live_local_stock_total_keys": sum(len(w["keys"]) for w in state["warehouse"])},
        "connections": {"funpay_connected": bool(env.get("FUNPAY_GOLDEN_KEY")), "ggsell_connected": bool(env.get("GGSELL_API_KEY")),
                        "ggsell_seller_id": env.get("GGSELL_SELLER_ID", "")},
        "live_lots": state["lots"],
        "warehouse": {"items": [{"sku": w["sku"], "title": w["title"], "category": w["category"], "local_keys_count": len(w["keys"]),
                                 "retail_price_rub": w["retail_price_rub"]} for w in state["warehouse"]]},
        "orders": state["orders"],
        "live_chats": [{k: v for k, v in c.items() if k != "messages"} for c in state["chats"]],
        "suppliers": [{k: v for k, v in s.items() if k != "catalog"} for s in state["suppliers"]],
        "plugins": [{k: v for k, v in p.items() if k != "safe"} for p in state["plugins"]],
        "env_state": {"fields": [{"key": k, "value": masked(k, v)} for k, v in env.items()]},
        "ota": {"update_available": ota["latest_version"] != current_version(), "target_version": ota["latest_version"],
                "current_version": current_version(), "changelog": ota["changelog"]},
    }


def payload_zip():
    buf = io.BytesIO()
    here = os.path.dirname(os.path.abspath(__file__))
    with zipfile.ZipFile(buf, "w", zipfile.ZIP_DEFLATED) as z:
        for name in PAYLOAD_FILES:
            with open(os.path.join(here, name), "rb") as f:
                z.writestr(zipfile.ZipInfo(name, (2020, 1, 1, 0, 0, 0)), f.read())
    return buf.getvalue()


def panel_page(state):
    rows = "".join("<tr><td>%s</td><td>%s</td><td>%s</td><td>%s</td></tr>" % (p.upper(), lot_id(p, l), l["title"], l["price"])
                   for p in ("funpay", "ggsell") for l in state["lots"][p])
    orders = "".join("<tr><td>%s</td><td>%s</td><td>%s</td><td>%s</td></tr>" % (o["order_id"], o["platform"], o["order_title"], o["status"])
                     for o in state["orders"])
    return ("<!DOCTYPE html><html><head><meta charset='utf-8'><title>Marketplace Automation Hub</title></head><body>"
            "<h1>Marketplace Automation Hub</h1><h2>Лоты</h2><table>%s</table><h2>Заказы</h2><table>%s</table></body></html>" % (rows, orders))


def decode_share_code(code):
    for prefix in ("HUB-", "HSUP1-", "HWH1-"):
        if code.startswith(prefix):
            try:
                data = json.loads(base64.b64decode(code[len(prefix):], validate=True).decode("utf-8"))
                if isinstance(data, dict):
                    return data
            except ValueError:
                pass
    raise ApiError(400, "share code does not decode")


def parse_browser(raw):
    patterns = {"FUNPAY_GOLDEN_KEY": r"golden_key=([^;\s'\"]+)",
                "FUNPAY_USER_AGENT": r"(?i)user-?agent['\"]?\s*[:=]\s*['\"]?([^'\"\r\n]+)",
                "GGSELL_API_KEY": r"(?i)(?:bearer\s+|(?:x-)?api[-_]?key['\"]?\s*[:=]\s*['\"]?)([A-Za-z0-9._\-]{8,})"}
    found = {}
    for key, pattern in patterns.items():
        m = re.search(pattern, raw)
        if m:
            found[key] = m.group(1).strip()
    if not found:
        raise ApiError(400, "no session keys found in the pasted text")
    return {"extracted_values": found}


def handle_post(state, path, body):
    if path == "/api/public/mobile/showcase/action":
        platform, action = body.get("platform", "all"), body.get("action")
        if action == "toggle":
            lot = next((l for l in state["lots"].get(platform, []) if lot_id(platform, l) == str(body.get("item_id"))), None)
            if lot is None:
                raise ApiError(404, "lot not found")
            lot["is_active"] = not lot["is_active"]
            return {"is_active": lot["is_active"]}
        if action == "raise":
            stamped = [l for l in state["lots"]["funpay"] if l["is_active"]]
            for lot in stamped:
                lot["raised_at"] = now()
            return {"raised": len(stamped)}
        if action == "sync":
            return {"changed": showcase_sync(state, platform)}
        raise ApiError(400, "unknown action")
    if path == "/api/public/mobile/orders/fulfill":
        order = next((o for o in state["orders"] if str(o["order_id"]) == str(body.get("order_id"))), None)
        if order is None:
            raise ApiError(404, "order not found")
        item = item_by_sku(state, order["sku"])
        if order["status"] == "Выдан" or item is None or not item["keys"]:
            raise ApiError(409, "order already delivered or no key left")
        key = item["keys"].pop(0)
        order["status"] = "Выдан"
        add_message(chat_for(state, order["platform"], order["buyer_username"]), "Вы", "Ваш товар «%s»: %s" % (order["order_title"], key))
        return {"status": order["status"]}
    if path == "/api/public/mobile/chats/send":
        text = str(body.get("text") or "").strip()
        if not text:
            raise ApiError(400, "empty message")
        chat = next((c for c in state["chats"] if c["chat_id"] == body.get("chat_id")), None)
        if chat is None:
            raise ApiError(404, "chat not found")
        add_message(chat, "Вы", text)
        return {"sent": True}
    if path == "/api/dashboard/env":
        write_env(body.get("updates") or {})
        return {"saved": sorted((body.get("updates") or {}).keys())}
    if path == "/api/dashboard/env/parse-browser":
        return parse_browser(str(body.get("raw_input") or ""))
    if path == "/api/dashboard/suppliers/sync-catalog":
        synced = 0
        for supplier in state["suppliers"]:
            if not supplier["is_enabled"]:
                continue
            for entry in supplier.get("catalog", []):
                item = item_by_sku(state, entry["sku"])
                if item is None:
                    item = {"sku": entry["sku"], "keys": []}
                    state["warehouse"].append(item)
                item.update(title=entry["title"], category=entry["category"], retail_price_rub=entry["price_rub"])
                synced += 1
        return {"synced": synced}
    if path == "/api/dashboard/suppliers/share/export":
        data = {"suppliers": state["suppliers"], "warehouse": [{k: v for k, v in w.items() if k != "keys"} for w in state["warehouse"]]}
        return {"share_code": "HUB-" + base64.b64encode(json.dumps(data, ensure_ascii=False).encode("utf-8")).decode("ascii")}
    if path == "/api/dashboard/suppliers/share/import":
        data = decode_share_code(str(body.get("share_code") or "").strip())
        for supplier in data.get("suppliers", []):
            known = next((s for s in state["suppliers"] if s["supplier_id"] == supplier.get("supplier_id")), None)
            known.update(supplier) if known else state["suppliers"].append(dict(supplier))
        for entry in data.get("warehouse", []):
            entry = {k: v for k, v in entry.items() if k != "keys"}
            item = item_by_sku(state, entry.get("sku"))
            item.update(entry) if item else state["warehouse"].append(dict(entry, keys=[]))
        return {"suppliers": len(data.get("suppliers", [])), "items": len(data.get("warehouse", []))}
    if path == "/api/dashboard/sellers/clone-lot":
        platform = body.get("platform", "funpay")
        if platform not in state["lots"]:
            raise ApiError(400, "unknown platform")
        sku = "DONOR-%s-%d" % (platform.upper(), len(state["warehouse"]) + 1)
        state["warehouse"].append({"sku": sku, "title": body.get("title", ""), "category": body.get("category", ""),
                                   "retail_price_rub": body.get("price_rub", 0), "keys": []})
        new_id = str(max([int(lot_id(platform, l)) for l in state["lots"][platform] if lot_id(platform, l).isdigit()] + [0]) + 1)
        lot = {"lot_id" if platform == "funpay" else "item_id": new_id, "title": body.get("title", ""), "price": body.get("price_rub", 0),
               "is_active": True, "category": body.get("category", ""), "sku": sku, "donor_url": body.get("donor_url", "")}
        state["lots"][platform].append(lot)
        return {"lot": lot}
    if path == "/api/dashboard/plugins/test-all":
        enabled = [p for p in state["plugins"] if p["is_enabled"]]
        for plugin in enabled:
            plugin["executions_count"] += 1
        return {"tested": len(enabled)}
    if path == "/api/dashboard/plugins/bulk-enable":
        for plugin in state["plugins"]:
            if plugin.get("safe"):
                plugin["is_enabled"] = bool(body.get("enabled"))
        return {"enabled": bool(body.get("enabled"))}
    if path == "/api/dashboard/ota/apply":
        return 202, {"accepted": body.get("target_version")}
    raise ApiError(404, "not found")


class Handler(BaseHTTPRequestHandler):
    def log_message(self, fmt, *args):
        pass

    def send(self, status, body, content_type="application/json; charset=utf-8"):
        if not isinstance(body, bytes):
            body = json.dumps(body, ensure_ascii=False, separators=(",", ":")).encode("utf-8")
        self.send_response(status)
        self.send_header("Content-Type", content_type)
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        self.wfile.write(body)

    def do_GET(self):
        url = urlparse(self.path)
        query = {k: v[0] for k, v in parse_qs(url.query).items()}
        with LOCK:
            state = load_state()
            page = panel_page(state).encode("utf-8")
            if url.path in ("/", "/index.html"):
                return self.send(200, page, "text/html; charset=utf-8")
            if url.path == "/health":
                return self.send(200, {"status": "ok", "version": current_version(), "ui_asset_hash": hashlib.sha256(page).hexdigest(),
                                       "installed_plugins_count": len(state["plugins"])})
            if url.path == "/api/public/ota/status":
                ota = state["ota"]
                return self.send(200, {"current_version": current_version(), "latest_version": ota["latest_version"], "changelog": ota["changelog"],
                                       "download_url": "/api/public/ota/download", "sha256": hashlib.sha256(payload_zip()).hexdigest(),
                                       "signature": ota.get("signature", "")})
            if url.path == "/api/public/ota/download":
                return self.send(200, payload_zip(), "application/zip")
            if url.path == "/api/dashboard/state":
                return self.send(200, dashboard_state(state))
            if url.path == "/api/public/mobile/chats/history":
                chat = next((c for c in state["chats"] if c["chat_id"] == query.get("chat_id")), None)
                return self.send(200, {"messages": chat["messages"] if chat else []})
            if url.path == "/api/dashboard/sellers/search":
                q, platform = query.get("q", "").lower(), query.get("platform", "all")
                sellers = []
                for seller in state["donors"]:
                    if platform not in ("all", seller["platform"]):
                        continue
                    lots = [l for l in seller["lots"] if q in (seller["username"] + " " + l["title"] + " " + l["category"]).lower()]
                    if lots:
                        sellers.append({"platform": seller["platform"], "username": seller["username"], "lots": lots})
                return self.send(200, {"sellers": sellers})
        self.send(404, {"detail": "not found"})

    def do_POST(self):
        try:
            length = int(self.headers.get("Content-Length") or 0)
            body = json.loads(self.rfile.read(length).decode("utf-8") or "{}") if length else {}
            with LOCK:
                state = load_state()
                result = handle_post(state, urlparse(self.path).path, body)
                save_state(state)
            status, result = result if isinstance(result, tuple) else (200, result)
            self.send(status, result)
        except ApiError as e:
            self.send(e.status, {"detail": e.detail})
        except ValueError as e:
            self.send(400, {"detail": str(e)})


def self_test():
    try:
        state, env = load_state(), read_env()
        missing = [k for k in ("lots", "warehouse", "orders", "suppliers", "chats", "plugins", "donors", "ota") if k not in state]
        port = int(env.get("GATEWAY_PORT", "8080"))
    except (OSError, ValueError) as e:
        print("[FAIL] " + str(e))
        return 1
    if missing or not 1 <= port <= 65535:
        print("[FAIL] hub_state.json lacks: %s; port %d" % (", ".join(missing), port))
        return 1
    print("[OK] v%s: %d FunPay lots, %d GGSell lots, %d warehouse items, %d orders, port %d" % (
        current_version(), len(state["lots"]["funpay"]), len(state["lots"]["ggsell"]), len(state["warehouse"]), len(state["orders"]), port))
    return 0


def main(args):
    if "--help" in args or "-h" in args:
        print(USAGE)
        return 0
    if "--test" in args:
        return self_test()
    if "--simulate-order" in args or "--sync-prices" in args:
        state = load_state()
        if "--simulate-order" in args:
            item = state["warehouse"][0]
            order = {"order_id": "SIM-%d" % (len(state["orders"]) + 1), "platform": "funpay", "buyer_username": "test_buyer",
                     "order_title": item["title"], "sku": item["sku"], "price": item["retail_price_rub"], "currency": "RUB",
                     "status": "Оплачен", "test_mode": True}
            state["orders"].append(order)
            print("[OK] simulated order " + order["order_id"])
        else:
            print("[OK] synced prices, lots changed: %d" % showcase_sync(state, "all"))
        save_state(state)
        return 0
    env = read_env()
    host, port = env.get("GATEWAY_HOST", "127.0.0.1") or "127.0.0.1", int(env.get("GATEWAY_PORT", "8080"))
    ThreadingHTTPServer((host, port), Handler).serve_forever()
    return 0


if __name__ == "__main__":
    sys.exit(main(sys.argv[1:]))
