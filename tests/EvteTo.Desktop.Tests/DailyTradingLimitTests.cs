/*
 * Covers DailyTradingLimit's two inputs. The first is the engine's ">>> TRADING_LIMIT" JSON line,
 * parsed by ParseMotorLimit. The second is the per-broker, per-account lock files under the user
 * root's daily_risk folder, read by Read. Tests write the lock files through Risk and mostly pass
 * explicit days, so the block-until-next-day rule is checked without the real clock. Enforce and
 * SuggestNextBrokerAfterBlock build on the same files. Expected money texts use Portuguese
 * formatting, with a comma for decimals and a point for thousands.
 */
using EvteTo.Desktop.Services;
using Xunit;

namespace EvteTo.Desktop.Tests;

/// <summary>DailyTradingLimit: the motor's TRADING_LIMIT line and the daily_risk/&lt;broker&gt;_&lt;account&gt;.json lock.</summary>
public class DailyTradingLimitTests
{
    /// <summary>
    /// Writes a raw lock file by name, so a test can create a file whose content disagrees with its
    /// name.
    /// </summary>
    private static void Risk(string name, string json)
    {
        var dir = Path.Combine(LocalPrefsStore.UserRoot(), "daily_risk");
        Directory.CreateDirectory(dir);
        File.WriteAllText(Path.Combine(dir, name), json);
    }

    [Fact]
    public void ParseMotorLimit_accepts_only_a_well_formed_notice_whose_kind_and_signs_agree()
    {
        // A profit of 1234.5 and a pnl of 1.25 are shown as "+1.234,50 (+1,25%)".
        var gain = DailyTradingLimit.ParseMotorLimit(""">>> TRADING_LIMIT {"kind":"gain","profit":1234.5,"pnl_percent":1.25}""");
        Assert.NotNull(gain);
        Assert.True(gain.IsGain && gain.IsFinancialStop);
        Assert.Contains("+1.234,50 (+1,25%)", gain.Message);
        var loss = DailyTradingLimit.ParseMotorLimit(""">>> TRADING_LIMIT {"kind":"loss","profit":-30,"pnl_percent":-5}""");
        Assert.Equal((false, true), (loss!.IsGain, loss.IsFinancialStop));
        Assert.Contains("-30,00 (-5,00%)", loss.Message);
        // A reason field changes the title and is exposed as Reason.
        var guard = DailyTradingLimit.ParseMotorLimit(""">>> TRADING_LIMIT {"kind":"gain","profit":5,"pnl_percent":0.5,"reason":"protecao"}""");
        Assert.Equal(("A IA parou para proteger seu lucro", "protecao"), (guard!.Title, guard.Reason));

        // Each of these is rejected: a gain with a negative profit, an unknown kind, a missing
        // pnl_percent, broken JSON, a line without the ">>>" prefix, and null.
        Assert.Null(DailyTradingLimit.ParseMotorLimit(""">>> TRADING_LIMIT {"kind":"gain","profit":-5,"pnl_percent":1}"""));
        Assert.Null(DailyTradingLimit.ParseMotorLimit(""">>> TRADING_LIMIT {"kind":"meta","profit":5,"pnl_percent":1}"""));
        Assert.Null(DailyTradingLimit.ParseMotorLimit(""">>> TRADING_LIMIT {"kind":"loss","profit":-5}"""));
        Assert.Null(DailyTradingLimit.ParseMotorLimit(">>> TRADING_LIMIT {broken"));
        Assert.Null(DailyTradingLimit.ParseMotorLimit("""TRADING_LIMIT {"kind":"gain","profit":5,"pnl_percent":1}"""));
        Assert.Null(DailyTradingLimit.ParseMotorLimit(null!));
    }

    [Fact]
    public void Read_blocks_on_the_stop_day_for_that_broker_and_account_and_frees_the_next_day()
    {
        TestRoot.Fresh();
        // With no lock file yet, there is no block.
        Assert.Null(DailyTradingLimit.Read("iq", new DateTime(2024, 5, 10)));
        Risk("iq_option_REAL.json", """{"broker":"iq_option","account":"REAL","blocked":true,"kind":"gain","day":"2024-05-10"}""");

        // "iqoption" and "iq" both resolve to the iq_option_REAL file, and account "live" reads as
        // REAL. The message names the day after the stop day.
        var block = DailyTradingLimit.Read("iqoption", new DateTime(2024, 5, 10, 15, 0, 0), "live");
        Assert.NotNull(block);
        Assert.Equal(("A IA parou para guardar seu lucro", true, true), (block.Title, block.IsGain, block.IsFinancialStop));
        Assert.Contains("volta a operar nesta corretora em 11/05/2024", block.Message);
        // An earlier day is also blocked, while the following day is free.
        Assert.NotNull(DailyTradingLimit.Read("iq", new DateTime(2024, 5, 9), "REAL"));
        Assert.Null(DailyTradingLimit.Read("iq", new DateTime(2024, 5, 11), "REAL"));
        // The DEMO account and an unknown broker map to other files, so they stay free.
        Assert.Null(DailyTradingLimit.Read("iq", new DateTime(2024, 5, 10), "DEMO"));
        Assert.Null(DailyTradingLimit.Read("corretora_x", new DateTime(2024, 5, 10), "REAL"));

        var stopped = false;
        // Enforce runs the stop callback when a block is found and returns that block.
        Assert.NotNull(DailyTradingLimit.Enforce("iq", () => stopped = true, new DateTime(2024, 5, 10), "REAL"));
        Assert.True(stopped);
    }

