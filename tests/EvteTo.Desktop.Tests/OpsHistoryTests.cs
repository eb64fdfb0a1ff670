/*
 * Each test writes a decision log and per-broker live-trade files into a fresh user root, calls
 * MergeFromLive to fold them into the history file, and checks the result through ReadAll,
 * ReadVisible and the stats calls. Every test starts with Fresh because all tests share one
 * temporary HOME, and history or hide state left by an earlier test would change these counts.
 */
using EvteTo.Desktop.Services;
using Xunit;

namespace EvteTo.Desktop.Tests;

/// <summary>OpsHistoryStore merging ws_trade_decisions.json and ws_live_trades_*.json into ops_history.json.</summary>
public class OpsHistoryTests
{
    private static void Write(string root, string name, string json) => File.WriteAllText(Path.Combine(root, name), json);

    [Fact]
    public void MergeFromLive_merges_decisions_and_live_rows_by_key_and_ComputeStats_sums_the_day()
    {
        var root = TestRoot.Fresh();
        // The decisions spell the asset both as "asset" and as "ativo". d3 has no ts, and d4 is an
        // entry that already carries a negative resultado.
        Write(root, "ws_trade_decisions.json", """
            [{"decision_id": "d1", "asset": "EURUSD-OTC", "direcao": "call", "status": "entry", "stake": 10, "time": "2024-05-10 10:00:00", "ts": 1715335200},
             {"decision_id": "d2", "ativo": "GBPUSD", "status": "loss", "stake": 10, "resultado": 0, "time": "2024-05-10 10:05:00", "ts": 1715335500},
             {"decision_id": "d3", "broker": "bullex", "ativo": "GBPUSD", "status": "win", "resultado": 9, "time": "2024-05-10 10:06:00"},
             {"decision_id": "d4", "ativo": "USDJPY", "status": "entry", "stake": 5, "resultado": -5, "time": "2024-05-10 10:10:00", "ts": 1715335800}]
            """);
        Write(root, "ws_live_trades_iq.json", """
            {"trades": [{"decision_id": "d1", "status": "win", "ts": 1715335260},
                        {"order_id": 77, "ativo": "EURUSD-OTC", "status": "win", "stake": 10, "time": "2024-05-10 11:00:00", "ts": 1715338800},
                        {"order_id": 78, "ativo": "EURUSD", "status": "entry", "stake": 3, "time": "2024-05-11 09:00:00", "ts": 1715410800}]}
            """);

        OpsHistoryStore.MergeFromLive("iq");
        var all = OpsHistoryStore.ReadAll("iq");
        // d3 belongs to another broker; rows without a broker count as this one.
        Assert.Equal(["oid:78", "oid:77", "d4", "d2", "d1"], all.Select(OpsHistoryStore.DisplayKey));
        var d1 = all.Single(t => t.DecisionId == "d1");
        // The live win replaces the decision entry; the entry only fills what the win lacks.
        Assert.Equal(("win", "EURUSD-OTC", 10.0, "iq"), (d1.Status, d1.Ativo, d1.Stake, d1.Broker));
        // d4's negative resultado (-5) turns its "entry" status into a settled loss.
        Assert.Equal("loss", all.Single(t => t.DecisionId == "d4").Status);

        // Worked sum for 2024-05-10: two wins (d1 and 77) at 87% of a stake of 10 give 8.7 each,
        // 17.4 in all. The losses are d2 at -10 and d4 at -5, so the day totals 2.4. Order 78
        // falls on 05-11 and is left out of this day.
        var day = OpsHistoryStore.ComputeStats("iq", new DateTime(2024, 5, 10));
        // Wins without a resultado count 87% of the stake; a loss with resultado 0 counts the whole stake.
        Assert.Equal((2, 2, 0, 50.0), (day.Wins, day.Losses, day.Open, day.WinRate));
        Assert.Equal(2.4, day.Pnl, 6);
        // The asset key is shown as "EUR/USD OTC", not the raw "EURUSD-OTC".
        var eur = day.ByAsset["EUR/USD OTC"];
        Assert.Equal((2, 0), (eur.Item1, eur.Item2));
        Assert.Equal(17.4, eur.Item3, 6);
        Assert.Equal(["2024-05-10"], day.DailySeries.Keys);
        // Without a date, the stats include order 78's open entry, which the dated call left out.
        Assert.Equal(1, OpsHistoryStore.ComputeStats("iq").Open);

        // A later stale entry can't undo a settled row; a settled row with a resultado replaces one without.
        Write(root, "ws_live_trades_iq.json", """
            {"trades": [{"decision_id": "d1", "status": "entry", "ts": 1715335260},
                        {"order_id": 77, "status": "win", "resultado": 9.1, "ts": 1715338800}]}
            """);
        OpsHistoryStore.MergeFromLive("all");
        all = OpsHistoryStore.ReadAll();
        Assert.Equal("win", all.Single(t => t.DecisionId == "d1").Status);
        var o77 = all.Single(t => t.OrderId == 77);
        // The second live file has no ativo for order 77, so the asset kept from the first merge
        // survives beside the new resultado.
        Assert.Equal((9.1, "EURUSD-OTC"), (o77.Resultado, o77.Ativo));
        // After the all-broker merge, d3 can be read under its own broker.
        Assert.Equal("d3", Assert.Single(OpsHistoryStore.ReadAll("bullex")).DecisionId);
    }

