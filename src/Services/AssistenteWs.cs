namespace EvteTo.Desktop.Services;

using System.Collections.Concurrent;
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;

/// <summary>
/// O Assistente WS — chat embutido em cada página do EvteTo.
///
/// Responde sobre o ASSUNTO DA PÁGINA (placar de hoje, conexão e saldo, última entrada) lendo as mesmas
/// fontes da própria página. Guarda as últimas trocas da conversa para dar contexto à próxima pergunta e
/// tira senha, token e outros segredos de qualquer texto que vá para o chat.
/// </summary>
public static class AssistenteWs
{
    // ---------- Memória de conversa (curto prazo) ----------
    // O app guarda as últimas trocas com a pessoa e as devolve como "conversa recente" para o prompt.
    // A memória é montada aqui a partir do que o app registrou de verdade e expira depois de 10 minutos.

    private static readonly object Gate = new();
    /// <summary>
    /// Oldest exchange sits at index 0; Lembrar trims from the front and MemoriaParaContexto prints
    /// in this order, so the prompt reads oldest first.
    /// </summary>
    private static readonly List<Troca> Trocas = new();
    private const int MaxTrocas = 6;                          // últimas trocas guardadas (até 6)
    private static readonly TimeSpan Validade = TimeSpan.FromMinutes(10); // acima disso a memória é esquecida

    private static string? _assunto, _ativo, _corretora;      // assunto da conversa atual (foco de retorno)
    private static DateTime _quando = DateTime.MinValue;

    private sealed record Troca(DateTime Quando, string Pedido, string Resposta);

    /// <summary>Guarda uma troca (o que a pessoa pediu e o que o Assistente respondeu) na memória recente.</summary>
    public static void Lembrar(string pedido, string resposta)
    {
        // Blank exchanges are dropped so they never take one of the six slots.
        if (string.IsNullOrWhiteSpace(pedido) || string.IsNullOrWhiteSpace(resposta)) { return; }
        lock (Gate)
        {
            // The reply is passed through Limpar before being stored, so a secret the assistant
            // echoed never re-enters the prompt; the request is stored as given. Request cut at
            // 200 chars, reply at 300, each plus "..." when cut.
            Trocas.Add(new Troca(DateTime.Now, Corta(pedido.Trim(), 200), Corta(Limpar(resposta).Trim(), 300)));
            // Keeps at most MaxTrocas entries: adding a seventh drops the oldest.
            while (Trocas.Count > MaxTrocas) { Trocas.RemoveAt(0); }
        }
    }

    /// <summary>
    /// Monta o bloco de "conversa recente" a ser injetado no prompt. Vazio se faz mais de 10 min que a troca.
    /// </summary>
    public static string MemoriaParaContexto()
    {
        lock (Gate)
        {
            var limite = DateTime.Now - Validade;
            // Expiry is applied only here, on read, so stale exchanges stay in the list until the
            // next context request.
            Trocas.RemoveAll(x => x.Quando < limite);
            if (Trocas.Count == 0) { return ""; }
            var sb = new StringBuilder("\nConversa recente com a pessoa (mais antiga primeiro; use para entender o que ela quer dizer agora):");
            foreach (var x in Trocas)
            {
                sb.Append("\nPessoa: ").Append(x.Pedido).Append("\nWS Trader: ").Append(x.Resposta);
            }
            return sb.ToString();
        }
    }

    /// <summary>
    /// The "..." is added after the cut, so a cut string is n + 3 chars long.
    /// </summary>
    private static string Corta(string s, int n) => s.Length > n ? s[..n] + "..." : s;

    // ---------- Higiene ----------
    private static readonly Regex Segredo = new(
        @"(?i)\b(senha|password|pass|token|ssid|session(_?id)?|2fa|totp|chave|api[_\s-]?key|secret|segredo|cookie|codigo\s+de\s+seguranca)\b(\s*(da|do|de)\s+\w+)?\s*(e|é|:|=)\s*[""']?\S+",
        RegexOptions.Compiled);
    /// <summary>
    /// Any run of 32 or more letters, digits, '_' or '-' is hidden too, so a long plain identifier
    /// in the text is also replaced.
    /// </summary>
    private static readonly Regex TokenLongo = new(
        @"\b(sk-[A-Za-z0-9_\-]{8,}|[A-Za-z0-9_\-]{32,}|eyJ[A-Za-z0-9_\-\.]{20,})\b", RegexOptions.Compiled);
    /// <summary>
    /// Eats the spaces or hyphens before "otc" as well, so "EURUSD-OTC" becomes "EURUSD 24h" with a
    /// single space.
    /// </summary>
    private static readonly Regex Otc = new(@"(?i)[\s-]*\botc\b", RegexOptions.Compiled);

