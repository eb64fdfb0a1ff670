using System.Diagnostics;
using System.Reflection;
using System.Text.Json;
using EvteTo.Desktop.Views;
using Xunit;

namespace EvteTo.Desktop.Tests;

public class AgentesServerTests
{
    // Escritório: a página liga a sala (python -m treino_ia.sala_agentes no repo) e espera /dados responder.
    [Fact]
    public async Task Agentes_page_starts_the_office_and_dados_reflects_todays_trades()
    {
        var root = TestRoot.Fresh();
        var dir = AppContext.BaseDirectory;
        while (!File.Exists(Path.Combine(dir, "global.json"))) dir = Path.GetDirectoryName(dir)!;
        Environment.SetEnvironmentVariable("EVTETO_REPO", Path.Combine(dir, "stubs"));
        var agora = DateTime.Now;
        File.WriteAllText(Path.Combine(root, "ws_live_trades_quotex.json"), JsonSerializer.Serialize(new
        {
            trades = new object[]
            {
                new { ts = new DateTimeOffset(agora).ToUnixTimeSeconds(), time = agora.ToString("yyyy-MM-dd HH:mm:ss"), ativo = "EURUSD", dir = "PUT", status = "win", resultado = 8.7 },
                new { ts = new DateTimeOffset(agora).ToUnixTimeSeconds() + 1, time = agora.ToString("yyyy-MM-dd HH:mm:ss"), ativo = "GBPUSD", dir = "CALL", status = "entry" },
                new { ts = 1.0, time = "2001-01-01 10:00:00", ativo = "EURUSD", dir = "PUT", status = "loss", resultado = -10.0 },
            },
        }));

        var t = typeof(AgentesPage);
        var noAr = t.GetMethod("NoArAsync", BindingFlags.NonPublic | BindingFlags.Static)!;
        t.GetMethod("LigarSala", BindingFlags.NonPublic | BindingFlags.Static)!.Invoke(null, null);
        var sala = (Process)t.GetField("_sala", BindingFlags.NonPublic | BindingFlags.Static)!.GetValue(null)!;
        try
        {
            var ok = false;
            for (var i = 0; i < 20 && !ok; i++)
                if (!(ok = await (Task<bool>)noAr.Invoke(null, null)!)) await Task.Delay(250);
            Assert.True(ok);
            using var http = new HttpClient();
            using var doc = JsonDocument.Parse(await http.GetStringAsync("http://127.0.0.1:8790/dados"));
            var quotex = doc.RootElement.GetProperty("agentes").EnumerateArray().Single(a => a.GetProperty("corretora").GetString() == "quotex");
            Assert.Equal((2, 1, 0, 1, "entrada aberta"), (quotex.GetProperty("entradas").GetInt32(), quotex.GetProperty("vitorias").GetInt32(),
                quotex.GetProperty("derrotas").GetInt32(), quotex.GetProperty("abertas").GetInt32(), quotex.GetProperty("estado").GetString()));
            Assert.Equal("GBPUSD", quotex.GetProperty("ultima").GetProperty("ativo").GetString());
            Assert.Contains("Quotex", await http.GetStringAsync("http://127.0.0.1:8790/?app=1&t=1"));
        }
        finally { sala.Kill(true); sala.WaitForExit(); }
    }
}
