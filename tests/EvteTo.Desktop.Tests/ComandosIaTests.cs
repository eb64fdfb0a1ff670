using System.Text.Json;
using EvteTo.Desktop.Services;
using Xunit;

namespace EvteTo.Desktop.Tests;

public class ComandosIaTests
{
    // Chat/voz: "placar de hoje" é respondido pelo Assistente com os arquivos do robô; o resto vai ao ChatGPT (null).
    [Fact]
    public async Task Placar_is_answered_locally_and_other_text_falls_through()
    {
        var root = TestRoot.Fresh();
        var hoje = DateTime.Now;
        object Linha(int i, string status, double res, string ativo = "EURUSD-OTC", string formato = "yyyy-MM-dd HH:mm:ss") => new
        {
            ts = new DateTimeOffset(hoje.Date.AddHours(9 + i)).ToUnixTimeSeconds(), time = hoje.Date.AddHours(9 + i).ToString(formato),
            ativo, dir = "CALL", status, resultado = res, broker = "bullex", order_id = 100 + i,
        };
        // Yesterday's loss has only a clock time: its day comes from ts.
        File.WriteAllText(Path.Combine(root, "ws_live_trades_bullex.json"), JsonSerializer.Serialize(new { trades = new[] {
            Linha(0, "win", 8.5), Linha(1, "loss", -10), Linha(2, "win", 8.5, "GBPUSD"), Linha(-20, "loss", -10, formato: "HH:mm:ss") } }));

        var placar = await ComandosIa.TentarAsync("EvteTo, qual é o PLACAR de hoje?");
        Assert.Contains("Na Bullex: euro contra o dólar 24h 1 a 1", placar);
        // A spoken pair after a three-letter word still filters the score to that asset.
        Assert.DoesNotContain("libra", await ComandosIa.TentarAsync("EvteTo, como foi o euro dólar hoje?"));
        Assert.Null(await ComandosIa.TentarAsync("Qual a capital da França?"));
        Assert.Null(await ComandosIa.TentarAsync("   "));
    }

    // As frases de ação viram o que o app cumpre: a tag do menu de corretora (TrocarPeloComando),
    // a chave de MenuShellPage.OpenSection ou o botão de força (PedidoCelularAsync).
    [Fact]
    public void Action_phrases_map_to_the_member_they_drive()
    {
        string? Acao(string frase) => ComandosIa.Entender(ComandosIa.Normaliza(frase));
        Assert.Equal("ligar", Acao("EvteTo, liga"));
        Assert.Equal("desligar", Acao("Desliga a IA!"));
        Assert.Equal("ligar", Acao("pode ligar o robô"));
        Assert.Equal("broker:bullex", Acao("muda para a Bullex"));
        Assert.Equal("broker:iq", Acao("troca pra IQ Option"));
        Assert.Equal("broker:pocketoption", Acao("passa para a pocket"));
        Assert.Equal("mode:real", Acao("muda pra conta real"));
        Assert.Equal("secao:chat", Acao("abre o chat"));
        Assert.Equal("secao:config", Acao("vai para as Configurações"));
        Assert.Equal("secao:agentes", Acao("mostra o escritório"));
        Assert.Equal("secao:2b", Acao("abre o EvteTo Pro"));
        Assert.Equal("secao:ia", Acao("volta para a IA"));
        // Perguntas ficam com o Assistente (status, placar) e frases soltas não são comando.
        Assert.Null(Acao("a IA está ligada?"));
        Assert.Null(Acao("mostra o placar"));
        Assert.Null(Acao("ligar para o suporte amanhã"));
    }
}
