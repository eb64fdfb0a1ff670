/*
 * Answers a chat question by trying several sources in turn: a configured proxy URL, the account
 * server, a cloud chat-completions provider chosen from API-key settings, and finally a local
 * Python model server. AskAsync sets this order and returns as soon as one source gives a usable
 * reply or a final error text. State about the local server is static and shared across calls.
 * PreferLoraChat caches its health probe for 12 seconds. EnsureLoraChatServer launches the Python
 * script at most once per 45 seconds, under a lock. All requests go through one shared HttpClient,
 * while the health probes apply their own 2-second limit.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Text.Json;

namespace EvteTo.Desktop.Services;

/// <summary>IA EvteTo — nuvem (xAI/OpenAI) com fallback LoRA local.</summary>
public static class ChatGptClient
{
    /// <summary>
    /// A single shared client serves every request. Its 180-second timeout caps each send,
    /// including slow local model replies, while the probes cut themselves off earlier with their
    /// own 2-second token.
    /// </summary>
    private static readonly HttpClient Http = new()
    {
        Timeout = TimeSpan.FromSeconds(180),
    };

    /// <summary>
    /// This system prompt goes to the account server, the cloud provider and the local server
    /// alike. The account and cloud paths append the local context block after it.
    /// </summary>
    public const string SystemGuidelines =
        @"Voce e a IA EvteTo, assistente do app desktop de trading binario/OTC.
Responda SEMPRE em portugues do Brasil, clara e objetiva.
Nunca se apresente como ChatGPT, Grok ou Ollama — o rotulo na bolha e EvteTo.

Voce analisa mercado (estrutura, S/R, tendencia, confluencia) e ajuda a decidir
CALL / PUT / esperar — com base no contexto local do app quando existir.
Nao invente velas nem precos: use o que vier no contexto; se faltar, diga o que falta.

FORMATO (obrigatorio):
- Comece com 1 titulo curto + 1 frase de apoio (sem parede de texto).
- Se houver WR, wins, losses, PNL, stop/meta ou stake no contexto, use esta secao:
Metricas:
- WR: ...
- W/L: ...W / ...L
- PNL: ...
- Stop/Meta: ...
- Stake: ...
- Depois no maximo 2-4 frases de leitura. Sem paragrafos longos.

PODE responder sobre:
- Conceitos de mercado, risco, gestao de banca, checklist antes de entrar
- Stop Loss e Stop Gain (% da banca) e como os limites de sessao protegem
- Como a IA EvteTo (nuvem) decide CALL/PUT: le todos os ativos ao vivo, so analisa os que chegaram numa regiao,
  monta o cenario inteiro (tendencia maior, chegada, pontos de CALL e de PUT), o verificador confere os numeros e o
  backtest ao vivo escolhe o ativo que mais acerta agora (1 min; sem revelar codigo)
- Status local quando o usuario fornecer contexto (WR, W/L, PNL, corretora)
- Explicar CALL/PUT, expiracao, DEMO vs REAL, gestao de banca
- Orientar o usuario a usar as telas: Dashboard, Controle da IA, Chat, Configuracoes
- Leitura de setup (regiao de preco, timing, ENTER vs SKIP) em linguagem de trader

NAO PODE:
- Prometer lucro, sinais garantidos ou ""entrada certa""
- Pedir ou inventar senhas, tokens, chaves API
- Instruir fraude, bypass de corretora, ou uso ilegal
- Executar ou fingir que ligou o motor — entradas reais so no Controle da IA
- Dar aconselhamento financeiro regulado como se fosse consultor certificado
- Inventar dados de operacoes; se nao souber, diga para olhar o Dashboard/Operacoes

Tom: profissional, direto, marca EvteTo. Se a pergunta sair do escopo, recuse educadamente e redirecione.";

    public static bool HasApiKey() => true;

    /// <summary>Texto curto para status (nao expor chave completa).</summary>
    public static string ApiKeySourceHint()
    {
        // Chat IA EvteTo é LoRA local nesta versão — não mostrar "Ollama" para o usuário.
        if (!PreferLoraChat()) return "carregando";
        return "evteto pro local";
    }

    /// <summary>Linha do painel: nuvem se houver chave, senao local EvteTo.</summary>
    public static string ReadyStatusLine()
    {
        // A resolvable cloud key counts as ready without touching the local server at all.
        if (ResolveProvider() is not null)
            return "IA EvteTo pronta";
        // Tries to bring the local server up first. The check below then usually reads the probe
        // result this call just cached, so it costs no second request.
        EnsureLoraChatServer();
        if (!PreferLoraChat())
            return "IA EvteTo carregando...";
        return "IA EvteTo pronta (local)";
    }

    /// <summary>
    /// Holds the last health result for the local server. PreferLoraChat caches it, and
    /// AskLoraChatAsync clears it when a chat call throws.
    /// </summary>
    private static bool _loraUp;
    /// <summary>
    /// Records when the last probe ran. MinValue forces a real probe on first use.
    /// </summary>
    private static DateTime _loraProbeUtc = DateTime.MinValue;
    /// <summary>
    /// Records when the server process was last launched. It holds off relaunches for 45 seconds
    /// while the model loads.
    /// </summary>
    private static DateTime _loraStartUtc = DateTime.MinValue;
    /// <summary>
    /// Serializes launch attempts so concurrent callers cannot start two server processes.
    /// </summary>
    private static readonly object LoraStartLock = new();

    public static async Task<string> AskAsync(string userMessage, string? localContext = null, CancellationToken ct = default)
    {
        // A null or blank message returns the prompt text before any network call is made.
        var text = (userMessage ?? "").Trim();
        if (string.IsNullOrEmpty(text))
            return "Escreva uma pergunta para eu ajudar.";

        // When a proxy URL is configured, its answer is final and no other source is tried, even
        // if the proxy reports failure.
        var proxyUrl = LocalPrefsStore.ReadEnvValue("WS_CHAT_PROXY_URL");
        if (!string.IsNullOrWhiteSpace(proxyUrl))
            return await AskViaProxyAsync(proxyUrl.Trim(), text, localContext, ct).ConfigureAwait(false);

        // Proxy da conta (credito) — nunca expoe chave de IA ao cliente.
        var system = SystemGuidelines;
        if (!string.IsNullOrWhiteSpace(localContext))
            system += "\n\nContexto local do app (nao invente alem disso):\n" + localContext.Trim();
        // A successful non-blank reply from the account server ends the chain.
        var (credOk, credReply) = await ContaServidor.ChatAsync(system, text, ct).ConfigureAwait(false);
        if (credOk && !string.IsNullOrWhiteSpace(credReply))
            return credReply.Trim();
        // A failure whose text mentions credit is shown to the user as is. Any other failure falls
        // through to the cloud and local sources.
        if (!credOk && credReply.Contains("credito", StringComparison.OrdinalIgnoreCase))
            return credReply;

        // With no API key found in any known setting, the local server is the only remaining
        // source.
        var provider = ResolveProvider();
        if (provider is null)
            // IA EvteTo = LoRA local (sem cloud por padrão).
            return await AskLocalProAsync(text, localContext, ct).ConfigureAwait(false);

        var system2 = SystemGuidelines;
        if (!string.IsNullOrWhiteSpace(localContext))
            system2 += "\n\nContexto local do app (nao invente alem disso):\n" + localContext.Trim();

        // The model is looked up in this order: the provider-specific setting, then WS_CHAT_MODEL,
        // then the provider default. For example, with only WS_CHAT_MODEL set, that value is used.
        var model = LocalPrefsStore.ReadEnvValue(provider.Name == "xai" ? "XAI_MODEL" : "OPENAI_MODEL");
        if (string.IsNullOrWhiteSpace(model))
            model = LocalPrefsStore.ReadEnvValue("WS_CHAT_MODEL");
        if (string.IsNullOrWhiteSpace(model))
            model = provider.DefaultModel;

        // For the "xai" provider, the configured model is tried first, followed by fixed fallback
        // names. If the configured model equals one of them, the tried set below skips the repeat.
        var candidates = provider.Name == "xai"
            ? new[] { model, "grok-4.3", "grok-4.5", "grok-4.6" }
            : new[] { model };

        var tried = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var candidate in candidates)
        {
            if (string.IsNullOrWhiteSpace(candidate) || !tried.Add(candidate))
                continue;

            // Each candidate gets up to three attempts, but only a 429 status leads to another
            // attempt.
            for (var attempt = 0; attempt < 3; attempt++)
            {
                var (ok, status, payload) = await SendChatAsync(provider, candidate, system2, text, ct).ConfigureAwait(false);
                if (ok)
                {
                    try
                    {
                        // Expects the chat-completions shape choices[0].message.content. A missing
                        // field or invalid JSON returns a fixed message here instead of moving on
                        // to another candidate.
                        using var doc = JsonDocument.Parse(payload);
                        var content = doc.RootElement
                            .GetProperty("choices")[0]
                            .GetProperty("message")
                            .GetProperty("content")
                            .GetString();

                        return string.IsNullOrWhiteSpace(content)
                            ? "Sem resposta no momento."
                            : content.Trim();
                    }
                    catch
                    {
                        return "Nao consegui entender a resposta agora. Tente de novo em instantes.";
                    }
                }

                // A 400 or 404 status means this model name is refused, so the loop moves on to
                // the next candidate.
                if (status is 400 or 404)
                    break;

                if (status == 429 && attempt < 2)
                {
                    // Backoff grows linearly. Attempt 0 waits 1500 ms and attempt 1 waits 3000 ms;
                    // a 429 on attempt 2 returns the busy message below.
                    await Task.Delay(1500 * (attempt + 1), ct).ConfigureAwait(false);
                    continue;
                }

                if (status == 429)
                    return "A IA EvteTo esta com muita demanda agora. Aguarde 1–2 minutos e tente de novo.";
                if (status is 401 or 403)
                    return "A IA EvteTo nao esta autorizada neste computador. Fale com o suporte.";
                // A status of 0 is what SendChatAsync reports when the send itself threw.
                if (status == 0)
                    return "Sem conexao com a IA EvteTo. Verifique a internet e tente de novo.";
                // Any other status, such as 500, abandons this candidate and tries the next one.
                break;
            }
        }

        // Reached only when every candidate ended with 400, 404 or an unlisted status.
        return await AskLocalProAsync(text, localContext, ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Returns the local reply, or a fixed loading message when the local chat is disabled, not
    /// answering, or gives an empty reply.
    /// </summary>
    private static async Task<string> AskLocalProAsync(string text, string? localContext, CancellationToken ct)
    {
        // IA padrão do chat = LoRA EvteTo (Python).
        EnsureLoraChatServer();
        if (PreferLoraChat())
        {
            var lora = await AskLoraChatAsync(text, localContext, ct).ConfigureAwait(false);
            if (!string.IsNullOrWhiteSpace(lora))
                return lora;
        }

        return
            "A IA EvteTo esta carregando. Tente de novo em instantes.";
    }

    /// <summary>Base do servidor Python (chat LoRA).</summary>
    private static string LoraChatBase()
    {
        // The URL is taken from the prefs store first, then the process environment, then a
        // loopback default. Removing the trailing slash keeps the appended paths to a single
        // slash.
        return (LocalPrefsStore.ReadEnvValue("WS_LORA_CHAT_URL")
                ?? Environment.GetEnvironmentVariable("WS_LORA_CHAT_URL")
                ?? "http://127.0.0.1:8765").Trim().TrimEnd('/');
    }

    /// <summary>
    /// Sends the message, context and guidelines as separate fields rather than merging them into
    /// one system text. The reply is read from "reply", then "content". It returns null on a
    /// non-success status, a blank value, or when both fields are missing.
    /// </summary>
    private static async Task<string?> AskLoraChatAsync(string text, string? localContext, CancellationToken ct)
    {
        var body = new
        {
            message = text,
            context = localContext ?? "",
            system = SystemGuidelines,
        };
        try
        {
            var json = JsonSerializer.Serialize(body);
            using var req = new HttpRequestMessage(HttpMethod.Post, LoraChatBase() + "/v1/chat");
            req.Content = new StringContent(json, Encoding.UTF8, "application/json");
            using var resp = await Http.SendAsync(req, ct).ConfigureAwait(false);
            var payload = await resp.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
            if (!resp.IsSuccessStatusCode)
                return null;
            using var doc = JsonDocument.Parse(payload);
            if (doc.RootElement.TryGetProperty("reply", out var reply))
            {
                var t = reply.GetString()?.Trim();
                return string.IsNullOrWhiteSpace(t) ? null : t;
            }
            if (doc.RootElement.TryGetProperty("content", out var content))
            {
                var t = content.GetString()?.Trim();
                return string.IsNullOrWhiteSpace(t) ? null : t;
            }
        }
        catch
        {
            // A thrown call, such as a refused connection, a timeout or bad JSON, marks the server
            // down. Because the probe time is left unchanged, PreferLoraChat keeps answering false
            // until its 12-second window runs out.
            _loraUp = false;
        }

        return null;
    }

    /// <summary>
    /// A setting of "0" or "false" disables the local chat outright; any other value, or none,
    /// allows a probe.
    /// </summary>
    private static bool PreferLoraChat()
    {
        var env = LocalPrefsStore.ReadEnvValue("WS_CHAT_LORA")
                  ?? Environment.GetEnvironmentVariable("WS_CHAT_LORA");
        if (string.Equals(env, "0", StringComparison.OrdinalIgnoreCase)
            || string.Equals(env, "false", StringComparison.OrdinalIgnoreCase))
            return false;
        // For example, after a probe at time t, a call at t+5 s returns the cached value, while a
        // call at t+13 s probes again.
        if ((DateTime.UtcNow - _loraProbeUtc).TotalSeconds < 12)
            return _loraUp;
        _loraProbeUtc = DateTime.UtcNow;
        _loraUp = ProbeLoraSync();
        return _loraUp;
    }

    /// <summary>
    /// Runs a synchronous GET to /health that blocks the calling thread for up to 2 seconds. The
    /// server counts as up on a success status unless the JSON body has "ok": false; a body without
    /// "ok" counts as up, and a non-JSON body counts as down.
    /// </summary>
    private static bool ProbeLoraSync()
    {
        try
        {
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(2));
            using var req = new HttpRequestMessage(HttpMethod.Get, LoraChatBase() + "/health");
            using var resp = Http.Send(req, cts.Token);
            if (!resp.IsSuccessStatusCode)
                return false;
            var text = resp.Content.ReadAsStringAsync(cts.Token).GetAwaiter().GetResult();
            using var doc = JsonDocument.Parse(text);
            if (doc.RootElement.TryGetProperty("ok", out var ok) && ok.ValueKind == JsonValueKind.False)
                return false;
            return true;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>Inicia o servidor LoRA local (sem nuvem).</summary>
    public static void EnsureLoraChatServer()
    {
        // Does nothing if the server already passes its probe.
        if (PreferLoraChat())
            return;
        // The setting is read again because a false from PreferLoraChat can mean either disabled
        // or down; only the down case should lead to a launch.
        var env = LocalPrefsStore.ReadEnvValue("WS_CHAT_LORA")
                  ?? Environment.GetEnvironmentVariable("WS_CHAT_LORA");
        if (string.Equals(env, "0", StringComparison.OrdinalIgnoreCase)
            || string.Equals(env, "false", StringComparison.OrdinalIgnoreCase))
            return;

        var repo = new PythonProcessBridge().RepoRoot;
        // Without the merged model file there is nothing for the server to load, so no launch is
        // attempted.
        var model = Path.Combine(repo, "evteto_pro", "finetune", "out", "merged", "model.safetensors");
        if (!File.Exists(model))
            return;

        lock (LoraStartLock)
        {
            // Skips the launch if one happened within the last 45 seconds, since a server still
            // loading would fail its probe and be started twice.
            if ((DateTime.UtcNow - _loraStartUtc).TotalSeconds < 45)
                return;
            // Re-checks inside the lock, because another caller may have started the server
            // meanwhile. On success it stores the result so PreferLoraChat reuses it for 12
            // seconds.
            if (ProbeLoraSync())
            {
                _loraUp = true;
                _loraProbeUtc = DateTime.UtcNow;
                return;
            }

            try
            {
                var bridge = new PythonProcessBridge();
                var script = Path.Combine(bridge.RepoRoot, "evteto_pro", "chat_server.py");
                if (!File.Exists(script))
                    return;
                // Starts the script unbuffered with --preload, with no window and no redirected
                // output. The process handle is not kept.
                var psi = new ProcessStartInfo
                {
                    FileName = bridge.PythonExe,
                    Arguments = $"-u \"{script}\" --preload",
                    WorkingDirectory = Path.GetDirectoryName(script)!,
                    UseShellExecute = false,
                    CreateNoWindow = true,
                    RedirectStandardOutput = false,
                    RedirectStandardError = false,
                };
                Process.Start(psi);
                // The start time is set only after Process.Start returns, so a launch that throws
                // is retried on the next call instead of being blocked for 45 seconds.
                _loraStartUtc = DateTime.UtcNow;
            }
            catch
            {
                /* best-effort */
            }
        }
    }

    private static async Task<string?> AskOllamaAsync(string text, string? localContext, CancellationToken ct)
    {
        var host = (LocalPrefsStore.ReadEnvValue("OLLAMA_HOST")
                    ?? Environment.GetEnvironmentVariable("OLLAMA_HOST")
                    ?? "http://127.0.0.1:11434").Trim().TrimEnd('/');
        var model = LocalPrefsStore.ReadEnvValue("WS_CHAT_OLLAMA_MODEL");
        if (string.IsNullOrWhiteSpace(model))
            model = Environment.GetEnvironmentVariable("WS_CHAT_OLLAMA_MODEL");
        if (string.IsNullOrWhiteSpace(model))
            model = "evteto-trader";

        var system = SystemGuidelines;
        if (!string.IsNullOrWhiteSpace(localContext))
            system += "\n\nContexto local do app (nao invente alem disso):\n" + localContext.Trim();

        var body = new
        {
            model,
            stream = false,
            options = new { temperature = 0.35 },
            messages = new object[]
            {
                new { role = "system", content = system },
                new { role = "user", content = text },
            },
        };

        try
        {
            var json = JsonSerializer.Serialize(body);
            using var req = new HttpRequestMessage(HttpMethod.Post, host + "/api/chat");
            req.Content = new StringContent(json, Encoding.UTF8, "application/json");
            using var resp = await Http.SendAsync(req, ct).ConfigureAwait(false);
            var payload = await resp.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
            if (!resp.IsSuccessStatusCode)
                return null;
            using var doc = JsonDocument.Parse(payload);
            if (doc.RootElement.TryGetProperty("message", out var msg)
                && msg.TryGetProperty("content", out var content))
            {
                var t = content.GetString()?.Trim();
                return string.IsNullOrWhiteSpace(t) ? null : t;
            }
            if (doc.RootElement.TryGetProperty("response", out var generated))
            {
                var t = generated.GetString()?.Trim();
                return string.IsNullOrWhiteSpace(t) ? null : t;
            }
        }
        catch
        {
            return null;
        }

        return null;
    }

    private static bool _ollamaUp;
    private static DateTime _ollamaProbeUtc = DateTime.MinValue;

    private static bool PreferLocalOllama()
    {
        var env = LocalPrefsStore.ReadEnvValue("WS_CHAT_LOCAL");
        if (string.Equals(env, "0", StringComparison.OrdinalIgnoreCase)
            || string.Equals(env, "false", StringComparison.OrdinalIgnoreCase))
            return false;
        if ((DateTime.UtcNow - _ollamaProbeUtc).TotalSeconds < 20)
            return _ollamaUp;
        _ollamaProbeUtc = DateTime.UtcNow;
        _ollamaUp = ProbeOllamaSync();
        return _ollamaUp;
    }

    private static bool ProbeOllamaSync()
    {
        try
        {
            var host = (LocalPrefsStore.ReadEnvValue("OLLAMA_HOST")
                        ?? Environment.GetEnvironmentVariable("OLLAMA_HOST")
                        ?? "http://127.0.0.1:11434").Trim().TrimEnd('/');
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(2));
            using var req = new HttpRequestMessage(HttpMethod.Get, host + "/api/tags");
            using var resp = Http.Send(req, cts.Token);
            return resp.IsSuccessStatusCode;
        }
        catch
        {
            return false;
        }
    }

    private static bool CloudChatAllowed()
    {
        var env = LocalPrefsStore.ReadEnvValue("WS_CHAT_CLOUD")
                  ?? Environment.GetEnvironmentVariable("WS_CHAT_CLOUD");
        return string.Equals(env, "1", StringComparison.OrdinalIgnoreCase)
               || string.Equals(env, "true", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Posts the model, one system message, one user message and the temperature, using a bearer
    /// key. A send failure of any kind, including cancellation, comes back as (false, 0, "")
    /// instead of an exception.
    /// </summary>
    private static async Task<(bool ok, int status, string body)> SendChatAsync(
        Provider provider,
        string model,
        string system,
        string text,
        CancellationToken ct)
    {
        var requestBody = new
        {
            model,
            messages = new object[]
            {
                new { role = "system", content = system },
                new { role = "user", content = text },
            },
            temperature = 0.4,
        };

        // The request is built outside the try, so only the send and the body read are turned into
        // status 0.
        using var req = new HttpRequestMessage(HttpMethod.Post, provider.ApiBase);
        req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", provider.Key);
        req.Content = new StringContent(JsonSerializer.Serialize(requestBody), Encoding.UTF8, "application/json");

        try
        {
            using var resp = await Http.SendAsync(req, ct).ConfigureAwait(false);
            var payload = await resp.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
            return (resp.IsSuccessStatusCode, (int)resp.StatusCode, payload);
        }
        catch
        {
            return (false, 0, "");
        }
    }

    /// <summary>Proxy de chat — a chave fica no servidor.</summary>
    private static async Task<string> AskViaProxyAsync(string url, string text, string? ctx, CancellationToken ct)
    {
        var body = new { message = text, context = ctx ?? "", client = "evteto-desktop" };
        using var req = new HttpRequestMessage(HttpMethod.Post, url);
        req.Content = new StringContent(JsonSerializer.Serialize(body), Encoding.UTF8, "application/json");
        var email = AuthSession.Email;
        if (!string.IsNullOrWhiteSpace(email))
            req.Headers.TryAddWithoutValidation("X-EvteTo-Email", email);
        using var resp = await Http.SendAsync(req, ct).ConfigureAwait(false);
        var payload = await resp.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
        if (!resp.IsSuccessStatusCode)
            return "Proxy da IA indisponivel. Tente de novo em instantes.";
        try
        {
            using var doc = JsonDocument.Parse(payload);
            // Prefers "reply", then "content". A JSON null value falls back to the raw body, and a
            // body that is not JSON is returned trimmed.
            if (doc.RootElement.TryGetProperty("reply", out var r))
                return r.GetString()?.Trim() ?? payload;
            if (doc.RootElement.TryGetProperty("content", out var c))
                return c.GetString()?.Trim() ?? payload;
        }
        catch { /* use raw */ }

        return payload.Trim();
    }

    /// <summary>
    /// Bundles one cloud provider's name, endpoint, key and default model. Name is compared against
    /// "xai" to choose model settings and fallbacks.
    /// </summary>
    private sealed record Provider(string Name, string ApiBase, string Key, string DefaultModel);

    /// <summary>
    /// The first non-blank key wins, and the "xai" names are checked before the others. For
    /// example, with both XAI_API_KEY and OPENAI_API_KEY set, the "xai" provider is returned.
    /// </summary>
    private static Provider? ResolveProvider()
    {
        foreach (var env in new[] { "XAI_API_KEY", "GROK_API_KEY" })
        {
            var key = ReadKey(env);
            if (!string.IsNullOrWhiteSpace(key))
                return new Provider("xai", "https://api.x.ai/v1/chat/completions", key, "grok-4.3");
        }

        foreach (var env in new[] { "OPENAI_API_KEY", "OPENAI_KEY", "GPT_API_KEY", "CHATGPT_API_KEY" })
        {
            var key = ReadKey(env);
            if (!string.IsNullOrWhiteSpace(key))
                return new Provider("openai", "https://api.openai.com/v1/chat/completions", key, "gpt-4o-mini");
        }

        return null;
    }

    /// <summary>
    /// The process environment wins over the prefs store here, which is the opposite order from
    /// LoraChatBase. It returns the trimmed key, or null when both sources are blank.
    /// </summary>
    private static string? ReadKey(string name)
    {
        var k = Environment.GetEnvironmentVariable(name);
        if (!string.IsNullOrWhiteSpace(k))
            return k.Trim();
        k = LocalPrefsStore.ReadEnvValue(name);
        return string.IsNullOrWhiteSpace(k) ? null : k.Trim();
    }
}