    [Fact]
    public void MergeFromLive_skips_a_broken_decision_log_and_writes_nothing_when_nothing_was_read()
    {
        var root = TestRoot.Fresh();
        OpsHistoryStore.MergeFromLive();
        Assert.False(File.Exists(OpsHistoryStore.HistoryPath()));

        Write(root, "ws_trade_decisions.json", "[{ broken");
        Write(root, "ws_live_trades_bullex.json", """{"trades": [{"order_id": 5, "status": "loss", "stake": 4, "time": "2024-05-10 12:00:00"}]}""");
        OpsHistoryStore.MergeFromLive("bullex");
        Assert.Single(OpsHistoryStore.ReadAll("bullex"));
        // A loss with no resultado counts as minus its whole stake: 4 here.
        Assert.Equal(-4, OpsHistoryStore.ComputeStats("bullex").Pnl);
        Assert.Empty(OpsHistoryStore.ReadAll("iq"));

        // Writing the file directly lets the next merge be checked against a history file it
        // cannot parse.
        File.WriteAllText(OpsHistoryStore.HistoryPath(), "{ broken");
        Assert.Empty(OpsHistoryStore.ReadAll());
        // A merge never saves over a history file it could not read.
        OpsHistoryStore.MergeFromLive("bullex");
        Assert.Equal("{ broken", File.ReadAllText(OpsHistoryStore.HistoryPath()));
    }

    [Fact]
    public void HideClosed_hides_settled_rows_of_one_broker_until_ShowHistory()
    {
        var root = TestRoot.Fresh();
        // Order 1 is settled (a win), and order 2 is still open.
        Write(root, "ws_live_trades_iq.json", """{"trades": [{"order_id": 1, "status": "win", "resultado": 8}, {"order_id": 2, "status": "entry"}]}""");
        Write(root, "ws_live_trades_quotex.json", """{"trades": [{"order_id": 3, "status": "loss", "resultado": -5}]}""");
        OpsHistoryStore.MergeFromLive();

        OpsHistoryStore.HideClosed("iq");
        Assert.Equal(2L, Assert.Single(OpsHistoryStore.ReadVisible("iq")).OrderId);
        Assert.Single(OpsHistoryStore.ReadVisible("quotex"));
        // Visible stats follow the hide: the hidden win is gone, and the open entry still counts.
        Assert.Equal((0, 1), (OpsHistoryStore.ComputeVisibleStats("iq").Wins, OpsHistoryStore.ComputeVisibleStats("iq").Open));
        OpsHistoryStore.ShowHistory("iq");
        Assert.Equal(2, OpsHistoryStore.ReadVisible("iq").Count);
    }
}
