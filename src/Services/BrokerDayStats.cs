using System.Collections.Generic;

namespace EvteTo.Desktop.Services;

/// <summary>
/// Broker results for the day: counts, net result, win rate,
/// per-asset totals (wins, losses, pnl) and the daily pnl series.
/// </summary>
public sealed record BrokerDayStats(
    int Wins,
    int Losses,
    int Open,
    double Pnl,
    double WinRate,
    IReadOnlyDictionary<string, (int, int, double)> ByAsset,
    IReadOnlyDictionary<string, double> DailySeries);
