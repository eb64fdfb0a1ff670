using System.Globalization;
using EvteTo.Desktop.Services;
using Xunit;

namespace EvteTo.Desktop.Tests;

/// <summary>LimpezaRemota: the admin's remote wipe archives history and risk memory once per newer stamp.</summary>
public class LimpezaRemotaTests
{
    private static readonly string[] History =
        ["ws_live_trades_iq.json", "ops_history.json", "hidden_operations.json", "ws_trade_decisions.json", "price_trace_1.json"];

    private static void Seed(string root)
    {
        foreach (var f in History.Append("preferences.json"))
            File.WriteAllText(Path.Combine(root, f), "{}");
        Directory.CreateDirectory(Path.Combine(root, "daily_risk"));
        File.WriteAllText(Path.Combine(root, "daily_risk", "iq_option_DEMO.json"), "{}");
    }

    [Fact]
    public void Aplicar_archives_history_and_risk_only_for_a_newer_stamp()
    {
        var root = TestRoot.Fresh();
        var marca = Path.Combine(root, "limpeza_remota.txt");
        var now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        Seed(root);

        Assert.False(LimpezaRemota.Aplicar(0));
        // First contact with a stamp older than 48 h: remembered, nothing archived.
        Assert.False(LimpezaRemota.Aplicar(now - 3 * 86400));
        Assert.Equal(now - 3 * 86400, double.Parse(File.ReadAllText(marca), CultureInfo.InvariantCulture));
        Assert.All(History, f => Assert.True(File.Exists(Path.Combine(root, f))));

        // Newer than the stamp already applied (even if old): everything is moved into one backup folder.
        Assert.True(LimpezaRemota.Aplicar(now - 2 * 86400 - 600));
        var backup = Assert.Single(Directory.GetDirectories(root, "backup_limpeza_remota_*"));
        Assert.All(History, f => Assert.False(File.Exists(Path.Combine(root, f))));
        Assert.All(History, f => Assert.True(File.Exists(Path.Combine(backup, f))));
        Assert.True(File.Exists(Path.Combine(backup, "daily_risk", "iq_option_DEMO.json")));
        Assert.Empty(Directory.GetFiles(Path.Combine(root, "daily_risk")));
        Assert.True(File.Exists(Path.Combine(root, "preferences.json")));

        // The same stamp (within half a second) is not applied twice.
        Seed(root);
        Assert.False(LimpezaRemota.Aplicar(now - 2 * 86400 - 600 + 0.4));
        Assert.True(File.Exists(Path.Combine(root, "ops_history.json")));
    }

    [Fact]
    public void Aplicar_applies_a_recent_stamp_on_a_machine_without_a_marker()
    {
        var root = TestRoot.Fresh();
        Seed(root);
        Assert.True(LimpezaRemota.Aplicar(DateTimeOffset.UtcNow.ToUnixTimeSeconds() - 60));
        Assert.False(File.Exists(Path.Combine(root, "ws_live_trades_iq.json")));
    }
}
