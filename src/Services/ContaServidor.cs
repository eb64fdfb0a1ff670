using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;

namespace EvteTo.Desktop.Services;

/// <summary>
/// Interface da área do cliente do Terminal EvteTo. O Desktop NÃO finge
/// conta nem saldo: lê o estado real via subprocesso ancorado
/// (desktop_conta.py), que fala com o servidor. Falha por qualquer razão →
/// resposta {"ok":false,...}; o operador vê a conta inativa.
/// Um pedido JSON por chamada no stdin; resultado = último {"ok":...} da saída.
/// </summary>
public static class ContaServidor
{
    // Únicos links de checkout aceitos do servidor (Stripe real). Qualquer
    // outra origem é rejeitada — o servidor informa a URL, mas o cliente não
    // abre o que não reconhece (defesa em profundidade).
    private static readonly string[] CheckoutPrefixes =
    {
        "https://checkout.stripe.com/",
        "https://buy.stripe.com/",
    };

    public sealed record Pacote(string Id, string Nome, long Creditos, string Preco);
    public sealed record Conta(
        bool Ok, string? Erro, string? Mensagem,
        long Saldo, string Plano,
        IReadOnlyList<Pacote> Pacotes,
        long SaldoTeste = 0, double LimparAte = 0, bool TesteUsadoPc = false,
        PedidoCelular? Comando = null);
    public sealed record PedidoCelular(long Id, string Acao);
    public sealed record Celular(
        bool Ok, string? Mensagem, string? Codigo = null,
        int ExpiraSeg = 0, bool Ligado = false,
        string? Nome = null, bool Totp = false);
    public sealed record DoisFatores(bool Ok, string? Mensagem, bool Ativo = false,
                                     string? Segredo = null, string? Uri = null);
    public sealed record Uso(bool Ok, long Chamadas, long TokensEntrada,
                             long TokensSaida, long CreditosGastos);

    public static async Task<Conta> GetContaAsync(CancellationToken ct = default)
    {
        using var doc = await RunAsync(new { cmd = "conta" }, ct).ConfigureAwait(false);
        var r = doc.RootElement;
        if (!Bool(r, "ok"))
        {
            // On failure the balance is 0 and there are no packs, so the UI shows the account as
            // inactive.
            return new Conta(false, Str(r, "error"), Str(r, "message"),
                             0, "", Array.Empty<Pacote>());
        }
        var pacotes = new List<Pacote>();
        if (r.TryGetProperty("pacotes", out var arr) && arr.ValueKind == JsonValueKind.Array)
        {
            // Pack fields that are absent become empty strings or 0 rather than dropping the pack.
            foreach (var p in arr.EnumerateArray())
                pacotes.Add(new Pacote(Str(p, "id") ?? "", Str(p, "nome") ?? "",
                                       Long(p, "creditos"), Str(p, "preco") ?? ""));
        }
        // Pedido pendente vindo do celular: só "ligar" ou "desligar" valem.
        PedidoCelular? comando = null;
        if (r.TryGetProperty("comando", out var cmd) && cmd.ValueKind == JsonValueKind.Object)
        {
            var acao = Str(cmd, "acao");
            if (acao == "ligar" || acao == "desligar")
                comando = new PedidoCelular(Long(cmd, "id"), acao);
        }
        return new Conta(true, null, null,
                         Long(r, "saldo"), Str(r, "plano") ?? "", pacotes,
                         // Saldo de teste e desligar na nuvem vêm no mesmo /conta.
                         Long(r, "saldo_teste"),
                         r.TryGetProperty("limpar_ate", out var la)
                          && la.ValueKind == JsonValueKind.Number && la.TryGetDouble(out var lad) ? lad : 0,
                         Bool(r, "teste_usado_pc"),
                         comando);
    }

    // Liga/desliga a verificação em duas etapas de login. Resposta esperada:
    // {"ok":true, "ativo":bool}, com "segredo" e "uri" (para o QR) quando ligando.
    public static async Task<DoisFatores> DoisFatoresAsync(string sub, string codigo = "", CancellationToken ct = default)
    {
        using var doc = await RunAsync(new { cmd = "2fa", sub, codigo }, ct).ConfigureAwait(false);
        var r = doc.RootElement;
        if (!Bool(r, "ok")) return new DoisFatores(false, Str(r, "message") ?? "Não foi possível falar com a conta EvteTo.");
        return new DoisFatores(true, null, Bool(r, "ativo"), Str(r, "segredo"), Str(r, "uri"));
    }