    /// <summary>Tira segredo e token de qualquer texto que vá pro chat ou pro gerador, e troca o "OTC" por "24h".</summary>
    public static string Limpar(string texto)
    {
        // Null comes back as an empty string; an empty string comes back unchanged.
        if (string.IsNullOrEmpty(texto)) { return texto ?? ""; }
        // Troca o segredo INTEIRO (rótulo + valor) por uma nota curta, para o valor nunca ser repetido à pessoa.
        var semSegredo = Segredo.Replace(texto, m => m.Groups[1].Value + " (não mostro)");
        semSegredo = TokenLongo.Replace(semSegredo, "[escondido]");
        return Otc.Replace(semSegredo, " 24h");
    }

    // ---------- Vocabulário de mercado (fala da pessoa -> código do ativo/moedas) ----------
    private static readonly Dictionary<string, string> Codigo = new()
    {
        ["euro"] = "EUR", ["dolar australiano"] = "AUD", ["dolar neozelandes"] = "NZD",
        ["dolar canadense"] = "CAD", ["dolar"] = "USD", ["libra"] = "GBP", ["iene"] = "JPY",
        ["franco"] = "CHF", ["real"] = "BRL"
    };
    private static readonly string[] Moedas =
        { "EUR","USD","GBP","JPY","AUD","NZD","CAD","CHF","BRL","MXN","TRY","ZAR","SGD","NOK","SEK","PLN","HKD","XAU","XAG","BTC","ETH" };

    // ---------- Nome falado (curto e natural) — nunca o código, o barulho, nem o "OTC" solto ----------
    internal static readonly Dictionary<string, string> NomeFalado = new()
    {
        ["EUR"] = "euro", ["USD"] = "dólar", ["GBP"] = "libra", ["JPY"] = "iene", ["AUD"] = "dólar australiano",
        ["NZD"] = "dólar neozelandês", ["CAD"] = "dólar canadense", ["CHF"] = "franco suíço",
        ["BRL"] = "real", ["XAU"] = "ouro", ["BTC"] = "bitcoin", ["ETH"] = "ethereum"
    };

    /// <summary>Descobre o ativo citado na fala ("euro e dólar", "EUR/USD", "eurousd OTC") e devolve o código do app.</summary>
    internal static string? AtivoDaFrase(string t)
    {
        // Expects lower-case text without accents: the patterns and dictionary keys are all lower
        // case and accent-free.
        var a = t;
        // Multi-word names come before plain "dolar" in the dictionary, so "dolar australiano"
        // becomes "aud" before "dolar" alone could turn it into "usd".
        foreach (var (por, cod) in Codigo)
        {
            a = Regex.Replace(a, @"\b" + por + @"\b", " " + cod.ToLowerInvariant() + " ");
        }
        // Drops linking words so "euro contra o dolar" reduces to "eur usd" and the pair pattern
        // can match.
        a = Regex.Replace(a, @"\b(contra|o|a|com)\b", " ");
        // The second code is a lookahead, so a three-letter word before the first currency
        // ("foi eur usd") does not use up that currency.
        for (var m = Regex.Match(a, @"\b([a-z]{3})\s*/?\s*(?=([a-z]{3})\b)"); m.Success; m = m.NextMatch())
        {
            var b = m.Groups[1].Value.ToUpperInvariant();
            var c = m.Groups[2].Value.ToUpperInvariant();
            // Takes the first valid pair and skips same-currency pairs; "eur eur" returns nothing
            // from this pass.
            if (Moedas.Contains(b) && Moedas.Contains(c) && b != c) { return b + c; }
        }
        // Runs on the original text, not the rewritten one, to catch joined forms like "eurusd".
        for (var m = Regex.Match(t, @"\b([a-z]{6})\b"); m.Success; m = m.NextMatch())
        {
            var w = m.Value.ToUpperInvariant();
            if (Moedas.Contains(w[..3]) && Moedas.Contains(w[3..]) && w[..3] != w[3..]) { return w; }
        }
        if (Regex.IsMatch(t, @"\bbitcoin\b")) { return "BTCUSD"; }
        if (Regex.IsMatch(t, @"\bouro\b")) { return "XAUUSD"; }
        return null;
    }

