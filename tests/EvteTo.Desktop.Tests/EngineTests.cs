/*
 * Exercises PythonProcessBridge and related services against the stub engine, one test per flow:
 * starting and stopping the live motor, stopping on the day's goal with broker rotation, login
 * checks with a verification code, an engine left from an earlier run, recovery of open trades,
 * the MCP token check, and the own-model trainer. Setup must run first in each test, because it
 * sets the pace variable and the user root before any bridge is created. Tests poll with Until and
 * stop the motor in finally, so a failing assert still stops it.
 */
using System.Diagnostics;
using EvteTo.Desktop.Services;
using Xunit;
using static EvteTo.Desktop.Tests.TestRoot;

namespace EvteTo.Desktop.Tests;

/// <summary>The engine bridge against the stand-in engine stubs/ws_boot.py, at a fast pace.</summary>
public class EngineTests
{
    /// <summary>Empty user root, the stand-ins' repo, a candle of `pace` seconds, and broker logins.</summary>
    static string Setup(double pace, string env = "IQ_EMAIL=ana@x.com\nIQ_PASSWORD=segredo1\nBULLEX_EMAIL=ana@x.com\nBULLEX_PASSWORD=segredo1\n")
    {
        // The invariant culture keeps the decimal point, so 0.4 is not written as "0,4".
        Environment.SetEnvironmentVariable("EVTETO_STUB_PACE", pace.ToString(System.Globalization.CultureInfo.InvariantCulture));
        var root = UseStubs();
        // Broker logins go to the root's .env file; passing "" leaves none.
        File.WriteAllText(Path.Combine(root, ".env"), env);
        return root;
    }

    [Fact]
    public void Arming_puts_a_trade_in_the_pages_files_and_stop_ends_it()
    {
        Setup(0.4);
        try
        {
            // A second bridge sees the motor started through Live, refuses another start, and
            // reports the broker and account in canonical form.
            Assert.StartsWith("Start OK", PythonProcessBridge.Live.StartMotor("iq", "demo"));
            var other = new PythonProcessBridge();
            Assert.True(other.IsMotorRunning);
            Assert.Equal("Motor ja rodando", other.StartMotor("iq", "demo"));
            Assert.Equal(("iq_option", "DEMO"), (other.ActiveBroker, other.ActiveAccount));
            LiveTradeRow? row = null;
            Assert.True(Until(() =>
            {
                // Trades reach the history only after MergeFromLive copies them from the live
                // files, so the merge is repeated on each poll.
                OpsHistoryStore.MergeFromLive("iq");
                row = OpsHistoryStore.ReadAll("iq", DateTime.Today).FirstOrDefault();
                return row != null;
            }, 20));
            // The row carries five valid entry candles.
            Assert.Equal(5, row!.EntryCandles!.Count(c => c.IsValid));
            Assert.True(row.GraficoIa!.Velas!.Count >= 10 && row.LiveAlignment!.Ready);
            Assert.Contains("DECISAO FINAL", row.MotivoIa);
            // The account balance is read from the live files.
            Assert.True(LiveTradesReader.TryReadAccountBalance("iq", out var balance) && balance > 0);
            Assert.Equal("Motor parado", other.StopMotor());
            // After the stop, neither the shared bridge nor the orphan check sees a motor.
            Assert.False(PythonProcessBridge.Live.IsMotorRunning || other.IsOrphanLiveMotorAlive());
        }
        finally { PythonProcessBridge.Live.StopMotor(); }
    }

