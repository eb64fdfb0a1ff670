#!/usr/bin/env python3
"""Stand-in for evteto_pro/chat_server.py, the local server of the fine-tuned EvteTo chat model, which the app
(ChatGptClient.EnsureLoraChatServer) starts as `python -u chat_server.py --preload` when the merged weights
finetune/out/merged/model.safetensors exist (here a blank placeholder: no model is loaded).

Serves on the address of WS_LORA_CHAT_URL (default http://127.0.0.1:8765):
  GET  /health   -> {"ok": true}
  POST /v1/chat  {message, context, system} -> {"ok": true, "reply": ...}, answered from the message and the
                 context as the account stand-in's chat answers (desktop_conta.resposta_chat)
Standard library only.
"""
import argparse
import json
import os
import sys
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import urlparse

sys.path.insert(0, os.path.dirname(os.path.dirname(os.path.abspath(__file__))))
from desktop_conta import resposta_chat  # noqa: E402


class Chat(BaseHTTPRequestHandler):
    protocol_version = "HTTP/1.1"  # keeps the connection, as the app's pooled HttpClient expects

    def responder(self, codigo, dados):
        corpo = json.dumps(dados, ensure_ascii=False).encode("utf-8")
        self.send_response(codigo)
        self.send_header("Content-Type", "application/json; charset=utf-8")
        self.send_header("Content-Length", str(len(corpo)))
        self.end_headers()
        self.wfile.write(corpo)

    def do_GET(self):
        if self.path.split("?", 1)[0] != "/health":
            self.send_error(404)
            return
        self.responder(200, {"ok": True})

    def do_POST(self):
        if self.path.split("?", 1)[0] != "/v1/chat":
            self.send_error(404)
            return
        try:
            req = json.loads(self.rfile.read(int(self.headers.get("Content-Length") or 0)) or b"{}")
            texto = str(req.get("message") or "").strip()
        except (ValueError, AttributeError):
            self.responder(400, {"ok": False, "error": "Pedido inválido."})
            return
        if not texto:
            self.responder(400, {"ok": False, "error": "Mensagem vazia."})
            return
        self.responder(200, {"ok": True, "reply": resposta_chat("local", texto, req.get("context") or "")})

    def log_message(self, *args):
        pass


if __name__ == "__main__":
    opcoes = argparse.ArgumentParser()
    opcoes.add_argument("--preload", action="store_true", help="load the model at start (the stand-in has none)")
    opcoes.parse_args()
    endereco = urlparse(os.environ.get("WS_LORA_CHAT_URL") or "http://127.0.0.1:8765")
    ThreadingHTTPServer((endereco.hostname or "127.0.0.1", endereco.port or 8765), Chat).serve_forever()