    /// <summary>Detecta a corretora citada pela falada ("na IQ Option", "Bullex", "Casa Trader", "Quotex").</summary>
    internal static string? CorretoraDaFrase(string t)
    {
        var mm = Regex.Match(t, @"\b(iq(\s*option)?|i\s*q|bullex|bulex|casa\s*trader|quotex|cotex|binomo|pocket(\s*option)?)\b");
        if (!mm.Success) { return null; }
        var x = mm.Value.Replace(" ", "");
        // Every spelling of IQ, including a spaced "i q", maps to "iq"; anything that gets past
        // the pattern and none of the prefixes must be Pocket and becomes "pocketoption".
        return x.StartsWith("iq") || x == "iq" || (x.StartsWith("i") && x.Length <= 2) ? "iq"
             : x.StartsWith("bul") ? "bullex"
             : x.StartsWith("casa") ? "casatrader"
             : x.StartsWith("quo") || x.StartsWith("cot") ? "quotex"
             : x.StartsWith("bin") ? "binomo"
             : "pocketoption";
    }

    // ============================================================
    // Assunto da página: o Assistente responde sobre o que esta
    // tela tem (placar, como está, última entrada, conexão).
    // ============================================================

    /// <summary>Normaliza o nome do ativo do app para a chave estável usada no placar: 'EURUSD-OTC' -> 'EURUSD'.</summary>
    private static string ChaveAtivo(string? raw) => Regex.Replace((raw ?? "").ToUpperInvariant(), @"(-?OTC|[^A-Z0-9])", "");

    /// <summary>O nome falado do ativo: 'EURUSD-OTC' -> 'euro contra o dólar 24h'. Nunca lê o código nem o 'OTC' solto.</summary>
    internal static string NomeAtivo(string? raw)
    {
        var otc = (raw ?? "").ToUpperInvariant().Contains("OTC");
        var key = ChaveAtivo(raw);
        // Only a six-letter key whose two halves both have spoken names is read out as a pair; any
        // other key is returned as it stands, and an empty one as "-".
        var nome = key.Length == 6
            && NomeFalado.TryGetValue(key[..3], out var b)
            && NomeFalado.TryGetValue(key[3..], out var q)
            ? b + " contra o " + q : (string.IsNullOrEmpty(key) ? "-" : key);
        return otc ? nome + " 24h" : nome;    // 'OTC' falado como 'vinte e quatro horas', nunca letra por letra
    }

    private static string Corretora(string? broker) => Views.AiCockpitPage.NomeCorretoraFalado(NormalizaCorretora(broker));

    private static string NormalizaCorretora(string? b)
    {
        var k = (b ?? "").Trim().ToLowerInvariant();
        return k switch
        {
            "iq" or "iq_option" or "iqoption" => "iq",
            "casa" or "casatrader" => "casatrader",
            "pocket" or "pocketoption" => "pocketoption",
            _ => k
        };
    }

    /// <summary>
    /// Only WIN and LOSS count as closed; any other result gives false and leaves win false.
    /// </summary>
    private static bool Fechada(LiveTradeRow t, out bool win)
    {
        var r = LiveTradesReader.MapResult(t);
        win = r == "WIN";
        return r is "WIN" or "LOSS";
    }