    [Fact]
    public void Engine_stops_on_the_days_goal_and_its_auto_sequence_moves_to_the_next_broker()
    {
        Setup(0.3);
        var bridge = new PythonProcessBridge();
        // The small goal and stop percentages let the stub engine reach a limit quickly.
        var prefs = new OperationPrefs { TradingGoalPercent = 0.1, TradingStopLossPercent = 0.1, StakeMode = "fixed", FixedStakePercent = 1.5 };
        try
        {
            LocalPrefsStore.SaveOperationPrefs(prefs);
            Assert.StartsWith("Start OK", bridge.StartMotor("iq", "demo"));
            // The engine exits by itself; afterwards MotorLimit holds a financial stop and the
            // lock file for iq exists.
            Assert.True(Until(() => !bridge.IsMotorRunning, 30));
            Assert.True(bridge.MotorLimit is { IsFinancialStop: true });
            Assert.NotNull(DailyTradingLimit.Read("iq", null, "DEMO"));
            // With no rotation configured, there is no sequence message.
            Assert.Null(bridge.SequenceMessage);

            // With the "auto" rotation the engine itself skips the blocked IQ Option, trades Bullex
            // until its limit and ends the sequence.
            prefs.AutoBrokerRotationEnabled = true;
            prefs.AutoBrokerRotationMode = "auto";
            prefs.AutoBrokerRotationOrder = ["iq_option", "bullex"];
            LocalPrefsStore.SaveOperationPrefs(prefs);
            Assert.StartsWith("Start OK", bridge.StartMotor("iq", "demo"));
            // RotatedToBroker reports the broker the engine switched to while the auto sequence
            // runs.
            Assert.True(Until(() => bridge.RotatedToBroker == "bullex" && bridge.IsAutoSequenceActive, 10));
            Assert.True(Until(() => !bridge.IsMotorRunning, 30));
            Assert.False(bridge.IsAutoSequenceActive);
            Assert.NotNull(bridge.SequenceMessage);
            Assert.NotNull(DailyTradingLimit.Read("bullex", null, "DEMO"));
        }
        finally { bridge.StopMotor(); }
    }

    [Fact]
    public async Task Login_test_reports_missing_logins_and_passes_a_verification_code_back()
    {
        // The empty .env has no logins, so the check fails with kind "sem_login".
        var root = Setup(0.3, "");
        var bridge = new PythonProcessBridge();
        var (ok, kind, _) = await bridge.TestBrokerLoginAsync("bullex", "demo");
        Assert.Equal((false, "sem_login"), (ok, kind));

        // IQ_2FA=1 makes the stub broker ask for a verification code.
        File.WriteAllText(Path.Combine(root, ".env"), "IQ_EMAIL=ana@x.com\nIQ_PASSWORD=segredo1\nIQ_2FA=1\n");
        string? asked = null;
        Action<string> answer = text =>
        {
            asked = text;
            // The last six characters of the inbox file's last line are sent back as the code
            // through EnviarCodigo.
            var mail = File.ReadAllLines(Path.Combine(root, "stub_broker_inbox.txt")).Last();
            PythonProcessBridge.EnviarCodigo(mail[^6..]);
        };
        PythonProcessBridge.CodigoPedido += answer;
        try
        {
            (ok, kind, _) = await bridge.TestBrokerLoginAsync("iq", "demo");
            Assert.True(ok && kind == null && asked != null);
        }
        finally { PythonProcessBridge.CodigoPedido -= answer; }
    }

    [Fact]
    public void An_engine_left_by_an_earlier_run_is_seen_and_stopped()
    {
        var root = Setup(0.4);
        // Starts ws_boot.py directly, outside any bridge, so it becomes an engine that no bridge
        // owns.
        var info = new ProcessStartInfo(PythonProcessBridge.ResolvePython()) { RedirectStandardOutput = true };
        info.ArgumentList.Add(Path.Combine(Stubs, "ws_boot.py"));
        info.ArgumentList.Add("--broker");
        info.ArgumentList.Add("iq");
        using var earlier = Process.Start(info)!;
        try
        {
            var bridge = new PythonProcessBridge();
            // It is seen as an orphan, not as the bridge's own motor. StartMotor still refuses,
            // and StopMotor ends it and removes ws_boot.pid.
            Assert.True(Until(bridge.IsOrphanLiveMotorAlive, 10));
            Assert.False(bridge.IsMotorRunning);
            Assert.Equal("Motor ja rodando", bridge.StartMotor("iq", "demo"));
            Assert.Equal("Motor parado", bridge.StopMotor());
            Assert.True(earlier.WaitForExit(5000));
            Assert.False(bridge.IsOrphanLiveMotorAlive() || File.Exists(Path.Combine(root, "ws_boot.pid")));
        }
        finally { if (!earlier.HasExited) earlier.Kill(); }
    }

