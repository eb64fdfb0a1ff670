/*
 * Runs the voice conversation against the stub listener ouvir_ia.py, which reads phrases from the
 * file named by EVTETO_OUVIR_FRASES. The test subscribes to ConversaVoz's Aviso and Conversou
 * events, waits for the listening notice, appends phrases, and checks that only the phrase calling
 * EvteTo is answered. Desligar then ends the listener and clears the saved on-state.
 */
using EvteTo.Desktop.Services;
using Xunit;

namespace EvteTo.Desktop.Tests;

public class ConversaVozTests
{
    [Fact]
    public async Task Only_a_phrase_that_calls_EvteTo_is_answered_and_Desligar_stops_the_listener()
    {
        var script = Path.Combine(TestRoot.Stubs, "evteto_pro", "ouvir_ia.py");
        var frases = Path.Combine(TestRoot.UseStubs(), "ouvir_frases.txt");
        // This must be set before Ligar so the listener reads this file.
        Environment.SetEnvironmentVariable("EVTETO_OUVIR_FRASES", frases);
        // The conversation log and the off marker live under LocalApplicationData/EvteTo.
        var lad = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "EvteTo");

        var escutando = new TaskCompletionSource();
        var conversas = new List<(string Ouvido, string Resposta)>();
        var respondeu = new TaskCompletionSource();
        // TrySetResult lets later notices arrive without throwing.
        Action<string> aviso = m => { if (m.StartsWith("A IA está escutando")) escutando.TrySetResult(); };
        // Each conversation is added under a lock, and the first one completes the wait.
        Action<string, string> conversou = (o, r) => { lock (conversas) conversas.Add((o, r)); respondeu.TrySetResult(); };
        ConversaVoz.Aviso += aviso;
        ConversaVoz.Conversou += conversou;
        VozIa.Mudo = true;   // no speech: the test only follows what she hears and answers
        try
        {
            ConversaVoz.Ligar();
            // Ligar sets both Ativa and Salva.
            Assert.True(ConversaVoz.Ativa && ConversaVoz.Salva);
            await escutando.Task.WaitAsync(TimeSpan.FromSeconds(10));
            // The first line never calls EvteTo and is only logged as ignored; from the second,
            // the heard text is "placar" without the name.
            File.AppendAllText(frases, "o rádio falou do placar\nEvteTo, placar\n");
            await respondeu.Task.WaitAsync(TimeSpan.FromSeconds(15));
            var (ouvido, resposta) = Assert.Single(conversas);
            Assert.Equal("placar", ouvido);
            Assert.False(string.IsNullOrWhiteSpace(resposta));
            Assert.Contains("ignorado, ninguem chamou a IA (pt): o rádio falou do placar",
                File.ReadAllText(Path.Combine(lad, "conversa_voz.log")));
        }
        finally
        {
            // Desligar runs in finally, and the handlers and Mudo are restored, so a failed wait
            // does not leave the listener or the handlers attached.
            ConversaVoz.Desligar();
            ConversaVoz.Aviso -= aviso;
            ConversaVoz.Conversou -= conversou;
            VozIa.Mudo = false;
        }
        Assert.False(ConversaVoz.Ativa);
        Assert.False(ConversaVoz.Salva);
        // Desligar writes conversa_desligada.txt, and the stub process is gone within 5 s.
        Assert.True(File.Exists(Path.Combine(lad, "conversa_desligada.txt")));
        Assert.True(TestRoot.Until(() => TestRoot.Children(script).Count == 0, 5));
    }
}
