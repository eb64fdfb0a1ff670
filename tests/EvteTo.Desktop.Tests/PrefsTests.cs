/*
 * These tests load and save the operation preferences and the desktop preferences through
 * LocalPrefsStore, starting each from a fresh user root. They check three things: defaults for
 * missing or unreadable files, clamping and normalizing of what is read, and save rewriting values
 * while keeping keys it does not know. Saving the operation preferences also writes the last
 * broker into the desktop preferences file, so the two files must be read together.
 */
using System.Text.Json;
using EvteTo.Desktop.Services;
using Xunit;

namespace EvteTo.Desktop.Tests;

/// <summary>preferences.json (OperationPrefs) and desktop_prefs.json (DesktopPrefs) through LocalPrefsStore.</summary>
public class PrefsTests
{
    [Fact]
    public void OperationPrefs_load_gives_defaults_for_a_missing_or_broken_file_and_clamps_what_it_reads()
    {
        TestRoot.Fresh();
        // With no file at all, the default goal is 1.5.
        Assert.Equal(1.5, LocalPrefsStore.LoadOperationPrefs().TradingGoalPercent);
        var path = LocalPrefsStore.OperationPrefsPath();
        File.WriteAllText(path, "{ not json");
        Assert.Equal("iq_option", LocalPrefsStore.LoadOperationPrefs().LastBroker);
        // A non-string rotation entry throws inside the load: every value falls back to defaults.
        File.WriteAllText(path, """{"last_broker":"bullex","auto_broker_rotation_order":[1]}""");
        Assert.Equal("iq_option", LocalPrefsStore.LoadOperationPrefs().LastBroker);

        File.WriteAllText(path, """
            {"trading_goal_percent": 9, "trading_stop_loss_percent": 0, "stake_mode": "FIXO", "masa_padrao_781": true,
             "masa_capital_pct": 250, "masa_ops": 1, "masa_wins": 7, "fixed_stake_percent": 0.05, "motor_ia": "Familia",
             "maestro_mercados": "forex", "last_broker": "bullex", "auto_broker_rotation_order": ["IQ", "casa", "iq_option"],
             "trading_time_ranges": [{"label": "Minha", "start": "", "end": "10:00", "active": true}]}
            """);
        var op = LocalPrefsStore.LoadOperationPrefs();
        // A goal of 9 comes back as 1.5, and a stop loss of 0 comes back as 0.1.
        Assert.Equal((1.5, 0.1), (op.TradingGoalPercent, op.TradingStopLossPercent));
        Assert.Equal("fixed", op.StakeMode);
        // Capital 250 is capped at 100, ops 1 is raised to 2, and wins 7 is cut to 2, no more than
        // ops. A stake of 0.05 is raised to 0.1.
        Assert.Equal((100.0, 2, 2, 0.1), (op.MasaCapitalPct, op.MasaOps, op.MasaWins, op.FixedStakePercent));
        // Motor names are lowercased, and the unknown market "forex" becomes "op".
        Assert.Equal(("familia", "op", "bullex"), (op.MotorIa, op.MaestroMercados, op.LastBroker));
        // "IQ" and "iq_option" resolve to the same broker, so one is dropped. "casa" expands to
        // "casatrader".
        Assert.Equal(["iq_option", "casatrader"], op.AutoBrokerRotationOrder);
        // A single stored range is padded to four. The empty start becomes 00:00, and the label is
        // replaced by its positional name.
        Assert.Equal(4, op.TradingTimeRanges.Count);
        var a = op.TradingTimeRanges[0];
        Assert.Equal(("Faixa A", "00:00", "10:00", true), (a.Label, a.Start, a.End, a.Active));
        Assert.Equal(("Faixa B", false), (op.TradingTimeRanges[1].Label, op.TradingTimeRanges[1].Active));

        // Without the masa_padrao_781 flag the stake mode is switched to Masaniello.
        File.WriteAllText(path, """{"stake_mode": "fixed"}""");
        op = LocalPrefsStore.LoadOperationPrefs();
        Assert.Equal(("masaniello", true), (op.StakeMode, op.MasaPadrao781));
    }

