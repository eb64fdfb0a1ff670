using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.UI.Xaml.Controls;
using EvteTo.Desktop.Views;

namespace EvteTo.Desktop.Services;

/// <summary>
/// Comandos locais do chat e da conversa por voz: ligar/desligar a IA, trocar corretora ou conta,
/// abrir uma tela do menu e as perguntas sobre a página (placar, status, última entrada). Tudo o
/// mais volta null e segue para o ChatGPT.
/// </summary>
public static class ComandosIa
{
    /// <summary>A frase inteira é o pedido: "liga", "desliga a IA", "pode ligar o robô".
    /// "Está ligada?" não casa aqui e fica para o status do Assistente.</summary>
    private static readonly Regex Forca = new(
        @"^(?:pode\s+|por\s+favor\s+)?(des)?(?:liga|ligar|ligue)(?:\s+(?:a|o))?(?:\s+(?:ia|robo|motor))?(?:\s+(?:agora|ai|por\s+favor))?$",
        RegexOptions.Compiled);
    /// <summary>"muda para a Bullex", "troca pra conta real" — o mesmo "muda para a ..." que o Assistente ensina.</summary>
    private static readonly Regex Muda = new(
        @"^(?:muda|mude|mudar|troca|troque|trocar|passa|passe|vai|va|vamos)\b.*\b(?:para|pra|pro|pela|pelo)\b", RegexOptions.Compiled);
    private static readonly Regex Abre = new(
        @"^(?:abre|abra|abrir|mostra|mostre|mostrar|vai|va|ir|volta|volte|muda|mude|troca|troque)\b", RegexOptions.Compiled);
    /// <summary>Telas do menu pela chave de <see cref="MenuShellPage.OpenSection"/>; "ia" por último, por ser a palavra mais comum.</summary>
    private static readonly (string Chave, string Nome, Regex Palavra)[] Secoes =
    {
        ("dashboard", "o Dashboard", new(@"\b(dashboard|painel)\b")),
        ("chat", "o Chat", new(@"\bchat\b")),
        ("agentes", "o Escritório", new(@"\b(escritorio|agentes)\b")),
        ("2b", "o EvteTo Pro", new(@"\bevteto\s+pro\b")),
        ("config", "as Configurações", new(@"\b(configurac\w*|ajustes)\b")),
        ("ia", "a tela da IA", new(@"\b(ia|cockpit)\b")),
    };

    /// <summary>Resposta do comando local, ou null quando o texto não é comando (vai ao ChatGPT).</summary>
    public static async Task<string?> TentarAsync(string texto)
    {
        var t = Normaliza(texto);
        if (t.Length == 0) return null;
        var acao = Entender(t);
        if (acao is null) return AssistenteWs.Perguntar(t);
        return await NaTelaAsync(() => CumprirAsync(acao));
    }

    /// <summary>Minúsculas, sem acento e sem o nome da IA na frente, como o Assistente espera.</summary>
    internal static string Normaliza(string? texto)
    {
        var d = (texto ?? "").Trim().ToLowerInvariant().Normalize(NormalizationForm.FormD);
        var sb = new StringBuilder(d.Length);
        foreach (var c in d)
            if (CharUnicodeInfo.GetUnicodeCategory(c) != UnicodeCategory.NonSpacingMark) sb.Append(c);
        var t = Regex.Replace(sb.ToString().Normalize(NormalizationForm.FormC), @"\s+", " ");
        t = Regex.Replace(t, @"^((ei|oi|ok)[\s,]+)?evteto\b(?!\s+pro\b)[\s,.:!-]*", "");
        return t.Trim(' ', ',', '.', '!', '?', '-');
    }

    /// <summary>O pedido como o app o cumpre: "ligar"/"desligar", uma tag do menu de corretora
    /// ("broker:bullex", "mode:real") ou "secao:&lt;chave&gt;"; null quando não é pedido de ação.</summary>
    internal static string? Entender(string t)
    {
        var forca = Forca.Match(t);
        if (forca.Success) return forca.Groups[1].Success ? "desligar" : "ligar";
        if (Muda.IsMatch(t))
        {
            if (AssistenteWs.CorretoraDaFrase(t) is { } corretora) return "broker:" + corretora;
            if (Regex.Match(t, @"\b(real|demo)\b") is { Success: true } conta) return "mode:" + conta.Value;
        }
        if (Abre.IsMatch(t))
            foreach (var s in Secoes)
                if (s.Palavra.IsMatch(t)) return "secao:" + s.Chave;
        return null;
    }

    private static async Task<string> CumprirAsync(string acao)
    {
        // Sem conta aberta (fora do menu) nenhum comando age.
        if (Menu() is not { } menu) return "Entre na sua conta para usar os comandos do app.";
        if (acao.StartsWith("secao:", StringComparison.Ordinal))
        {
            var chave = acao["secao:".Length..];
            menu.OpenSection(chave);
            return "Abrindo " + Secoes.First(s => s.Chave == chave).Nome + ".";
        }
        var ia = await TelaIaAsync(menu);
        if (ia is null) return "O app não conseguiu abrir a tela da IA.";
        if (acao is "ligar" or "desligar")
            // Mesmo toque do botão de força que o pedido do celular usa.
            return (await ia.PedidoCelularAsync(acao == "ligar")).Replace(" pelo celular", "");
        var ligadaAntes = ia.IaLigada;
        ia.TrocarPeloComando(acao);
        var feito = acao.StartsWith("mode:", StringComparison.Ordinal)
            ? "Pronto, agora na conta " + (acao == "mode:real" ? "real" : "demo") + "."
            : "Pronto, agora na " + AiCockpitPage.NomeCorretoraFalado(acao["broker:".Length..]) + ".";
        return ligadaAntes && !ia.IaLigada ? feito + " A IA foi desligada na troca; ligue de novo se quiser continuar." : feito;
    }

    private static MenuShellPage? Menu() => App.RootWindow?.Content is Frame { Content: MenuShellPage menu } ? menu : null;

    /// <summary>A tela da IA aberta (carregada: Atual guarda a última, mesmo fora da tela); se não estiver, abre pelo menu e espera até 5 s por ela. Também o pedido do celular.</summary>
    internal static async Task<AiCockpitPage?> TelaIaAsync(MenuShellPage menu)
    {
        if (AiCockpitPage.Atual is not { IsLoaded: true })
        {
            menu.OpenSection("ia");
            for (var i = 0; i < 20 && AiCockpitPage.Atual is not { IsLoaded: true }; i++) await Task.Delay(250);
        }
        return AiCockpitPage.Atual is { IsLoaded: true } ia ? ia : null;
    }

    /// <summary>A conversa por voz chama de fora da tela: o pedido roda na fila da janela.</summary>
    private static Task<string> NaTelaAsync(Func<Task<string>> acao)
    {
        var fila = App.RootWindow?.DispatcherQueue;
        if (fila is null || fila.HasThreadAccess) return acao();
        var feito = new TaskCompletionSource<string>();
        if (!fila.TryEnqueue(async () =>
            {
                try { feito.SetResult(await acao()); }
                catch (Exception ex) { feito.SetException(ex); }
            }))
            feito.SetResult("O app não conseguiu atender agora.");
        return feito.Task;
    }
}
