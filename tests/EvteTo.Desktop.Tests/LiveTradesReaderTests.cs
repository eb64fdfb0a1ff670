using EvteTo.Desktop.Services;
using Xunit;

namespace EvteTo.Desktop.Tests;

/// <summary>LiveTradesReader: reading ws_live_trades_*.json, result mapping and the expiry countdown.</summary>
public class LiveTradesReaderTests
{
    [Fact]
    public void MapResult_prefers_the_settled_status_and_judges_by_resultado_only_without_one()
    {
        Assert.Equal("EMPATE", LiveTradesReader.MapResult(new LiveTradeRow { Status = " Tie ", Resultado = 5 }));
        Assert.Equal("EMPATE", LiveTradesReader.MapResult(new LiveTradeRow { Status = "draw" }));
        Assert.Equal("WIN", LiveTradesReader.MapResult(new LiveTradeRow { Status = "entry", Resultado = 3 }));
        Assert.Equal("LOSS", LiveTradesReader.MapResult(new LiveTradeRow { Resultado = -3 }));
        Assert.Equal("EMPATE", LiveTradesReader.MapResult(new LiveTradeRow { Resultado = 0 }));
        Assert.Equal("SEM RESULTADO", LiveTradesReader.MapResult(new LiveTradeRow { Status = "sem_resultado" }));
        Assert.Equal("OPEN", LiveTradesReader.MapResult(new LiveTradeRow { Status = "entry" }));
        Assert.Equal("OPEN", LiveTradesReader.MapResult((LiveTradeRow?)null));
    }

    [Fact]
    public void CountdownSeconds_targets_the_broker_minute_close_and_stays_bounded()
    {
        const long m = 1_699_999_980; // a whole minute
        DateTimeOffset At(long sec) => DateTimeOffset.FromUnixTimeSeconds(sec);

        Assert.Null(LiveTradesReader.CountdownSeconds(new LiveTradeRow { Status = "win", Ts = m }, At(m)));
        // Filled in the first half of a minute: closes at the next minute; in the second half, one later.
        Assert.Equal(30, LiveTradesReader.CountdownSeconds(new LiveTradeRow { Ts = m + 20 }, At(m + 30)));
        Assert.Equal(70, LiveTradesReader.CountdownSeconds(new LiveTradeRow { Ts = m + 40 }, At(m + 50)));
        // The broker's expiry wins for 1-minute trades, but not when far before a longer trade's close.
        Assert.Equal(50, LiveTradesReader.CountdownSeconds(new LiveTradeRow { Ts = m + 20, ExpiryTs = m + 100 }, At(m + 50)));
        Assert.Equal(130, LiveTradesReader.CountdownSeconds(new LiveTradeRow { Ts = m + 20, ExpMin = 3, ExpiryTs = m + 100 }, At(m + 50)));
        // The row's clock skew is used before the live one.
        Assert.Equal(20, LiveTradesReader.CountdownSeconds(new LiveTradeRow { Ts = m + 20, ClockSkewSec = 10 }, At(m + 30), 1000));
        Assert.Equal(-120, LiveTradesReader.CountdownSeconds(new LiveTradeRow { Ts = m + 20 }, At(m + 1000)));
        // Expiry only: far-off values fall back to the full window; nothing known shows the (clamped) window.
        Assert.Equal(60, LiveTradesReader.CountdownSeconds(new LiveTradeRow { ExpiryTs = m + 10_000 }, At(m)));
        Assert.Equal(300, LiveTradesReader.CountdownSeconds(new LiveTradeRow { ExpMin = 10 }, At(m)));
    }

    [Fact]
    public void ReadTrades_reads_the_broker_file_newest_first_and_survives_missing_or_broken_files()
    {
        var root = TestRoot.Fresh();
        Assert.Empty(LiveTradesReader.ReadTrades("casa"));
        File.WriteAllText(Path.Combine(root, "ws_live_trades_casatrader.json"), """
            {"trades": [{"order_id": 1, "ts": 100}, {"order_id": 2, "ts": 300, "broker": "other"}, {"order_id": 3, "ts": 200}, {"order_id": 4}]}
            """);
        var rows = LiveTradesReader.ReadTrades("casa");
        Assert.Equal([2L, 3L, 1L, 4L], rows.Select(r => r.OrderId!.Value));
        Assert.Equal(["other", "casa", "casa", "casa"], rows.Select(r => r.Broker));
        Assert.Equal([2L, 3L], LiveTradesReader.ReadTrades("casatrader", 100).Select(r => r.OrderId!.Value));
        Assert.Equal([2L], LiveTradesReader.ReadTrades("casatrader", null, 1).Select(r => r.OrderId!.Value));

        File.WriteAllText(Path.Combine(root, "ws_live_trades_casatrader.json"), """{"trades": [{"order_id": """);
        Assert.Empty(LiveTradesReader.ReadTrades("casatrader"));
    }
}
