#!/usr/bin/env python3
"""Stand-in for tools/train_own_ml_forever.py, EvteTo's own-model ("-op") trainer, which can't be
had here. Started and stopped by OwnMlTrainer; standard library only.

It trains for real something small: for every candle CSV (time,open,high,low,close; the engine
writes one per asset) in --csv-dir it picks, on the first 70 % of the candles, the best of a few
next-candle rules (momentum or reversal over 3, 5 or 8 candles) and measures that rule on the
held-out 30 % (the "prova"). An asset whose rule hits at least 55 % of 30 or more held-out candles
is approved and its rule is saved in own_regime_models.json next to the status file. Rounds repeat
forever, one minute apart, until the process is killed.

The status file (--status-file) holds what OwnMlTrainer.TryRead reads: running, heartbeat, pid,
phase, detail, asset, asset_index, assets_total, round, round_pct, asset_pct, approved,
last_results[{asset, prova_acc, prova_n, promoted}], last_error, folders.
"""
import argparse
import csv
import json
import os
import time

RULES = [(kind, n) for kind in ("momento", "reversao") for n in (3, 5, 8)]
MIN_ACC, MIN_N = 0.55, 30


def write_json(path, obj):
    os.makedirs(os.path.dirname(os.path.abspath(path)), exist_ok=True)
    tmp = f"{path}.{os.getpid()}.tmp"
    with open(tmp, "w", encoding="utf-8") as f:
        json.dump(obj, f, ensure_ascii=False)
    os.replace(tmp, path)


def load_closes(path):
    with open(path, encoding="utf-8", newline="") as f:
        return [float(r["close"]) for r in csv.DictReader(f) if r.get("close")]


def hits(closes, kind, n, lo, hi):
    """Hits and trials of the rule predicting candle i+1 from the move of the last n candles."""
    ok = total = 0
    for i in range(max(lo, n), min(hi, len(closes) - 1)):
        past, nxt = closes[i] - closes[i - n], closes[i + 1] - closes[i]
        if past == 0 or nxt == 0:
            continue
        guess = past > 0 if kind == "momento" else past < 0
        ok += guess == (nxt > 0)
        total += 1
    return ok, total


def main():
    ap = argparse.ArgumentParser()
    ap.add_argument("--csv-dir", required=True)
    ap.add_argument("--status-file", required=True)
    a = ap.parse_args()
    models_path = os.path.join(os.path.dirname(os.path.abspath(a.status_file)), "own_regime_models.json")
    st = {"running": True, "pid": os.getpid(), "phase": "iniciando", "detail": "", "asset": "", "asset_index": 0,
          "assets_total": 0, "round": 0, "round_pct": 0.0, "asset_pct": 0.0, "approved": [], "last_results": [],
          "last_error": "", "folders": [a.csv_dir]}

    def status(**kw):
        st.update(kw, heartbeat=time.time())
        write_json(a.status_file, st)

    models = {}
    try:
        with open(models_path, encoding="utf-8") as f:
            models = json.load(f)
    except (OSError, ValueError):
        pass
    while True:
        files = sorted(f for f in os.listdir(a.csv_dir) if f.lower().endswith(".csv")) if os.path.isdir(a.csv_dir) else []
        st["round"] += 1
        if not files:
            status(phase="sem_dados", detail="", last_error=f"Nenhuma vela em {a.csv_dir}")
            print(f"rodada {st['round']}: nenhuma vela em {a.csv_dir}", flush=True)
        results = []
        for idx, name in enumerate(files):
            asset = name[:-4]
            status(phase="treinando", asset=asset, asset_index=idx + 1, assets_total=len(files),
                   round_pct=round(100.0 * idx / len(files), 1), asset_pct=0.0, detail="lendo velas")
            try:
                closes = load_closes(os.path.join(a.csv_dir, name))
            except (OSError, ValueError, KeyError) as e:
                status(last_error=f"{asset}: {e}")
                print(f"{asset}: arquivo ilegivel ({e})", flush=True)
                continue
            cut = int(len(closes) * 0.7)
            best, best_acc = None, -1.0
            for j, (kind, n) in enumerate(RULES):
                ok, total = hits(closes, kind, n, 0, cut)
                if total and ok / total > best_acc:
                    best, best_acc = (kind, n), ok / total
                status(asset_pct=round(100.0 * (j + 1) / (len(RULES) + 1), 1), detail=f"regra {kind} {n}")
            ok, total = hits(closes, best[0], best[1], cut, len(closes)) if best else (0, 0)
            acc = ok / total if total else None
            promoted = acc is not None and total >= MIN_N and acc >= MIN_ACC
            if promoted:
                models[asset] = {"regra": best[0], "velas": best[1], "prova_acc": acc, "prova_n": total, "ts": time.time()}
                write_json(models_path, models)
            results.append({"asset": asset, "prova_acc": acc, "prova_n": total, "promoted": promoted})
            status(phase="prova", asset_pct=100.0, detail=f"prova {ok}/{total}", last_results=results,
                   approved=sorted(models))
            print(f"{asset}: regra {best} treino {best_acc:.3f} prova {ok}/{total}"
                  f"{' APROVADO' if promoted else ''}", flush=True)
        status(phase="aguardando", asset="", round_pct=100.0, detail="próxima rodada em 1 minuto")
        for _ in range(12):
            time.sleep(5)
            status()


if __name__ == "__main__":
    main()