    /// <summary>
    /// Responde sobre a página conforme o pedido. Devolve null se a pergunta não é sobre o assunto da página.
    /// Lê as mesmas fontes da própria página (OpsHistoryStore e o runtime da corretora), então não inventa número.
    /// </summary>
    public static string? Perguntar(string t)
    {
        var ativo = AtivoDaFrase(t);
        var corretora = CorretoraDaFrase(t);
        string? assunto = null;
        // Placar matches score words, or "como foi/estamos" tied to an asset or to the day.
        // Mentioning settings or balance cancels it, so the status branch can take over.
        if (Regex.IsMatch(t, @"\b(placar|resultados?\s+(de\s+)?hoje|quant[oa]s?\s+(win|loss|acert|err|ganh|perd|vitoria|derrota)\w*|acertos|desempenho|ganhamos|perdemos)\b")
            || (Regex.IsMatch(t, @"\bcomo\s+(foi|fomos|estamos|vamos)\b") && (ativo != null || Regex.IsMatch(t, @"\b(hoje|o\s+dia|dia)\b"))))
        {
            if (!Regex.IsMatch(t, @"\b(configurac|saldo)\w*")) { assunto = "placar"; }
        }
        // Checks run in order and a later match overrides an earlier one: ultima beats status, and
        // status beats placar.
        if (Regex.IsMatch(t, @"\b(conectad\w*|conexao|saldo|banca|status|online|funcionando|esta\s+rodando|ta\s+rodando|esta\s+ligad\w*|ta\s+ligad\w*)\b")) { assunto = "status"; }   // "está rodando / está ligada"
        if (Regex.IsMatch(t, @"\b(ultima\s+(entrada|operac\w*|ordem)|por\s*que\s+(entrou|entrei|ela\s+entrou|voce\s+entrou)|o\s+que\s+(a\s+ia|voce|ela)\s+(esta|ta)\s+vendo|o\s+que\s+(esta|ta)\s+vendo|o\s+que\s+(voce|ela)\s+(viu|ve)|leitura\s+atual|motivo\s+da\s+entrada)\b")) { assunto = "ultima"; }
        // Pergunta de seguimento sem assunto e sem ativo/corretora nova: "e na Bullex", "e o euro", "na IQ" -> herda o assunto da fala anterior
        if (assunto is null && (ativo != null || corretora != null)
            && Regex.IsMatch(t, @"^\s*(e|e\s+(na|no|a|o|da|do)|e\s+agora\s+(na|no))\b") && t.Trim().Split(' ').Length <= 6)
        {
            // Inherits the topic only while it is still inside Validade. An asset or broker that
            // is not named is taken from the previous turn, but only when the other one was named
            // now.
            lock (Gate) { if (_assunto != null && DateTime.Now - _quando < Validade) { assunto = _assunto; if (ativo is null) { ativo = corretora is null ? null : _ativo; } if (corretora is null) { corretora = ativo is null ? null : _corretora; } } }
        }
        if (assunto is null) { return null; }                          // nao e sobre a pagina atual

        // The focus is saved under Gate so the next follow-up can inherit it.
        lock (Gate) { _assunto = assunto; _ativo = ativo; _corretora = corretora; _quando = DateTime.Now; }   // lembra o foco da conversa
        return assunto switch { "placar" => Placar(corretora, ativo), "status" => Status(corretora), _ => Ultima(corretora, ativo) };
    }

    /// <summary>Placar de hoje de todas as corretoras/ativos (uso interno).</summary>
    internal static string PlacarHoje() { try { return Placar(null, null); } catch { return "-"; } }

    private static string Placar(string? corretora, string? ativo)
    {
        // A failed merge is ignored and the history already on disk is read instead.
        try { OpsHistoryStore.MergeFromLive(); } catch { /* gravação do log pode estar em uso agora */ }
        var rows = OpsHistoryStore.ReadAll(corretora, DateTime.Today);
        // The filter compares against ChaveAtivo, so the asset code must already have no OTC
        // suffix, as AtivoDaFrase returns it.
        if (ativo != null) { rows = rows.Where(r => ChaveAtivo(r.Ativo) == ativo).ToList(); }
        var onde = (corretora == null ? "" : " na " + Corretora(corretora)) + (ativo == null ? "" : " no " + NomeAtivo(ativo));
        if (rows.Count == 0) { return "Hoje ainda não tem entradas" + onde + "."; }
        var partes = new List<string>();
        foreach (var g in rows.GroupBy(r => NormalizaCorretora(r.Broker)).OrderBy(g => g.Key))
        {
            // Por ativo, com o OTC separado do mercado aberto.
            var porAtivo = g.GroupBy(r => (ChaveAtivo(r.Ativo), (r.Ativo ?? "").ToUpperInvariant().Contains("OTC")))
                .Select(g => { int w = 0, l = 0, o = 0; foreach (var r in g) { if (Fechada(r, out var wn)) { if (wn) { w++; } else { l++; } } else if (LiveTradesReader.MapResult(r) == "OPEN") { o++; } } return (ativo: NomeAtivo(g.First().Ativo), w, l, o, total: w + l + o); })
                .OrderByDescending(x => x.total).Take(6)
                .Select(x => $"{x.ativo} {x.w} a {x.l}" + (x.o > 0 ? $" e {x.o} aberta{(x.o > 1 ? "s" : "")}" : ""));
            var key = g.Key;
            var nome = string.IsNullOrEmpty(key) ? "corretora sem nome" : Corretora(key);
            partes.Add("Na " + nome + ": " + string.Join("; ", porAtivo) + ".");
        }
        return "Placar de hoje, por ativo (vitórias a derrotas). " + string.Join(" ", partes);
    }

