#!/usr/bin/env python3
"""Stand-in for ws_boot.py, the EvteTo trading engine, and for the brokers it trades on
(IQ Option, Bullex, CasaTrader, Quotex, Binomo, Pocket Option), which can't be had here.

Standard library only; no network. The "broker" is simulated here: logins are checked against the
credentials saved in ~/.evteto/.env, the market is a seeded random walk per asset (each candle's
step is drawn from a generator seeded with the seed, the asset and the candle index, so every
process sees the same prices), orders are kept in ~/.evteto/stub_broker.json and settled from the
simulated price at expiry.

Modes (PythonProcessBridge starts them):
  ws_boot.py --broker iq --account DEMO                trade until the day's goal or stop
  ws_boot.py --broker iq --account DEMO --login-test   log in only and print the verdict
  ws_boot.py --broker iq --account DEMO --recover      settle OPEN rows by order id
  ws_boot.py --mcp-test                                check the saved IQ Option MCP token
Output lines the bridge reads: "LOGIN OK ...", "LOGIN NÃO ACEITO [kind] text",
">>> CODIGO_PEDIDO text" (then a code is read from stdin), ">>> TRADING_LIMIT {json}",
">>> SEQUENCE <broker>", ">>> SEQUENCE_END text", "RECUPERACAO OK|PENDENTE ...", "MCP OK|FALHOU ...".
A broker asks for a verification code when .env has <PREFIX>_2FA=1 (IQ_2FA, BULLEX_2FA, ...);
the code it "e-mails" is appended to ~/.evteto/stub_broker_inbox.txt.
Settings: EVTETO_STUB_PACE = seconds one simulated M1 candle lasts (default 60);
EVTETO_STUB_SEED = market seed.
"""
import argparse
import json
import math
import os
import queue
import random
import re
import sys
import threading
import time
from datetime import date, datetime

ROOT = os.path.join(os.path.expanduser("~"), ".evteto")
PACE = float(os.environ.get("EVTETO_STUB_PACE") or 60)
SEED = os.environ.get("EVTETO_STUB_SEED") or "evteto"
VOL = 0.0004          # log-volatility of one candle
MIN_CONF = 0.55       # the rule enters only with at least this confidence
# key: (trades file key, label, e-mail keys, password keys) as LocalPrefsStore/SettingsPage write them
BROKERS = {
    "iq_option": ("iq", "IQ Option", ["IQ_EMAIL"], ["IQ_PASSWORD"]),
    "bullex": ("bullex", "Bullex", ["BULLEX_EMAIL", "BULLUX_EMAIL"], ["BULLEX_PASSWORD", "BULLUX_PASS"]),
    "casatrader": ("casatrader", "CasaTrader", ["CASATRADER_EMAIL"], ["CASATRADER_PASS"]),
    "quotex": ("quotex", "Quotex", ["QUOTEX_EMAIL"], ["QUOTEX_PASS"]),
    "binomo": ("binomo", "Binomo", ["BINOMO_EMAIL"], ["BINOMO_PASS"]),
    "pocketoption": ("pocketoption", "Pocket Option", ["POCKET_EMAIL"], ["POCKET_PASS"]),
}
ALIASES = {"iq": "iq_option", "iqoption": "iq_option", "casa": "casatrader", "casa_trader": "casatrader",
           "bullux": "bullex", "pocket": "pocketoption", "pocket_option": "pocketoption"}
# The engine's fact codes (fatos_favor/fatos_contra) and the words its own reason text uses for them.
FATOS = {"perto_suporte": "preco perto do suporte", "perto_resistencia": "preco perto da resistencia",
         "meio_faixa": "preco no meio do range", "tendencia_alta": "tendencia de alta", "tendencia_baixa": "tendencia de baixa",
         "momento_contra": "momento contra", "faixa_estreita": "range estreito", "sem_direcao": "mercado sem direcao clara"}
PAIRS = {"EURUSD": 1.0850, "GBPUSD": 1.2650, "USDJPY": 151.20, "AUDUSD": 0.6580, "EURJPY": 163.40, "USDCAD": 1.3620}


def say(text):
    print(text, flush=True)


def path(name):
    return os.path.join(ROOT, name)


def read_json(p, default):
    try:
        with open(p, encoding="utf-8") as f:
            return json.load(f)
    except (OSError, ValueError):
        return default


def write_json(p, obj):
    os.makedirs(os.path.dirname(p), exist_ok=True)
    tmp = f"{p}.{os.getpid()}.tmp"
    with open(tmp, "w", encoding="utf-8") as f:
        json.dump(obj, f, ensure_ascii=False)
    os.replace(tmp, p)


