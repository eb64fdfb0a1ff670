"""Stand-in for evteto_pro/ouvir_ia.py, the live Whisper listener on the microphone (a device this
machine lacks), which ConversaVoz runs with `python -u`.

In place of the microphone it reads the phrases a tester appends to a text file, one per line: the
file named by EVTETO_OUVIR_FRASES, else ~/.evteto/ouvir_frases.txt. Only lines appended after the
start are heard. The protocol is the real one:
- stdout, one JSON object a line: {"estado":"ouvindo"} once listening, {"texto":..., "idioma":...}
  for each phrase heard, {"erro":...} when listening fails (the app then ends the conversation);
- stdin lines: "pausa" (the AI is speaking: nothing is heard), "volta" (listen again), "sair" (quit).
Lines appended during a pause wait and are heard after "volta". A line may start with a language
code in brackets, e.g. "[en] EvteTo, hello", for a speaker of that language; otherwise "pt".
"""
import json
import os
import re
import sys
import threading

FRASES = os.environ.get("EVTETO_OUVIR_FRASES") or os.path.join(os.path.expanduser("~"), ".evteto", "ouvir_frases.txt")
pausa = threading.Event()
fim = threading.Event()


def diga(msg):
    print(json.dumps(msg, ensure_ascii=False), flush=True)


def comandos():
    for linha in sys.stdin:
        cmd = linha.strip()
        if cmd == "pausa":
            pausa.set()
        elif cmd == "volta":
            pausa.clear()
        elif cmd == "sair":
            break
    fim.set()  # "sair" or the app closed the pipe


def main():
    try:
        os.makedirs(os.path.dirname(os.path.abspath(FRASES)), exist_ok=True)
        open(FRASES, "ab").close()
        pos = os.path.getsize(FRASES)
    except OSError as e:
        diga({"erro": f"não consegui abrir {FRASES}: {e}"})
        return
    threading.Thread(target=comandos, daemon=True).start()
    diga({"estado": "ouvindo"})
    resto = b""
    while not fim.wait(0.2):
        if pausa.is_set():
            continue
        try:
            if os.path.getsize(FRASES) < pos:  # the file was emptied or replaced: read it from the top
                pos, resto = 0, b""
            with open(FRASES, "rb") as f:
                f.seek(pos)
                novo = f.read()
        except OSError:
            continue  # being replaced right now; try again on the next turn
        pos += len(novo)
        *linhas, resto = (resto + novo).split(b"\n")
        for linha in linhas:
            texto = linha.decode("utf-8", "replace").strip()
            m = re.match(r"\[([a-z]{2})\]\s*(.*)", texto)
            idioma, texto = (m.group(1), m.group(2)) if m else ("pt", texto)
            if texto:
                diga({"texto": texto, "idioma": idioma})


if __name__ == "__main__":
    main()
