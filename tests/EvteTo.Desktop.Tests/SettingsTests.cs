using EvteTo.Desktop.Services;
using Xunit;

namespace EvteTo.Desktop.Tests;

/// <summary>
/// The Settings page's saves. SettingsPage itself can't be built without a running UI (its brushes need
/// Uno's dispatcher), so these make the store calls its handlers make, with the values they build.
/// </summary>
public class SettingsTests
{
    [Fact]
    public void Salvar_writes_both_files_and_the_page_reads_its_choices_back()
    {
        TestRoot.Fresh();
        // SaveAll_Click: desktop prefs first, then the operation prefs (which also land in desktop_prefs.json "operation").
        LocalPrefsStore.SavePrefs(new DesktopPrefs { Broker = "bullex", AccountMode = "REAL", DailyMeta = "2025-03-04", ProductPlan = "premium" });
        LocalPrefsStore.SaveOperationPrefs(new OperationPrefs
        {
            AutoBrokerRotationEnabled = true, AutoBrokerRotationMode = "auto",
            AutoBrokerRotationOrder = ["bullex", "quotex"], LastBroker = "bullex",
            TradingTimeRanges = [new() { Start = "09:00", End = "12:30", Active = false }, new() { Start = "14:00", End = "18:00", Active = true },
                new() { Start = "00:00", End = "00:00" }, new() { Start = "19:00", End = "21:20" }],
            WsPlanId = "padrao", TradingStopLossPercent = 2.2, TradingGoalPercent = 0.8, StakeMode = "fixed",
            MotorIa = "maestro", MaestroMercados = "otc", FixedStakePercent = 1.2, MasaPadrao781 = true,
        });

        // What LoadFromDisk reads to fill the page again.
        var p = LocalPrefsStore.LoadPrefs();
        Assert.Equal(("bullex", "REAL", "2025-03-04", "premium"), (p.Broker, p.AccountMode, p.DailyMeta, p.ProductPlan));
        var op = LocalPrefsStore.LoadOperationPrefs();
        Assert.Equal((true, "auto"), (op.AutoBrokerRotationEnabled, op.AutoBrokerRotationMode));
        Assert.Equal(["bullex", "quotex"], op.AutoBrokerRotationOrder);
        Assert.Equal([("09:00", "12:30", false), ("14:00", "18:00", true)],
            op.TradingTimeRanges.Take(2).Select(r => (r.Start, r.End, r.Active)));
        Assert.Equal(("padrao", 2.2, 0.8), (op.WsPlanId, op.TradingStopLossPercent, op.TradingGoalPercent));
        Assert.Equal(("fixed", 1.2, "otc"), (op.StakeMode, op.FixedStakePercent, op.MaestroMercados));
    }

    [Fact]
    public async Task Broker_logins_land_under_the_keys_the_page_and_the_engine_read()
    {
        AccountTests.Stubs();
        // SettingsPage.CredChaves: e-mail key and secret keys per broker.
        var chaves = new Dictionary<string, (string Chave, string[] Segredos)>
        {
            ["iq_option"] = ("IQ_EMAIL", ["IQ_PASSWORD"]),
            ["bullex"] = ("BULLEX_EMAIL", ["BULLEX_PASSWORD", "BULLUX_PASS"]),
            ["casatrader"] = ("CASATRADER_EMAIL", ["CASATRADER_PASS"]),
            ["quotex"] = ("QUOTEX_EMAIL", ["QUOTEX_PASS"]),
            ["binomo"] = ("BINOMO_EMAIL", ["BINOMO_PASS"]),
            ["pocketoption"] = ("POCKET_EMAIL", ["POCKET_PASS"]),
        };
        File.WriteAllText(LocalPrefsStore.EnvPath(), "OUTRA=1\n");
        var bridge = new PythonProcessBridge();
        foreach (var (b, (chave, segredos)) in chaves)
        {
            // SaveCred_Click's dictionary.
            var kv = new Dictionary<string, string> { [chave] = b + "@x.example" };
            if (b == "bullex") kv["BULLUX_EMAIL"] = b + "@x.example";
            foreach (var s in segredos) kv[s] = "senha-" + b;
            Assert.True(LocalPrefsStore.SaveEnvValues(kv).Ok);
            Assert.True((await bridge.TestBrokerLoginAsync(b, "demo")).Ok, b);
        }
        // ShowCredBroker reads the e-mail and the first secret back, for every broker at once.
        foreach (var (b, (chave, segredos)) in chaves)
            Assert.Equal((b + "@x.example", "senha-" + b), (LocalPrefsStore.ReadEnvValue(chave), LocalPrefsStore.ReadEnvValue(segredos[0])));
        Assert.Equal("1", LocalPrefsStore.ReadEnvValue("OUTRA"));
        Assert.NotEmpty(Directory.GetFiles(Path.Combine(LocalPrefsStore.UserRoot(), "backup_env")));
    }
}
