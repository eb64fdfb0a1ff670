using System.Diagnostics;
using System.Reflection;
using EvteTo.Desktop.Views;
using Xunit;

namespace EvteTo.Desktop.Tests;

public class AgentesServerTests
{
    // Escritório: a página liga a sala (python -m treino_ia.sala_agentes no repo) e espera /dados responder.
    [Fact]
    public async Task Agentes_page_starts_the_office_and_waits_for_dados()
    {
        TestRoot.UseStubs();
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
            // The page's own office answers, not some other server on the port.
            Assert.False(sala.HasExited);
        }
        finally { sala.Kill(true); sala.WaitForExit(); }
    }
}
