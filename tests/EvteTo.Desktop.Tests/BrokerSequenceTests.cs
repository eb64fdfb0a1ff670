/*
 * Tests BrokerSequence's pure helpers. Normalize maps aliases to canonical broker keys. Next and
 * PrepareNext choose the broker that follows the finished one, using a limit lookup passed in as a
 * function. IsWithinWindow checks a clock time against time ranges. The limit and confirmation
 * callbacks are local functions, so each case controls exactly what the helper sees.
 */
using EvteTo.Desktop.Services;
using Xunit;

namespace EvteTo.Desktop.Tests;

/// <summary>BrokerSequence: rotation order and the safe hand-off to the next broker.</summary>
public class BrokerSequenceTests
{
    /// <summary>
    /// A financial stop, the only block kind that Next skips.
    /// </summary>
    private static readonly DailyTradingBlock Stop = new("stop", "parada", IsFinancialStop: true);
    /// <summary>
    /// A block that is not a financial stop. Next does not skip it, but PrepareNext refuses to
    /// start a broker that has it.
    /// </summary>
    private static readonly DailyTradingBlock Unchecked = new("x", "limite indisponível");

    [Fact]
    public void Next_follows_the_normalized_order_after_the_finished_broker_and_skips_stopped_ones()
    {
        // Normalizing maps "IQ" and "iq_option" both to iq_option, kept once. "casa" becomes
        // casatrader and "bullux" becomes bullex. "bogus" and null are dropped.
        string?[] order = ["IQ", "casa", "bogus", null, "iq_option", "bullux", "quotex"];
        DailyTradingBlock? Limit(string b) => b == "casatrader" ? Stop : b == "quotex" ? Unchecked : null;

        Assert.Equal(["iq_option", "casatrader", "bullex", "quotex"], BrokerSequence.Normalize(order));
        // With no finished broker, the first normalized broker is chosen.
        Assert.Equal("iq_option", BrokerSequence.Next(order, null, Limit));
        Assert.Equal("bullex", BrokerSequence.Next(order, "iq_option", Limit));
        // Only a financial stop is skipped; the sequence never wraps to earlier brokers.
        Assert.Equal("quotex", BrokerSequence.Next(order, "bullex", Limit));
        Assert.Null(BrokerSequence.Next(order, "quotex", Limit));
        // A finished broker that is not in the normalized order, whether known or not, gives null.
        Assert.Null(BrokerSequence.Next(order, "binomo", Limit));
        Assert.Null(BrokerSequence.Next(order, "bogus", Limit));
    }

    [Fact]
    public void PrepareNext_starts_the_next_broker_only_after_a_confirmed_stop_and_confirmed_results()
    {
        string[] order = ["iq_option", "bullex", "quotex"];
        var limits = new Dictionary<string, DailyTradingBlock?> { ["iq_option"] = Stop };
        DailyTradingBlock? Limit(string b) => limits.GetValueOrDefault(b);

        // The tuple is (next broker, reason, flag). Only the last callback differs between these
        // two calls: when it returns false, neither a broker nor a reason is returned and the flag
        // is true.
        Assert.Equal(("bullex", (string?)null, false), BrokerSequence.PrepareNext(order, "iq_option", Limit, _ => true, () => true));
        Assert.Equal(((string?)null, (string?)null, true), BrokerSequence.PrepareNext(order, "iq_option", Limit, _ => true, () => false));
        var (next, reason, _) = BrokerSequence.PrepareNext(order, "bullex", Limit, _ => true, () => true);
        Assert.Null(next);
        // Bullex has no stop in the dictionary, so a hand-off from it is refused with a reason.
        Assert.Contains("não tem um stop financeiro", reason);
        (next, reason, _) = BrokerSequence.PrepareNext(order, "iq_option", Limit, b => b != "quotex", () => true);
        // Refusing confirmation for quotex alone is enough to block the hand-off from iq_option,
        // with a pending-result reason.
        Assert.Null(next);
        Assert.StartsWith("Resultado pendente", reason);

        // The limit is read again after confirming: a stop lifted meanwhile stops the hand-off.
        (next, reason, _) = BrokerSequence.PrepareNext(order, "iq_option", Limit, _ => { limits.Clear(); return true; }, () => true);
        Assert.Null(next);
        Assert.Contains("mudou", reason);

        // Any block on the chosen broker (not only a stop) keeps it from starting.
        limits["iq_option"] = Stop;
        limits["bullex"] = Unchecked;
        // The reason returned is the message of the chosen broker's own block.
        Assert.Equal(((string?)null, "limite indisponível", false), BrokerSequence.PrepareNext(order, "iq_option", Limit, _ => true, () => true));
    }

    [Fact]
    public void IsWithinWindow_uses_enabled_well_formed_ranges_and_crosses_midnight()
    {
        // A range whose end comes before its start runs past midnight. Its end minute counts
        // through its 59th second, so 02:00:59 still matches.
        var night = new[] { (true, "22:00", "02:00") };
        Assert.True(BrokerSequence.IsWithinWindow(night, new DateTime(2024, 5, 10, 23, 30, 0)));
        Assert.True(BrokerSequence.IsWithinWindow(night, new DateTime(2024, 5, 10, 2, 0, 59)));
        Assert.False(BrokerSequence.IsWithinWindow(night, new DateTime(2024, 5, 10, 12, 0, 0)));
        var noon = new DateTime(2024, 5, 10, 12, 0, 0);
        // Disabled ranges are ignored, and "9h" and "24:00" are malformed, so those ranges never
        // match and noon falls outside.
        Assert.False(BrokerSequence.IsWithinWindow([(false, "00:00", "23:59"), (true, "9h", "23:59"), (true, "11:00", "24:00")], noon));
        Assert.True(BrokerSequence.IsWithinWindow([(false, "00:00", "23:59"), (true, "11:00", "12:00")], noon));
    }
}
