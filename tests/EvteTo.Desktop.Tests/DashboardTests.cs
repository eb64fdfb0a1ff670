/*
 * Checks DashboardPage's two status texts. TextoRobo is built from bot_runtime_status.json in the
 * user root, and TextoTreino from the own-model trainer status read through OwnMlTrainer. Both
 * turn file states into fixed Portuguese lines.
 */
using System.Diagnostics;
using EvteTo.Desktop.Services;
using EvteTo.Desktop.Views;
using Xunit;

namespace EvteTo.Desktop.Tests;

public class DashboardTests
{
    // O painel lê bot_runtime_status.json: corretora e fase do robô; um pid morto vale como parado.
    [Fact]
    public void Robot_status_comes_from_the_status_file_and_a_dead_pid_reads_stopped()
    {
        var root = TestRoot.Fresh();
        // This is the text when the status file does not exist.
        Assert.Contains("ainda não rodou", DashboardPage.TextoRobo());
        var status = Path.Combine(root, "bot_runtime_status.json");
        // The test process's own pid stands for a robot that is still alive.
        var vivo = Environment.ProcessId;
        File.WriteAllText(status, $$"""{"phase":"connected","broker":"bullex","pid":{{vivo}},"last_marker":"Conectado DEMO","model":"maestro"}""");
        Assert.Equal("Bullex · conectado · Conectado DEMO\nModelo: maestro", DashboardPage.TextoRobo());

        // Running the "true" command to completion gives a pid whose process has exited. Phase
        // "connected" is then ignored and "parado" is shown.
        using var morto = Process.Start(new ProcessStartInfo("true") { UseShellExecute = false })!;
        morto.WaitForExit();
        File.WriteAllText(status, $$"""{"phase":"connected","broker":"iq_option","pid":{{morto.Id}},"last_marker":"Conectado"}""");
        Assert.Equal("IQ Option · parado", DashboardPage.TextoRobo());
        // Unparseable JSON gives the unreadable-status line.
        File.WriteAllText(status, "{ quebrado");
        Assert.Equal("Status do robô ilegível.", DashboardPage.TextoRobo());
    }

    // Treino -op: o status vivo (heartbeat < 90 s) mostra o progresso; um "running" com heartbeat velho é parado.
    [Fact]
    public void Training_progress_needs_a_fresh_heartbeat()
    {
        TestRoot.Fresh();
        var bridge = new PythonProcessBridge();
        Directory.CreateDirectory(bridge.ModelsDir);
        var agora = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        // asset_index and assets_total show as "(2/5)", and the approved list goes on a second
        // line.
        File.WriteAllText(OwnMlTrainer.StatusPath(bridge),
            $$"""{"running":true,"heartbeat":{{agora}},"phase":"treino","asset":"EURUSD","asset_index":2,"assets_total":5,"round":3,"round_pct":40,"approved":["GBPUSD"]}""");
        Assert.Equal("Rodando · treino · EURUSD (2/5) · rodada 3 · 40%\nAprovados: GBPUSD",
            DashboardPage.TextoTreino(OwnMlTrainer.TryRead(bridge), null));
        // A heartbeat 600 s old counts as stopped. With exit code 1 passed in, the text reports
        // the end and the last_error.
        File.WriteAllText(OwnMlTrainer.StatusPath(bridge), $$"""{"running":true,"heartbeat":{{agora - 600}},"last_error":"sem velas"}""");
        Assert.Equal("O treino terminou (código 1).\nÚltimo erro: sem velas", DashboardPage.TextoTreino(OwnMlTrainer.TryRead(bridge), 1));
    }
}
