#!/usr/bin/env python3
"""Stand-in for desktop_conta.py, the EvteTo account server's client, together with the server it talks to.

The app (ContaServidor, DesktopAuthBridge) runs it with one JSON request on stdin; the reply is the last
{"ok"...} line of stdout. The state (accounts, session, e-mail codes, 2-step secrets, phone link, usage) is
kept in ~/.evteto/stub_conta/estado.json (folder: env EVTETO_CONTA_DIR), seeded from contas_seed.json next
to this file. The e-mail with the login code is the file ultimo_codigo.txt in that folder.
"conta" (the licence) always refuses and "comprar" (billing) always answers unpaid.

The Telegram bot's side: `python3 desktop_conta.py --telegram CODIGO NOME` links the phone that typed CODIGO.
"""
import base64, hashlib, hmac, json, os, secrets, struct, sys, time
from urllib.parse import quote

AQUI = os.path.dirname(os.path.abspath(__file__))
PASTA = os.environ.get("EVTETO_CONTA_DIR") or os.path.join(os.path.expanduser("~"), ".evteto", "stub_conta")
ESTADO = os.path.join(PASTA, "estado.json")
EMAIL_CODIGO = os.path.join(PASTA, "ultimo_codigo.txt")
CODIGO_SEG = 600
TROCA_SEG = 7 * 86400


class Recusa(Exception):
    def __init__(self, erro, mensagem):
        super().__init__(mensagem)
        self.erro, self.mensagem = erro, mensagem


def hash_senha(senha, sal=None, voltas=100_000):
    sal = sal or secrets.token_hex(16)
    h = hashlib.pbkdf2_hmac("sha256", senha.encode(), bytes.fromhex(sal), voltas).hex()
    return f"pbkdf2_sha256${voltas}${sal}${h}"


def senha_confere(conta, senha):
    _, voltas, sal, _ = conta["senha_hash"].split("$")
    return hmac.compare_digest(hash_senha(senha, sal, int(voltas)), conta["senha_hash"])


