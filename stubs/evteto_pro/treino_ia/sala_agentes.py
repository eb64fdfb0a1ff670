"""Stand-in: replaces the EvteTo Pro agents office server (`python -m treino_ia.sala_agentes`,
cwd <repo>/evteto_pro) that the desktop's "Escritório" page (AgentesPage) starts and shows.

Serves on 127.0.0.1:8790:
  GET /dados  -> JSON with one agent per broker, computed from the trade files in the user root
                 (~/.evteto/ws_live_trades_<broker>.json and bot_runtime_status.json)
  GET /       -> the same state as an HTML page (the app opens /?app=1&t=<ticks>)
Standard library only.
"""
import datetime
import html
import json
import os
import time
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer

PORTA = 8790
CORRETORAS = [("iq", "IQ Option"), ("bullex", "Bullex"), ("casatrader", "CasaTrader"),
              ("quotex", "Quotex"), ("binomo", "Binomo"), ("pocketoption", "Pocket Option")]
ALIAS = {"iq": "iq", "iq_option": "iq", "iqoption": "iq", "casa": "casatrader",
         "pocket": "pocketoption"}


def raiz():
    return os.path.join(os.path.expanduser("~"), ".evteto")


def ler_json(caminho):
    try:
        with open(caminho, encoding="utf-8") as f:
            return json.load(f)
    except (OSError, ValueError):
        return None


def resultado(t):
    """Como o app lê a linha: status liquidado primeiro, senão o sinal de `resultado`."""
    st = str(t.get("status") or "").strip().lower()
    if st in ("win", "loss"):
        return st.upper()
    if st in ("tie", "draw", "empate", "equal"):
        return "EMPATE"
    r = t.get("resultado")
    if isinstance(r, (int, float)):
        return "WIN" if r > 0 else "LOSS" if r < 0 else "EMPATE"
    return "SEM RESULTADO" if st == "sem_resultado" else "OPEN"


def dia(t):
    tm = str(t.get("time") or "")
    if len(tm) >= 10:
        return tm[:10]
    ts = t.get("ts")
    return datetime.date.fromtimestamp(ts).isoformat() if isinstance(ts, (int, float)) else ""


def dados():
    hoje = datetime.date.today().isoformat()
    robo = ler_json(os.path.join(raiz(), "bot_runtime_status.json")) or {}
    robo_corr = str(robo.get("broker") or "").lower()
    robo_corr = ALIAS.get(robo_corr, robo_corr)
    agentes = []
    for chave, nome in CORRETORAS:
        arq = ler_json(os.path.join(raiz(), "ws_live_trades_%s.json" % chave)) or {}
        linhas = [t for t in (arq.get("trades") or []) if isinstance(t, dict) and dia(t) == hoje]
        conta = {"WIN": 0, "LOSS": 0, "EMPATE": 0, "OPEN": 0, "SEM RESULTADO": 0}
        pnl = 0.0
        for t in linhas:
            r = resultado(t)
            conta[r] += 1
            # A numeric result always reads as WIN, LOSS or EMPATE.
            if isinstance(t.get("resultado"), (int, float)):
                pnl += t["resultado"]
        fechadas = conta["WIN"] + conta["LOSS"]
        ultima = max(linhas, key=lambda t: t.get("ts") or 0, default=None)
        if robo_corr == chave and robo.get("phase") in ("connected", "connecting"):
            estado = "operando"
        elif conta["OPEN"]:
            estado = "entrada aberta"
        else:
            estado = "parado"
        agentes.append({
            "corretora": chave, "nome": nome, "estado": estado, "entradas": len(linhas),
            "vitorias": conta["WIN"], "derrotas": conta["LOSS"], "empates": conta["EMPATE"],
            "abertas": conta["OPEN"], "taxa": round(100.0 * conta["WIN"] / fechadas, 1) if fechadas else None,
            "pnl": round(pnl, 2),
            "ultima": None if ultima is None else {
                "ativo": ultima.get("ativo"), "dir": ultima.get("dir"), "hora": ultima.get("time"),
                "resultado": resultado(ultima)},
        })
    return {"dia": hoje, "atualizado": time.time(),
            "robo": {"phase": robo.get("phase") or "", "broker": robo.get("broker") or "",
                     "last_marker": robo.get("last_marker") or ""},
            "agentes": agentes}


def pagina(d):
    linhas = []
    for a in d["agentes"]:
        u = a["ultima"]
        linhas.append("<tr><td>%s</td><td>%s</td><td>%d</td><td>%d × %d</td><td>%s</td><td>%.2f</td><td>%s</td></tr>" % (
            html.escape(a["nome"]), html.escape(a["estado"]), a["entradas"], a["vitorias"], a["derrotas"],
            "—" if a["taxa"] is None else "%.1f%%" % a["taxa"], a["pnl"],
            "—" if u is None else html.escape("%s %s %s · %s" % (u["hora"] or "", u["ativo"] or "", u["dir"] or "", u["resultado"]))))
    return ("<!doctype html><html lang='pt-br'><head><meta charset='utf-8'><meta http-equiv='refresh' content='5'>"
            "<title>Escritório dos agentes</title><style>body{background:#0f0f13;color:#e8ecf4;font-family:sans-serif;margin:24px}"
            "th,td{padding:6px 12px;text-align:left}th{color:#9aa3b2;font-weight:normal}</style></head><body>"
            "<h2>Escritório dos agentes · %s</h2><table><tr><th>Agente</th><th>Estado</th><th>Entradas</th>"
            "<th>Placar</th><th>Taxa</th><th>Resultado</th><th>Última</th></tr>%s</table></body></html>"
            ) % (html.escape(d["dia"]), "".join(linhas))


class Sala(BaseHTTPRequestHandler):
    def do_GET(self):
        caminho = self.path.split("?", 1)[0]
        if caminho == "/dados":
            corpo, tipo = json.dumps(dados(), ensure_ascii=False).encode("utf-8"), "application/json; charset=utf-8"
        elif caminho == "/":
            corpo, tipo = pagina(dados()).encode("utf-8"), "text/html; charset=utf-8"
        else:
            self.send_error(404)
            return
        self.send_response(200)
        self.send_header("Content-Type", tipo)
        self.send_header("Content-Length", str(len(corpo)))
        self.send_header("Cache-Control", "no-store")
        self.end_headers()
        self.wfile.write(corpo)

    def log_message(self, *args):
        pass


if __name__ == "__main__":
    ThreadingHTTPServer(("127.0.0.1", PORTA), Sala).serve_forever()