    [Fact]
    public void Recovery_settles_a_trade_left_open_by_the_engine()
    {
        // Slower candles make the stop land while a trade is still open.
        Setup(2.0);
        var bridge = new PythonProcessBridge();
        bool Open() => LiveTradesReader.ReadTrades("iq").Any(t => LiveTradesReader.MapResult(t) == "OPEN");
        try
        {
            bridge.StartMotor("iq", "demo");
            // The motor is stopped only after an OPEN row appears, leaving that trade unsettled.
            Assert.True(Until(Open, 60));
        }
        finally { bridge.StopMotor(); }
        Assert.True(Open());
        // Recovery is retried until it succeeds, after which no row is OPEN and no recovery is
        // running.
        Assert.True(Until(() => bridge.RecoverPendingResults("iq", "demo").Ok, 10));
        Assert.False(Open() || PythonProcessBridge.IsResultRecoveryRunning);
    }

    [Fact]
    public void Mcp_token_test_needs_a_saved_token_of_the_right_form()
    {
        Setup(1.0, "");
        var bridge = new PythonProcessBridge();
        // With no saved token, the test fails.
        Assert.False(bridge.TestIqMcp(25000).Ok);
        LocalPrefsStore.SaveIqMcpToken("mcp_3f9a7c21d4e84b0fa6c2");
        Assert.True(bridge.TestIqMcp(25000).Ok);
    }

    [Fact]
    public void Own_model_trainer_starts_reports_results_and_stops()
    {
        Setup(1.0);
        var bridge = new PythonProcessBridge();
        Directory.CreateDirectory(bridge.CandlesDir);
        // The zigzag is learnt (the reversal rule hits every held-out candle) and approved.
        string Csv(Func<int, double> close) => "time,open,high,low,close\n"
            + string.Join("\n", Enumerable.Range(0, 200).Select(i => $"t{i},1,1,1,{close(i).ToString(System.Globalization.CultureInfo.InvariantCulture)}"));
        // EURUSD alternates between two closes on every candle, while GBPUSD rises steadily with a
        // bump every third candle.
        File.WriteAllText(Path.Combine(bridge.CandlesDir, "EURUSD.csv"), Csv(i => 1.08 + (i % 2) * 0.001));
        File.WriteAllText(Path.Combine(bridge.CandlesDir, "GBPUSD.csv"), Csv(i => 1.26 + i * 0.0001 + (i % 3 == 0 ? 0.0003 : 0)));
        try
        {
            Assert.Equal("Treino -op iniciado", OwnMlTrainer.Start(bridge));
            OwnMlTrainStatus? st = null;
            // Waits until both assets have results and the phase is "aguardando".
            Assert.True(Until(() => (st = OwnMlTrainer.TryRead(bridge)) is { Last.Count: 2, Phase: "aguardando" }, 20));
            Assert.True(st!.Alive && st.AssetsTotal == 2 && st.Last.All(r => r.ProvaN > 0));
            Assert.Contains("EURUSD", st.Approved);
            // The log line arrives through the output reader, on its own time.
            Assert.True(Until(() => OwnMlTrainer.TailLog(bridge, 5).Contains("APROVADO"), 10));
            // A second Start is refused while the trainer runs.
            Assert.Equal("O treino -op ja esta rodando", OwnMlTrainer.Start(bridge));
        }
        finally { Assert.StartsWith("Treino -op parado", OwnMlTrainer.Stop(bridge)); }
    }
}