    [Fact]
    public void OperationPrefs_save_normalizes_keeps_unknown_keys_and_round_trips()
    {
        TestRoot.Fresh();
        // custom_key is unknown to OperationPrefs and must survive the save.
        File.WriteAllText(LocalPrefsStore.OperationPrefsPath(), """{"custom_key": 42, "trading_goal_percent": 1.0}""");
        // The desktop file's own fields must survive the last_broker that save adds under
        // "operation".
        File.WriteAllText(LocalPrefsStore.PrefsPath(), """{"broker": "bullex", "account_mode": "REAL"}""");

        var op = LocalPrefsStore.LoadOperationPrefs();
        op.LastBroker = "nada";
        // On save, "bullux" is read as bullex, "xyz" is dropped, and the second bullex is removed
        // as a duplicate.
        op.AutoBrokerRotationOrder = ["bullux", "xyz", "casa", "bullex"];
        op.StakeMode = "FIXED";
        op.FixedStakePercent = 2.0;
        op.MasaOps = 300;
        op.MasaWins = 0;
        op.TradingTimeRanges = [new() { Active = false }, new() { Active = false },
            new() { Start = "14:30", End = "17:10", Active = true }];
        LocalPrefsStore.SaveOperationPrefs(op);

        using (var doc = JsonDocument.Parse(File.ReadAllText(LocalPrefsStore.OperationPrefsPath())))
        {
            var r = doc.RootElement;
            Assert.Equal(42, r.GetProperty("custom_key").GetInt32());
            Assert.Equal(1.0, r.GetProperty("trading_goal_percent").GetDouble());
            // An unknown last broker falls back to the first of the cleaned rotation order.
            Assert.Equal("bullex", r.GetProperty("last_broker").GetString());
            Assert.Equal(["bullex", "casatrader"], r.GetProperty("auto_broker_rotation_order").EnumerateArray().Select(e => e.GetString()));
            // "FIXED" is lowercased, and a stake of 2.0 is capped at 1.5.
            Assert.Equal(("fixed", 1.5), (r.GetProperty("stake_mode").GetString(), r.GetProperty("fixed_stake_percent").GetDouble()));
            // Ops 300 is capped at 100, and wins 0 is raised to 1.
            Assert.Equal((100, 1), (r.GetProperty("masa_ops").GetInt32(), r.GetProperty("masa_wins").GetInt32()));
            // Legacy hour keys come from the active range; an end with minutes rounds up to the next hour.
            Assert.Equal((14, 18), (r.GetProperty("trading_window_start_hour").GetInt32(), r.GetProperty("trading_window_end_hour").GetInt32()));
            // Three ranges are saved as four.
            Assert.Equal(4, r.GetProperty("trading_time_ranges").GetArrayLength());
        }
        using (var doc = JsonDocument.Parse(File.ReadAllText(LocalPrefsStore.PrefsPath())))
            Assert.Equal("bullex", doc.RootElement.GetProperty("operation").GetProperty("last_broker").GetString());

        var back = LocalPrefsStore.LoadOperationPrefs();
        Assert.Equal(("fixed", "bullex", 1.0), (back.StakeMode, back.LastBroker, back.TradingGoalPercent));
        // The third range is named by its position, not by what was set.
        Assert.Equal(("Faixa C", "14:30", true), (back.TradingTimeRanges[2].Label, back.TradingTimeRanges[2].Start, back.TradingTimeRanges[2].Active));
        var prefs = LocalPrefsStore.LoadPrefs();
        Assert.Equal(("bullex", "REAL"), (prefs.Broker, prefs.AccountMode));
    }

    [Fact]
    public void DesktopPrefs_missing_fields_and_broken_file_give_defaults_and_save_round_trips()
    {
        TestRoot.Fresh();
        Assert.Equal(("iq", "DEMO"), (LocalPrefsStore.LoadPrefs().Broker, LocalPrefsStore.LoadPrefs().AccountMode));
        File.WriteAllText(LocalPrefsStore.PrefsPath(), """{"broker": "quotex"}""");
        var p = LocalPrefsStore.LoadPrefs();
        // Fields missing from the file keep their defaults: DEMO and "stub".
        Assert.Equal(("quotex", "DEMO", "stub"), (p.Broker, p.AccountMode, p.ProductPlan));
        // A JSON array is not an object, so the whole load falls back to defaults.
        File.WriteAllText(LocalPrefsStore.PrefsPath(), "[]");
        Assert.Equal("iq", LocalPrefsStore.LoadPrefs().Broker);

        LocalPrefsStore.SavePrefs(new DesktopPrefs { Broker = "binomo", AccountMode = "REAL", DailyMeta = "2024-05-10", ProductPlan = "elite" });
        p = LocalPrefsStore.LoadPrefs();
        Assert.Equal(("binomo", "REAL", "2024-05-10", "elite"), (p.Broker, p.AccountMode, p.DailyMeta, p.ProductPlan));
    }
}