def totp(segredo, t):
    """RFC 6238: HMAC-SHA1 over the 30-second step, 6 digits."""
    mac = hmac.new(base64.b32decode(segredo), struct.pack(">Q", int(t // 30)), hashlib.sha1).digest()
    o = mac[-1] & 0x0F
    return f"{(struct.unpack('>I', mac[o:o + 4])[0] & 0x7FFFFFFF) % 1_000_000:06d}"


def carregar():
    est = {"contas": {}, "codigos": {}, "sessao": None}
    if os.path.exists(ESTADO):
        with open(ESTADO, encoding="utf-8") as f:
            est = json.load(f)
    with open(os.path.join(AQUI, "contas_seed.json"), encoding="utf-8") as f:
        for c in json.load(f):
            est["contas"].setdefault(c["email"].strip().lower(), c)
    return est


def gravar(est):
    os.makedirs(PASTA, exist_ok=True)
    tmp = ESTADO + f".{os.getpid()}.tmp"
    with open(tmp, "w", encoding="utf-8") as f:
        json.dump(est, f, ensure_ascii=False, indent=1)
    os.replace(tmp, ESTADO)


def logado(est):
    s = est.get("sessao")
    if not s or s["email"] not in est["contas"]:
        raise Recusa("nao_logado", "Faça login na conta EvteTo.")
    return s["email"], est["contas"][s["email"]]


def conta_do_email(est, req, mensagem):
    email = str(req.get("email") or "").strip().lower()
    conta = est["contas"].get(email)
    if not conta:
        raise Recusa("account", mensagem)
    return email, conta


def login(est, req, agora):
    email, conta = conta_do_email(est, req, "E-mail não encontrado. Confira o e-mail da sua conta.")
    if req.get("pedir_codigo"):
        codigo = f"{secrets.randbelow(1_000_000):06d}"
        est["codigos"][email] = {"codigo": codigo, "expira": agora + CODIGO_SEG}
        os.makedirs(PASTA, exist_ok=True)
        with open(EMAIL_CODIGO, "w", encoding="utf-8") as f:
            f.write(f"Para: {email}\nSeu código EvteTo: {codigo}\nVale 10 minutos (até "
                    f"{time.strftime('%H:%M', time.localtime(agora + CODIGO_SEG))}).\n")
        return {"ok": True, "message": "Código enviado para " + email}
    codigo = str(req.get("codigo") or "").strip()
    if codigo:
        c = est["codigos"].get(email)
        if not c or c["expira"] < agora:
            raise Recusa("bad_code", "Código vencido ou já usado. Peça um código novo.")
        if not hmac.compare_digest(c["codigo"], codigo):
            raise Recusa("bad_code", "Código incorreto. Confira o código do e-mail.")
    elif not senha_confere(conta, str(req.get("senha") or "")):
        raise Recusa("bad_password", "Senha incorreta.")
    device = str(req.get("device_id") or "").strip()
    if conta.get("device_id") and conta["device_id"] != device:
        if not req.get("forcar"):
            raise Recusa("device_limit", "Esta conta está conectada em outro computador.")
        if agora - conta.get("troca_em", 0) < TROCA_SEG:
            raise Recusa("device_troca", "Esta conta já trocou de computador nos últimos 7 dias.")
        conta["troca_em"] = agora
    conta["device_id"] = device
    # The code is spent only by a login that went through (the device_limit retry sends it again).
    if codigo:
        est["codigos"].pop(email, None)
    est["sessao"] = {"email": email, "device_id": device, "desde": agora}
    return {"ok": True, "email": email, "plano": conta["plano"], "plano_nome": conta.get("plano_nome"),
            "stripe_produto": conta.get("stripe_produto"), "corretoras": conta.get("corretoras", []),
            "real": False}


def senha(est, req, agora):
    email, conta = conta_do_email(est, req, "E-mail não encontrado.")
    if not senha_confere(conta, str(req.get("senha_atual") or "")):
        raise Recusa("bad_password", "Senha atual incorreta.")
    nova = str(req.get("senha_nova") or "")
    if len(nova) < 6:
        raise Recusa("senha_curta", "A nova senha precisa ter pelo menos 6 caracteres.")
    conta["senha_hash"] = hash_senha(nova)
    return {"ok": True, "email": email, "message": "Senha gravada."}


def dois_fatores(est, req, agora):
    email, conta = logado(est)
    sub = req.get("sub")
    if sub == "iniciar":
        segredo = base64.b32encode(secrets.token_bytes(20)).decode()
        conta["totp_pendente"] = segredo
        uri = f"otpauth://totp/EvteTo:{quote(email)}?secret={segredo}&issuer=EvteTo&digits=6&period=30"
        return {"ok": True, "ativo": bool(conta.get("totp")), "segredo": segredo, "uri": uri}
    if sub == "ativar":
        segredo = conta.get("totp_pendente")
        if not segredo:
            raise Recusa("2fa", "Comece a ativação de novo.")
        if not hmac.compare_digest(totp(segredo, agora), str(req.get("codigo") or "")):
            raise Recusa("bad_code", "Código incorreto.")
        conta["totp"] = conta.pop("totp_pendente")
        return {"ok": True, "ativo": True}
    raise Recusa("sub", "Pedido desconhecido.")


def telegram(est, req, agora):
    _, conta = logado(est)
    tg = conta.setdefault("telegram", {})
    sub = req.get("sub")
    if sub == "codigo":
        tg["codigo"] = "".join(secrets.choice("ABCDEFGHJKLMNPQRSTUVWXYZ23456789") for _ in range(6))
        tg["expira"] = agora + 300
        return {"ok": True, "codigo": tg["codigo"], "expira_em_seg": 300}
    if sub == "estado":
        return {"ok": True, "ligado": bool(tg.get("ligado")), "nome": tg.get("nome"), "totp": bool(conta.get("totp"))}
    if sub == "desligar":
        tg.clear()
        return {"ok": True, "ligado": False}
    raise Recusa("sub", "Pedido desconhecido.")


def resposta_chat(origem, texto, contexto=""):
    """The chat's answer, here and in evteto_pro/chat_server.py: what was asked and the app's context lines."""
    linhas = [l.strip() for l in str(contexto).splitlines() if "=" in l]
    return (f"({origem}) Recebi {len(texto.split())} palavra(s): \u201c{texto[:200]}\u201d."
            + (f" Contexto: {'; '.join(linhas)[:300]}." if linhas else ""))


def chat(est, req, agora):
    _, conta = logado(est)
    sistema, texto = str(req.get("sistema") or ""), str(req.get("texto") or "").strip()
    if not texto:
        raise Recusa("vazio", "Mensagem vazia.")
    resposta = resposta_chat(f"conta {req.get('modo') or 'DEMO'}", texto)
    # About 4 characters per token; one credit per token.
    entrada, saida = -(-len(sistema + texto) // 4), -(-len(resposta) // 4)
    conta.setdefault("uso", []).append({"ts": agora, "tokens_entrada": entrada, "tokens_saida": saida,
                                        "creditos": entrada + saida})
    return {"ok": True, "content": resposta}


def uso(est, req, agora):
    _, conta = logado(est)
    desde = agora - int(req.get("dias") or 30) * 86400
    u = [x for x in conta.get("uso", []) if x["ts"] >= desde]
    return {"ok": True, "chamadas": len(u), "tokens_entrada": sum(x["tokens_entrada"] for x in u),
            "tokens_saida": sum(x["tokens_saida"] for x in u), "creditos_gastos": sum(x["creditos"] for x in u)}


def registro(chave, campos):
    def cmd(est, req, agora):
        _, conta = logado(est)
        conta.setdefault(chave, []).append({"ts": agora, **{k: req.get(k) for k in campos}})
        return {"ok": True}
    return cmd


def sair(est, req, agora):
    est["sessao"] = None
    return {"ok": True}


def conta(est, req, agora):
    raise Recusa("no_license", "Sem licença EvteTo ativa (servidor de teste).")


def comprar(est, req, agora):
    raise Recusa("unpaid", "Pagamento indisponível: nada foi cobrado (servidor de teste).")


COMANDOS = {"login": login, "senha": senha, "2fa": dois_fatores, "telegram": telegram, "chat": chat,
            "uso": uso, "comando_ok": registro("respostas", ("id", "resposta")),
            "parado": registro("paradas", ("motivo",)), "sair": sair, "conta": conta, "comprar": comprar}


def ligar_telegram(codigo, nome, agora):
    est = carregar()
    for c in est["contas"].values():
        tg = c.get("telegram") or {}
        if tg.get("codigo") == codigo.strip().upper() and tg.get("expira", 0) >= agora:
            c["telegram"] = {"ligado": True, "nome": nome}
            gravar(est)
            return 0
    print("Código inválido ou vencido.", file=sys.stderr)
    return 1


def main():
    agora = time.time()
    if len(sys.argv) == 4 and sys.argv[1] == "--telegram":
        return ligar_telegram(sys.argv[2], sys.argv[3], agora)
    try:
        req = json.loads(sys.stdin.read() or "{}")
        cmd = COMANDOS.get(req.get("cmd"))
        if cmd is None:
            raise Recusa("cmd", "Comando desconhecido.")
        print(f"desktop_conta (stand-in): {req.get('cmd')}", flush=True)
        est = carregar()
        resposta = cmd(est, req, agora)
        gravar(est)
    except Recusa as r:
        resposta = {"ok": False, "error": r.erro, "message": r.mensagem}
    except (ValueError, AttributeError):
        resposta = {"ok": False, "error": "pedido", "message": "Pedido inválido."}
    print(json.dumps(resposta, ensure_ascii=False))
    return 0


if __name__ == "__main__":
    sys.exit(main())