    // Vínculo do celular: o app mostra o código e o prazo de validade.
    public static async Task<Celular> TelegramAsync(string sub, CancellationToken ct = default)
    {
        using var doc = await RunAsync(new { cmd = "telegram", sub }, ct).ConfigureAwait(false);
        var r = doc.RootElement;
        if (!Bool(r, "ok")) return new Celular(false, Str(r, "message") ?? "Não foi possível falar com a conta EvteTo.");
        // Contrato do desktop_conta.py: {"ok","codigo","expira_em_seg","ligado","nome","totp"}.
        return new Celular(true, null, Str(r, "codigo"), (int)Long(r, "expira_em_seg"), Bool(r, "ligado"),
                           Str(r, "nome"), Bool(r, "totp"));
    }

    // Avisa o celular do resultado da execução (liga/desliga concluído ou
    // falhou). cmd comando_ok do desktop_conta.py.
    public static async Task ComandoOkAsync(long id, string resposta, CancellationToken ct = default)
    {
        // The reply is discarded, so a failed notice goes unnoticed by the caller.
        using var _ = await RunAsync(new { cmd = "comando_ok", id, resposta }, ct).ConfigureAwait(false);
    }

    // Consumo de IA — endpoint do servidor; zeros quando indisponível.
    public static async Task<Uso> GetUsoAsync(int dias = 30, CancellationToken ct = default)
    {
        using var doc = await RunAsync(new { cmd = "uso", dias }, ct).ConfigureAwait(false);
        var r = doc.RootElement;
        if (!Bool(r, "ok")) return new Uso(false, 0, 0, 0, 0);
        return new Uso(true, Long(r, "chamadas"), Long(r, "tokens_entrada"), Long(r, "tokens_saida"), Long(r, "creditos_gastos"));
    }