    private static string Status(string? corretora)
    {
        var ai = Views.AiCockpitPage.Atual;
        var iaLigada = ai?.IaLigada ?? false;
        var conta = ai?.ContaAtual ?? "demo";
        var tipo = conta.Equals("REAL", StringComparison.OrdinalIgnoreCase) ? "conta real" : "conta demo";
        var conn = LiveTradesReader.TryReadRuntimeConnected(out var corrRodando, out var err);
        var runtimePhase = LiveTradesReader.ReadRuntimePhase().Phase;   // idle | connecting | connected | error
        // When no broker is running, falls back to the last broker saved in local preferences.
        var corrAtiva = NormalizaCorretora(string.IsNullOrEmpty(corrRodando) ? LocalPrefsStore.LoadOperationPrefs().LastBroker : corrRodando);
        // If the user asked about a broker other than the active one, the reply says so and tells
        // them how to switch instead of reporting status.
        if (corretora != null && corrAtiva != corretora)
        {
            return $"{(iaLigada ? "A IA está ligada" : "A IA está desligada")}. O app está na {Corretora(corrAtiva)}, não na {Corretora(corretora)}. " +
                   $"Para trocar, diga \"muda para a {Corretora(corretora)}\".";
        }
        var corr = string.IsNullOrEmpty(corrAtiva) ? "corretora" : Corretora(corrAtiva);
        string head;
        if (conn) { head = "A " + corr + " está conectada, " + tipo; }
        else if (runtimePhase.Equals("connecting", StringComparison.OrdinalIgnoreCase)) { head = "A " + corr + " está conectando, " + tipo; }
        else if (runtimePhase.Equals("error", StringComparison.OrdinalIgnoreCase)) { head = "A " + corr + " deu erro na conexão; desligue e ligue a IA de novo"; }
        else { head = "A " + corr + " não está conectada agora, " + tipo; }
        // The balance is only shown while connected and when above zero.
        if (conn && LiveTradesReader.TryReadAccountBalance(corrAtiva, out var saldo) && saldo > 0)
        {
            // Formats in pt-BR and strips a ",00" so a whole amount reads as "1.500 reais".
            head += (", saldo de " + saldo.ToString("N2", new CultureInfo("pt-BR")) + " reais").Replace(",00 reais", " reais");
        }
        return head + ". " + (iaLigada ? "A IA está ligada" : "A IA está desligada") + ".";
    }

    private static string Ultima(string? corretora, string? ativo)
    {
        try { OpsHistoryStore.MergeFromLive(); } catch { /* gravação do log pode estar em uso agora */ }
        var rows = OpsHistoryStore.ReadAll(corretora);
        if (ativo != null) { rows = rows.Where(r => ChaveAtivo(r.Ativo) == ativo).ToList(); }
        var ia = Views.AiCockpitPage.Atual;
        var iaLigada = ia?.IaLigada ?? false;
        // Takes the first row as the latest, so ReadAll must return rows newest first.
        var r = rows.FirstOrDefault();
        if (r == null) { return (iaLigada ? "A IA está ligada olhando os gráficos, mas ainda não entrou" : "A IA está desligada e não tem entrada") + (ativo == null ? "" : " no " + NomeAtivo(ativo)) + "."; }
        var dir = (r.Dir ?? "").ToUpperInvariant().Contains("PUT") ? "PUT, para baixo" : "CALL, para cima";
        var resultado = LiveTradesReader.MapResult(r) switch { "WIN" => "deu vitória", "LOSS" => "deu derrota", "EMPATE" => "deu empate", "OPEN" => "ainda está aberta", _ => "ficou sem resultado" };
        var sb = new StringBuilder($"{(iaLigada ? "A IA está ligada. " : "")}A última entrada foi {dir} no {NomeAtivo(r.Ativo)}, às {LiveTradesReader.FormatTime(r.Time)}, na {Corretora(r.Broker)}, e {resultado}.");
        if (!string.IsNullOrWhiteSpace(r.MotivoIa)) { sb.Append(" O que ela viu: ").Append(Corta(r.MotivoIa.Trim().TrimEnd('.'), 220)).Append('.'); }
        if (r.FatosFavor is { Count: > 0 } a) { sb.Append(" A favor: ").Append(string.Join(", ", a.Take(3))).Append('.'); }
        if (r.FatosContra is { Count: > 0 } c) { sb.Append(" Contra: ").Append(string.Join(", ", c.Take(2))).Append('.'); }
        return sb.ToString();
    }
}