    [Fact]
    public void Read_keeps_the_motor_off_on_a_mismatched_broken_or_unconfirmed_file()
    {
        TestRoot.Fresh();
        var day = new DateTime(2024, 5, 10);
        // The file's broker field disagrees with its name, so it reads as an unavailable limit
        // instead of as no limit.
        Risk("bullex_DEMO.json", """{"broker":"iq_option","account":"DEMO","blocked":true,"kind":"loss","day":"2024-05-10"}""");
        Assert.Equal("Limite diário indisponível", DailyTradingLimit.Read("bullex", day)!.Title);
        Risk("bullex_DEMO.json", "{ broken");
        Assert.Equal("Limite diário indisponível", DailyTradingLimit.Read("bullex", day)!.Title);
        // Kind "order" gives a pending-verification block that is not a financial stop.
        Risk("bullex_DEMO.json", """{"broker":"bullex","account":"DEMO","blocked":true,"kind":"order","day":"2024-05-10"}""");
        var pending = DailyTradingLimit.Read("bullex", day);
        Assert.Equal(("Operação pendente de verificação", false), (pending!.Title, pending.IsFinancialStop));
        // Only blocked set to false frees the broker.
        Risk("bullex_DEMO.json", """{"broker":"bullex","account":"DEMO","blocked":false,"kind":"loss","day":"2024-05-10"}""");
        Assert.Null(DailyTradingLimit.Read("bullex", day));
    }

    [Fact]
    public void Read_shows_the_motor_notice_with_todays_live_result_and_keeps_the_lock_text()
    {
        var root = TestRoot.Fresh();
        var today = DateTime.Today;
        // The baseline of 600 is the base the percent is recomputed on.
        Risk("quotex_DEMO.json", $$"""
            {"broker":"quotex","account":"DEMO","blocked":true,"kind":"loss","day":"{{today:yyyy-MM-dd}}","baseline":600,
             "notice":{"kind":"loss","profit":-50,"pnl_percent":-8.33} }
            """);
        var now = $"{today:yyyy-MM-dd} 10:00:00";
        // Only the -40 loss and the +10 win count: the entry row has no result, the 2000 row is
        // another day, and the clock-only row's ts falls yesterday. So -40 + 10 = -30, and -30 /
        // 600 = -5%.
        File.WriteAllText(Path.Combine(root, "ws_live_trades_quotex.json"), $$"""
            {"trades": [{"status":"loss","resultado":-40,"time":"{{now}}"}, {"status":"win","resultado":10,"time":"{{now}}"},
                        {"status":"entry","time":"{{now}}"}, {"status":"loss","resultado":-70,"time":"2000-01-01 10:00:00"},
                        {"status":"loss","resultado":-70,"time":"10:00:00","ts":{{new DateTimeOffset(today.AddDays(-1).AddHours(10)).ToUnixTimeSeconds()}}}]}
            """);

        var block = DailyTradingLimit.Read("quotex", today);
        Assert.NotNull(block);
        Assert.Equal(("A IA parou para proteger sua banca", false), (block.Title, block.IsGain));
        // Today's settled rows replace the notice's -50; the percent is redone on the baseline.
        Assert.Contains("Perda de hoje: -30,00 (-5,00%)", block.Message);
        Assert.EndsWith("Limpar a lista não muda isso.", block.Message);
        // WithoutDayLockText drops the sentence saying no more entries happen today.
        Assert.DoesNotContain("Hoje ela não faz mais entradas.", DailyTradingLimit.WithoutDayLockText(block).Message);
    }

    [Fact]
    public void Next_broker_after_a_block_is_the_first_later_one_in_the_rotation_without_a_block_today()
    {
        TestRoot.Fresh();
        // The rotation is iq_option, bullex, quotex, with iq active and bullex blocked today, so
        // quotex is suggested.
        LocalPrefsStore.SaveOperationPrefs(new OperationPrefs { AutoBrokerRotationOrder = ["iq_option", "bullex", "quotex"] });
        LocalPrefsStore.SavePrefs(new DesktopPrefs { Broker = "iq", AccountMode = "DEMO" });
        Risk("bullex_DEMO.json", $$"""{"broker":"bullex","account":"DEMO","blocked":true,"kind":"gain","day":"{{DateTime.Today:yyyy-MM-dd}}"}""");
        Assert.Equal("quotex", DailyTradingLimit.SuggestNextBrokerAfterBlock());
        LocalPrefsStore.SavePrefs(new DesktopPrefs { Broker = "quotex", AccountMode = "DEMO" });
        // From quotex, the last broker in the order, nothing follows.
        Assert.Null(DailyTradingLimit.SuggestNextBrokerAfterBlock());
    }
}