    // Compra de pacote de créditos: o servidor devolve a URL do checkout e o
    // cliente paga no navegador. O app NÃO toca no gateway: só abre o link.
    public static async Task<(bool ok, string message)> ComprarAsync(string pacoteId, CancellationToken ct = default)
    {
        using var doc = await RunAsync(new { cmd = "comprar", pacote = pacoteId }, ct).ConfigureAwait(false);
        var r = doc.RootElement;
        if (!Bool(r, "ok")) return (false, Str(r, "message") ?? "Nao foi possivel abrir o pagamento.");
        var url = Str(r, "url") ?? "";
        // The comparison is ordinal, and each prefix ends in a slash, so hosts that merely start
        // with the same text are rejected.
        if (!CheckoutPrefixes.Any(p => url.StartsWith(p, StringComparison.Ordinal)))
            return (false, "Link de pagamento invalido.");
        // UseShellExecute hands the URL to the default browser. Without it, Start would try to run
        // the URL as an executable.
        try { Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }); }
        catch { return (false, "Nao foi possivel abrir o navegador."); }
        return (true, "Pagamento aberto no navegador. Os creditos entram assim que o pagamento for confirmado.");
    }

    public static async Task<(bool ok, string content)> ChatAsync(string sistema, string texto, CancellationToken ct = default)
    {
        // O Desktop passa o modo da conta; o Python chama a API.
        string mode = "DEMO";
        // If the prefs can't be read, or hold no mode, the request is sent as DEMO.
        try { mode = LocalPrefsStore.LoadPrefs().AccountMode ?? "DEMO"; } catch { }
        using var doc = await RunAsync(
            new { cmd = "chat", sistema, texto, modo = mode }, ct).ConfigureAwait(false);
        var r = doc.RootElement;
        if (!Bool(r, "ok")) return (false, Str(r, "message") ?? "A IA EvteTo nao respondeu agora.");
        return (true, Str(r, "content") ?? "");
    }

    // Registra a suspensão no servidor; isto é só o registro, falha
    // silenciosa. cmd 'parado'.
    public static async Task ParadoAsync(string motivo, CancellationToken ct = default)
    {
        // The outcome is ignored, matching the "record only" contract above.
        using var _ = await RunAsync(new { cmd = "parado", motivo }, ct).ConfigureAwait(false);
    }

    public static async Task SairAsync(CancellationToken ct = default)
    {
        using var _ = await RunAsync(new { cmd = "sair" }, ct).ConfigureAwait(false);
    }

    // ── subprocesso ancorado ──

    internal static async Task<JsonDocument> RunAsync(object payload, CancellationToken ct)
    {
        var falha = JsonDocument.Parse(
            "{\"ok\":false,\"error\":\"exception\",\"message\":\"Falha ao falar com a conta EvteTo.\"}");
        try
        {
            // If the repo root is missing, the exception lands in the catch below and yields the
            // failure document.
            var repo = PythonProcessBridge.FindRepoRoot() ?? throw new FileNotFoundException();
            var script = Path.Combine(repo, "desktop_conta.py");
            if (!File.Exists(script)) return falha;

            // UTF-8 with no BOM, so nothing is prepended to the request.
            UTF8Encoding utf8 = new(false);
            var psi = new ProcessStartInfo
            {
                FileName = PythonProcessBridge.ResolvePython(),
                WorkingDirectory = repo,                 // âncora do repo
                UseShellExecute = false, CreateNoWindow = true,
                RedirectStandardInput = true, RedirectStandardOutput = true,
                RedirectStandardError = true,
                StandardInputEncoding = utf8,
                StandardOutputEncoding = utf8,
                StandardErrorEncoding = utf8,
            };
            psi.ArgumentList.Add(script);
            // Both variables force Python to use UTF-8 for stdio whatever the Windows code page
            // is, matching the encodings set above.
            psi.Environment["PYTHONIOENCODING"] = "utf-8";
            psi.Environment["PYTHONUTF8"] = "1";

            using var proc = Process.Start(psi);
            if (proc == null) return falha;

            // The bytes go straight to the base stream. The encoder was built without a BOM, so
            // the script receives bare JSON.
            await proc.StandardInput.BaseStream.WriteAsync(
                utf8.GetBytes(JsonSerializer.Serialize(payload)), ct).ConfigureAwait(false);
            // Closing stdin marks the end of the single JSON request; the script reads until end
            // of input.
            proc.StandardInput.Close();

            var outTask = proc.StandardOutput.ReadToEndAsync(ct);
            // Stderr is drained even though it is never read, so the child cannot block on a full
            // pipe.
            _ = proc.StandardError.ReadToEndAsync(ct);

            var waitTask = proc.WaitForExitAsync(ct);
            var completed = await Task.WhenAny(waitTask, Task.Delay(TimeSpan.FromSeconds(30), ct)).ConfigureAwait(false);
            // On timeout or cancellation the whole process tree is killed, because the script may
            // have started children of its own. A cancellation is rethrown; a timeout reports the
            // account as failed.
            if (completed != waitTask) { try { proc.Kill(entireProcessTree: true); } catch { } ct.ThrowIfCancellationRequested(); return falha; }

            // A leading BOM is stripped in case the script's output starts with one.
            var outp = (await outTask.ConfigureAwait(false) ?? "").Trim().TrimStart('\uFEFF');

            // The result is the last object starting with {"ok" in the output, so earlier log
            // lines from the script are skipped. For example, "starting\n{"ok":true,"saldo":5}" is
            // parsed from the brace onward.
            var idx = outp.LastIndexOf("{\"ok\"", StringComparison.Ordinal);
            if (idx < 0) return falha;
            // Trailing text after the object makes Parse throw, which the outer catch turns into
            // the failure document.
            var resultado = JsonDocument.Parse(outp[idx..]);
            // The failure document is released only on this path. Every other exit returns it to
            // the caller, whose using disposes it.
            falha.Dispose();
            return resultado;
        }
        // Cancelamento é controle (fechamento do app), nunca estado de conta:
        // propaga para o chamador em vez de cair em conta inativa espúria.
        catch (OperationCanceledException) { throw; }
        catch { return falha; }
    }

    /// <summary>
    /// Gives null for missing keys and non-string values, including JSON null.
    /// </summary>
    internal static string? Str(JsonElement e, string k) =>
        e.TryGetProperty(k, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;
    /// <summary>
    /// Only a JSON true counts. The string "true", the number 1, or a missing key all give false.
    /// </summary>
    internal static bool Bool(JsonElement e, string k) =>
        e.TryGetProperty(k, out var v) && v.ValueKind == JsonValueKind.True;
    /// <summary>
    /// A missing key, a non-number, a fraction or a value outside the long range all give 0.
    /// </summary>
    private static long Long(JsonElement e, string k) =>
        e.TryGetProperty(k, out var v) && v.ValueKind == JsonValueKind.Number && v.TryGetInt64(out var n) ? n : 0;
}