def read_env(name=".env"):
    env = {}
    try:
        with open(path(name), encoding="utf-8-sig") as f:
            for line in f:
                key, sep, value = line.strip().partition("=")
                if sep and key and not key.startswith("#"):
                    env.setdefault(key.strip().upper(), value.strip().strip('"').strip("'"))
    except OSError:
        pass
    return env


def canon(broker):
    """The broker's key, or None for an unknown one."""
    b = (broker or "").strip().lower()
    b = ALIASES.get(b, b)
    return b if b in BROKERS else None


def norm(broker):
    b = canon(broker)
    if b is None:
        raise SystemExit(f"ERRO: corretora desconhecida: {broker}")
    return b


def today():
    return date.today().isoformat()


# ---- simulated market ---------------------------------------------------------------------------
class Market:
    """Price S(k) at the start of candle k = floor(t / PACE); anchored in the broker state."""

    def __init__(self, state):
        self.anchors = state.setdefault("market", {})

    def step(self, asset, k):
        return random.Random(f"{SEED}:{asset}:{k}").gauss(0.0, 1.0)

    def price(self, asset, k):
        a = self.anchors.get(asset)
        if not a or a[2] != PACE or abs(k - a[0]) > 100000:
            a = [k, PAIRS[asset.replace("-OTC", "")], PACE]
        k0, p = a[0], a[1]
        while k0 < k:
            p *= math.exp(VOL * self.step(asset, k0))
            k0 += 1
        while k0 > k:
            k0 -= 1
            p /= math.exp(VOL * self.step(asset, k0))
        self.anchors[asset] = [k, p, PACE]
        return p

    def candle(self, asset, k):
        o, c = self.price(asset, k), self.price(asset, k + 1)
        r = random.Random(f"{SEED}:{asset}:{k}:hl")
        return [o, max(o, c) * (1 + VOL * 0.5 * abs(r.gauss(0, 1))), min(o, c) * (1 - VOL * 0.5 * abs(r.gauss(0, 1))), c]

    def at(self, asset, t):
        """Price inside a candle: the line between its open and close plus a little noise."""
        k = int(t // PACE)
        f = t / PACE - k
        o, c = self.price(asset, k), self.price(asset, k + 1)
        return o + (c - o) * f + o * VOL * 0.3 * math.sin(math.pi * f) * random.Random(f"{SEED}:{asset}:{t:.2f}").gauss(0, 1)


def stamp(t):
    return datetime.fromtimestamp(t).strftime("%Y-%m-%d %H:%M:%S")


# ---- broker accounts and login ------------------------------------------------------------------
def account_of(state, broker, account):
    acc = state.setdefault("accounts", {}).setdefault(f"{broker}:{account}", {"balance": 10000.0 if account == "DEMO" else 500.0})
    if acc.get("day") != today():
        acc.update(day=today(), day_start=acc["balance"], peak=0.0)
    return acc


def read_code(timeout):
    q = queue.Queue()
    threading.Thread(target=lambda: q.put(sys.stdin.readline()), daemon=True).start()
    try:
        return q.get(timeout=timeout).strip()
    except queue.Empty:
        return ""


def login(broker):
    """None when the broker accepts the login, else (kind, message)."""
    env = read_env()
    _, label, email_keys, pass_keys = BROKERS[broker]
    email = next((env[k] for k in email_keys if env.get(k)), "")
    pwd = next((env[k] for k in pass_keys if env.get(k)), "")
    if broker == "pocketoption" and '"session"' in env.get("POCKET_SSID", ""):
        return None
    if not email or not pwd:
        return "sem_login", f"Nenhum login da {label} salvo neste computador."
    if "@" not in email or len(pwd) < 6:
        return "senha", f"A {label} recusou o e-mail ou a senha."
    if env.get(email_keys[0].replace("_EMAIL", "_2FA")) == "1":
        code = f"{random.SystemRandom().randrange(1000000):06d}"
        with open(path("stub_broker_inbox.txt"), "a", encoding="utf-8") as f:
            f.write(f"{stamp(time.time())} {label} -> {email}: seu código de verificação é {code}\n")
        say(f">>> CODIGO_PEDIDO A {label} mandou um código de verificação para {email}. Digite o código.")
        if read_code(120) != code:
            return "verificacao", f"A {label} pediu a confirmação por código e ela não foi concluída."
    return None


def do_login(broker, account, state):
    failure = login(broker)
    if failure:
        say(f"LOGIN NÃO ACEITO [{failure[0]}] {failure[1]}")
        return False
    say(f"LOGIN OK {BROKERS[broker][1]} {account} saldo {account_of(state, broker, account)['balance']:.2f}")
    return True


# ---- orders -------------------------------------------------------------------------------------
def trades_path(broker):
    return path(f"ws_live_trades_{BROKERS[broker][0]}.json")


def risk_path(broker, account):
    return path(os.path.join("daily_risk", f"{broker}_{account}.json"))


def trace_path(order):
    return path(f"price_trace_{BROKERS[order['broker']][0]}_{order['id']}.json")


def save_row(broker, row):
    """Adds or replaces (by order id) the row in the broker's live trades and the decision log."""
    p = trades_path(broker)
    data = read_json(p, {})
    trades = [r for r in data.get("trades", []) if r.get("order_id") != row["order_id"]] + [row]
    write_json(p, {"trades": trades[-200:], "updated": time.time()})
    log = read_json(path("ws_trade_decisions.json"), [])
    log = [r for r in log if isinstance(r, dict) and r.get("order_id") != row["order_id"]]
    log.append(dict(row, asset=row["ativo"], direcao=row["dir"], expiry_minutes=row["exp_min"]))
    write_json(path("ws_trade_decisions.json"), log[-300:])


def settle(state, market, order, row):
    """Settles an expired order from the price at expiry, credits the account and updates the row."""
    close = market.price(order["asset"], order["close_k"])
    up = close > order["open_price"]
    if close == order["open_price"]:
        status, res = "tie", 0.0
    elif up == (order["dir"] == "CALL"):
        status, res = "win", round(order["stake"] * order["payout"], 2)
    else:
        status, res = "loss", -order["stake"]
    order["result"] = res
    account_of(state, order["broker"], order["account"])["balance"] += res
    row.update(status=status, resultado=res)
    # ANALISE POS-OPERACAO: how the price went while the trade was open.
    pts = [p["price"] for p in read_json(trace_path(order), {}).get("points", [])] or [close]
    sign = 1 if order["dir"] == "CALL" else -1
    moves = [sign * (p - order["open_price"]) for p in pts]
    span = order["open_price"] * VOL  # one typical candle
    good = sum(m > 0 for m in moves) * 100 // len(moves)
    path_txt = "foi a favor desde o inicio" if min(moves) >= 0 else "foi contra desde o inicio" if max(moves) <= 0 else \
        "foi a favor so no comeco" if moves[0] > 0 and moves[-1] <= 0 else "comecou contra e virou"
    row["motivo_ia"] += (f" || ANALISE POS-OPERACAO: Durante a operacao o preco {path_txt}: ficou {good}% do tempo no lucro, "
                         f"chegou a +{max(moves) / span:.1f} vela a favor e -{max(-min(moves), 0) / span:.1f} contra")


def decide(market, asset, k):
    """A small decision tree on the last 30 candles: mean reversion near support/resistance,
    momentum in between."""
    velas = [market.candle(asset, i) for i in range(k - 30, k)]
    closes = [v[3] for v in velas]
    sup, res = min(v[2] for v in velas[-20:]), max(v[1] for v in velas[-20:])
    span = max(res - sup, 1e-12)
    pos = (closes[-1] - sup) / span
    mom = (closes[-1] - closes[-6]) / span
    score = 1.6 * (0.5 - pos) + 1.2 * mom
    pu = 1 / (1 + math.exp(-2.5 * score))
    n = max(0.05, 0.25 - 0.2 * abs(score))
    probs = {"U": round((1 - n) * pu, 6), "D": round((1 - n) * (1 - pu), 6)}
    probs["N"] = round(1 - probs["U"] - probs["D"], 6)
    direction = "CALL" if probs["U"] >= probs["D"] else "PUT"
    conf = max(probs["U"], probs["D"]) / (probs["U"] + probs["D"])
    zone = "near_support" if pos < 0.25 else "near_resistance" if pos > 0.75 else "inside"
    trend = "up" if closes[-1] > closes[-20] else "down"
    path_ = [{"feature": "channel_position_20", "value": round(pos, 4), "threshold": 0.5, "operator": "<=" if pos <= 0.5 else ">"},
             {"feature": "trend_5", "value": round(mom, 4), "threshold": 0.0, "operator": "<=" if mom <= 0 else ">"}]
    # Fact codes, as the app's TraderTerms reads them.
    favor = [{"near_support": "perto_suporte", "near_resistance": "perto_resistencia"}.get(zone, "meio_faixa"),
             f"tendencia_{'alta' if trend == 'up' else 'baixa'}"]
    contra = ["momento_contra" if (mom > 0) != (direction == "CALL") else "faixa_estreita" if span < closes[-1] * VOL * 3 else "sem_direcao"]
    layers = sum([(0.5 - pos > 0) == (direction == "CALL"), (mom > 0) == (direction == "CALL"), (trend == "up") == (direction == "CALL")])
    return {
        "velas": velas, "support": sup, "resistance": res, "zone": zone, "trend": trend, "probs": probs,
        "direction": direction, "conf": conf, "path": path_, "favor": favor, "contra": contra, "layers": layers,
        "late": round(abs(mom), 4), "chop": round(1 - abs(score), 4), "reversal": round(abs(0.5 - pos) * 2, 4),
    }


def assets_for(prefs):
    mode = str(prefs.get("maestro_mercados") or "ambos").lower()
    plain = list(PAIRS)
    return plain if mode == "op" else [a + "-OTC" for a in plain] if mode == "otc" else plain + [a + "-OTC" for a in plain]


def record_candles(market, assets, k_from, k_to):
    """Appends the finished M1 candles to ~/.evteto/candles/<ASSET>.csv (read by the own-model trainer)."""
    os.makedirs(path("candles"), exist_ok=True)
    for a in assets:
        p = path(os.path.join("candles", f"{a}.csv"))
        new = not os.path.exists(p)
        with open(p, "a", encoding="utf-8") as f:
            if new:
                f.write("time,open,high,low,close\n")
            for k in range(max(k_from, k_to - 300), k_to):
                o, h, l, c = market.candle(a, k)
                f.write(f"{stamp(k * PACE)},{o:.6f},{h:.6f},{l:.6f},{c:.6f}\n")


def stake_for(balance, prefs, conf):
    mode = prefs.get("stake_mode") or "masaniello"
    if mode == "fixed":
        pct = float(prefs.get("fixed_stake_percent") or 0.5)
    elif mode == "masaniello":
        pct = float(prefs.get("masa_capital_pct") or 5.0) / max(2, int(prefs.get("masa_ops") or 10))
    else:
        pct = 0.5 + (conf - 0.5) * 2
    return round(max(1.0, balance * pct / 100), 2)


def write_status(broker, phase, marker):
    write_json(path("bot_runtime_status.json"), {"phase": phase, "broker": broker, "pid": os.getpid(), "last_marker": marker,
                                                 "engine": "ws_boot (stand-in)", "model": "live_context_tree_v1"})


def write_account(broker, acc):
    now = time.time()
    write_json(path("account_status.json"), {"broker": broker, "pid": os.getpid(), "balance": round(acc["balance"], 2),
                                             "ts": now, "broker_server_ts": now, "clock_skew_sec": 0.0})


def blocked_today(broker, account):
    risk = read_json(risk_path(broker, account), {})
    return risk if risk.get("blocked") and risk.get("day") == today() else None


def wait_until(t):
    time.sleep(max(0.0, t - time.time()))


def trade_on(broker, account, prefs):
    """Logs in and trades on one broker until the day's goal or stop; returns False on login failure."""
    fk, label = BROKERS[broker][0], BROKERS[broker][1]
    write_status(broker, "connecting", f"Conectando à {label}...")
    time.sleep(min(1.0, PACE / 10))
    state = read_json(path("stub_broker.json"), {})
    if not do_login(broker, account, state):
        write_status(broker, "error", "Login não aceito")
        return False
    write_json(path("stub_broker.json"), state)
    write_status(broker, "connected", f"Conectado à {label} ({account})")
    goal_pct = float(prefs.get("trading_goal_percent") or 1.5)
    stop_pct = float(prefs.get("trading_stop_loss_percent") or 3.5)
    assets = assets_for(prefs)
    recorded = int(time.time() // PACE)
    while True:
        state = read_json(path("stub_broker.json"), {})
        market, acc = Market(state), account_of(state, broker, account)
        write_account(broker, acc)
        pnl = acc["balance"] - acc["day_start"]
        acc["peak"] = max(acc["peak"], pnl)
        goal, stop = acc["day_start"] * goal_pct / 100, acc["day_start"] * stop_pct / 100
        # Protection: the day had passed half the goal and has given back half of its best.
        protect = acc["peak"] >= goal / 2 and 0 < pnl <= acc["peak"] / 2
        if pnl >= goal or pnl <= -stop or protect:
            kind = "loss" if pnl < 0 else "gain"
            notice = {"kind": kind, "profit": round(pnl, 2), "pnl_percent": round(pnl / acc["day_start"] * 100, 4)}
            if protect and pnl < goal:
                notice["reason"] = "protecao"
            write_json(risk_path(broker, account), {
                "broker": broker, "account": account, "blocked": True, "kind": kind, "day": today(), "notice": notice,
                "baseline": acc["day_start"], "profit": notice["profit"], "pnl_percent": notice["pnl_percent"]})
            write_json(path("stub_broker.json"), state)
            write_status(broker, "idle", "Limite do dia atingido")
            say(">>> TRADING_LIMIT " + json.dumps(notice))
            return True
        k = int(time.time() // PACE) + 1
        wait_until(k * PACE)
        record_candles(market, assets, recorded, k)
        recorded = k
        asset = assets[k % len(assets)]
        d = decide(market, asset, k)
        if d["conf"] < MIN_CONF:
            write_json(path("stub_broker.json"), state)
            continue
        exp_min = 1
        order = {"id": int(time.time() * 1000) % 10 ** 11, "broker": broker, "account": account, "asset": asset,
                 "dir": d["direction"], "stake": stake_for(acc["balance"], prefs, d["conf"]),
                 "payout": 0.85 if asset.endswith("-OTC") else 0.87, "open_k": k, "close_k": k + exp_min,
                 "open_price": market.price(asset, k), "close_ts": (k + exp_min) * PACE}
        state.setdefault("orders", {})[str(order["id"])] = order
        state["orders"] = {i: o for i, o in state["orders"].items() if o["close_ts"] > time.time() - 86400}
        write_json(path("stub_broker.json"), state)
        now = time.time()
        done = [r for r in read_json(trades_path(broker), {}).get("trades", []) if r.get("ativo") == asset]
        wins, losses = sum(r.get("status") == "win" for r in done), sum(r.get("status") == "loss" for r in done)
        conf = round(d["conf"], 4)
        row = {
            "ts": now, "time": stamp(now), "ativo": asset, "dir": d["direction"], "status": "entry", "stake": order["stake"],
            "brain_score": conf, "p_dir": conf, "confidence": conf,
            "soft_rank": conf, "ranking_pwin": conf, "exp_min": exp_min,
            "expiry_ts": order["close_ts"], "clock_skew_sec": 0.0, "order_id": order["id"],
            "decision_id": f"{fk}-{order['id']}", "broker": fk,
            "entry_candles": [{"time": stamp((k - 5 + i) * PACE), "open": v[0], "high": v[1], "low": v[2], "close": v[3]}
                              for i, v in enumerate(d["velas"][-5:])],
            "direction_probabilities": d["probs"],
            "live_alignment": {
                "model": "live_context_tree_v1", "ready": True, "action": "ENTER", "direction": d["direction"],
                "direction_probabilities": d["probs"], "samples": 30, "support": d["support"], "resistance": d["resistance"],
                "zone": d["zone"], "trend": d["trend"], "decision_path": d["path"], "trend_direction": d["trend"],
                "late_entry_score": d["late"], "chop_score": d["chop"], "reversal_score": d["reversal"],
                "momentum_quality_score": round(1 - d["chop"], 4), "breakout_confirmation": 0.0,
                "final_confidence": conf, "no_trade_reason": None, "expiry_minutes": exp_min,
                "horizon_selection": {"action": "ENTER", "target_candle": 1, "direction": d["direction"],
                                      "probability": conf}},
            "motivo_ia": (f"DECISAO FINAL: {d['direction']} | {d['layers']}/3 camadas a favor ({d['layers'] * 100 // 3}%) "
                          f"|| a favor: {', '.join(FATOS[f] for f in d['favor'])} || contra: {', '.join(FATOS[f] for f in d['contra'])} || expiracao {exp_min} min"),
            "grafico_ia": {"velas": d["velas"], "suporte": d["support"], "resistencia": d["resistance"],
                           "zonas": [{"preco": d["support"], "tipo": "suporte", "rotulo": "suporte 20 velas"},
                                     {"preco": d["resistance"], "tipo": "resistencia", "rotulo": "resistência 20 velas"}]},
            "fatos_favor": d["favor"], "fatos_contra": d["contra"], "support": wins, "decision_mode": "arvore",
            "ai_wins": wins, "ai_losses": losses,
        }
        save_row(broker, row)
        # Price trace while the order is open, six points per candle.
        trace = {"entry_price": order["open_price"], "points": []}
        t = k * PACE
        while t < order["close_ts"]:
            t = min(t + PACE / 6, order["close_ts"])
            wait_until(t)
            trace["points"].append({"price": market.at(asset, t), "ts": t})
            write_json(trace_path(order), trace)
        state = read_json(path("stub_broker.json"), {})
        market = Market(state)
        settle(state, market, state["orders"][str(order["id"])], row)
        write_json(path("stub_broker.json"), state)
        save_row(broker, row)


def next_unblocked(order, broker, account):
    rest = order[order.index(broker) + 1:] if broker in order else order
    return next((b for b in rest if not blocked_today(b, account)), None)


def run(broker, account):
    with open(path("ws_boot.pid"), "w") as f:
        f.write(str(os.getpid()))
    try:
        prefs = read_json(path("preferences.json"), {})
        order = []
        for b in prefs.get("auto_broker_rotation_order") or []:
            b = canon(str(b))
            if b and b not in order:
                order.append(b)
        auto = prefs.get("auto_broker_rotation_enabled") is True and str(prefs.get("auto_broker_rotation_mode")).lower() == "auto"
        if auto:
            say(f">>> SEQUENCE {broker}")
        while True:
            notice = blocked_today(broker, account)
            if notice:
                say(">>> TRADING_LIMIT " + json.dumps(notice.get("notice") or {}))
            elif not trade_on(broker, account, prefs):
                return 2
            if not auto:
                return 0
            broker = next_unblocked(order, broker, account)
            if broker is None:
                say(">>> SEQUENCE_END Sequência concluída: todas as corretoras da rotação atingiram o limite de hoje.")
                return 0
            say(f">>> SEQUENCE {broker}")
    finally:
        try:
            with open(path("ws_boot.pid")) as f:
                if f.read().strip() == str(os.getpid()):
                    os.remove(path("ws_boot.pid"))
        except OSError:
            pass


def recover(broker, account):
    state = read_json(path("stub_broker.json"), {})
    market = Market(state)
    data = read_json(trades_path(broker), {})
    settled = pending = 0
    for row in data.get("trades", []):
        if row.get("status") != "entry" or row.get("resultado") is not None:
            continue
        order = state.get("orders", {}).get(str(row.get("order_id")))
        if order is None:
            row["status"] = "sem_resultado"
        elif "result" in order:
            row.update(status="win" if order["result"] > 0 else "loss" if order["result"] < 0 else "tie", resultado=order["result"])
        elif time.time() < order["close_ts"]:
            pending += 1
            continue
        else:
            settle(state, market, order, row)
        settled += 1
        save_row(broker, row)
    write_json(path("stub_broker.json"), state)
    say(f"RECUPERACAO OK {settled} resultado(s) confirmado(s)" if pending == 0
        else f"RECUPERACAO PENDENTE {pending} operação(ões) ainda abertas na corretora")
    return 0 if pending == 0 else 1


def mcp_test():
    token = read_env("iq_mcp_token.env").get("IQ_MCP_TOKEN") or read_env().get("IQ_MCP_TOKEN") or ""
    if not token:
        say("MCP FALHOU nenhum token salvo")
        return 1
    if not re.fullmatch(r"[A-Za-z0-9._~+/=-]{20,}", token):
        say("MCP FALHOU o token não tem o formato de um token do IQ Option MCP")
        return 1
    say("MCP OK token aceito")
    return 0


def main():
    ap = argparse.ArgumentParser()
    ap.add_argument("--broker", default="iq")
    ap.add_argument("--account", default="DEMO")
    ap.add_argument("--login-test", action="store_true")
    ap.add_argument("--recover", action="store_true")
    ap.add_argument("--mcp-test", action="store_true")
    a = ap.parse_args()
    os.makedirs(ROOT, exist_ok=True)
    if a.mcp_test:
        return mcp_test()
    broker, account = norm(a.broker), "REAL" if a.account.upper() in ("REAL", "LIVE") else "DEMO"
    if a.recover:
        return recover(broker, account)
    if a.login_test:
        state = read_json(path("stub_broker.json"), {})
        ok = do_login(broker, account, state)
        write_json(path("stub_broker.json"), state)
        return 0 if ok else 2
    return run(broker, account)


if __name__ == "__main__":
    sys.stdout.reconfigure(encoding="utf-8")
    sys.exit(main())
