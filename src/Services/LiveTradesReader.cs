/*
 * Reads JSON status files that a bot process writes into a ".evteto" folder under the user
 * profile, and turns them into display values. ReadTrades deserializes the per-broker trade file
 * into LiveTradeRow objects, fills in a missing broker, filters the rows and sorts them newest
 * first. MapResult, CountdownSeconds, ConfidencePct and the format helpers then turn each row into
 * card text. The runtime status file reports whether the bot is connected. The account status file
 * supplies the balance and the clock skew, but only when its broker matches and the file is fresh
 * or its process is alive. Every reader catches exceptions and returns empty or default values, so
 * a missing or half-written file shows as no data instead of throwing.
 */
using System.Globalization;
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;
namespace EvteTo.Desktop.Services;

/// <summary>Espelho de <c>web_console._live_tree_decision</c>.</summary>
public sealed class LiveTreeDecision
{
    [JsonPropertyName("horizon_selection")] public LiveHorizonSelection? HorizonSelection { get; set; }
    [JsonPropertyName("model")] public string? Model { get; set; }
    [JsonPropertyName("ready")] public bool Ready { get; set; }
    [JsonPropertyName("action")] public string? Action { get; set; }
    [JsonPropertyName("direction")] public string? Direction { get; set; }
    [JsonPropertyName("direction_probabilities")] public Dictionary<string, double>? Probabilities { get; set; }
    [JsonPropertyName("samples")] public int Samples { get; set; }
    [JsonPropertyName("support")] public double? Support { get; set; }
    [JsonPropertyName("resistance")] public double? Resistance { get; set; }
    [JsonPropertyName("zone")] public string? Zone { get; set; }
    [JsonPropertyName("trend")] public string? Trend { get; set; }
    [JsonPropertyName("decision_path")] public List<LiveTreeStep>? Path { get; set; }
    [JsonPropertyName("features")] public Dictionary<string, double>? Features { get; set; }
    [JsonPropertyName("trend_direction")] public string? TrendDirection { get; set; }
    [JsonPropertyName("late_entry_score")] public double? LateEntryScore { get; set; }
    [JsonPropertyName("chop_score")] public double? ChopScore { get; set; }
    [JsonPropertyName("reversal_score")] public double? ReversalScore { get; set; }
    [JsonPropertyName("momentum_quality_score")] public double? MomentumQualityScore { get; set; }
    [JsonPropertyName("distance_to_support")] public double? DistanceToSupport { get; set; }
    [JsonPropertyName("distance_to_resistance")] public double? DistanceToResistance { get; set; }
    [JsonPropertyName("breakout_confirmation")] public double? BreakoutConfirmation { get; set; }
    [JsonPropertyName("final_confidence")] public double? FinalConfidence { get; set; }
    [JsonPropertyName("no_trade_reason")] public string? NoTradeReason { get; set; }
    [JsonPropertyName("expiry_minutes")] public int? ExpiryMinutes { get; set; }
}

/// <summary>Linha de ws_live_trades_* — espelho da web_console.</summary>
public sealed class LiveTradeRow
{
    /// <summary>
    /// Fill time in Unix seconds. ReadTrades filters and sorts on it, and a missing value counts as
    /// 0, which puts the row last.
    /// </summary>
    [JsonPropertyName("ts")] public double? Ts { get; set; }
    /// <summary>
    /// Text time. FormatTime shows it on the card, and SumTodaySettledPnL prefers it over Ts when
    /// deciding the trade's day.
    /// </summary>
    [JsonPropertyName("time")] public string? Time { get; set; }
    [JsonPropertyName("ativo")] public string? Ativo { get; set; }
    [JsonPropertyName("dir")] public string? Dir { get; set; }
    [JsonPropertyName("status")] public string? Status { get; set; }
    [JsonPropertyName("stake")] public double? Stake { get; set; }
    [JsonPropertyName("resultado")] public double? Resultado { get; set; }
    [JsonPropertyName("brain_score")] public double? BrainScore { get; set; }
    [JsonPropertyName("p_dir")] public double? PDir { get; set; }
    [JsonPropertyName("confidence")] public double? Confidence { get; set; }
    [JsonPropertyName("soft_rank")] public double? SoftRank { get; set; }
    [JsonPropertyName("ranking_pwin")] public double? RankingPwin { get; set; }
    [JsonPropertyName("exp_min")] public int? ExpMin { get; set; }
    [JsonPropertyName("expiry_ts")] public double? ExpiryTs { get; set; }
    /// <summary>
    /// Per-row skew. In CountdownSeconds it takes priority over the skew passed in by the caller.
    /// </summary>
    [JsonPropertyName("clock_skew_sec")] public double? ClockSkewSec { get; set; }
    [JsonPropertyName("order_id")] public long? OrderId { get; set; }
    [JsonPropertyName("decision_id")] public string? DecisionId { get; set; }
    /// <summary>
    /// When this is blank, ReadTrades overwrites it with the broker the file was read for.
    /// </summary>
    [JsonPropertyName("broker")] public string? Broker { get; set; }
    [JsonPropertyName("entry_candles")] public List<LiveEntryCandle>? EntryCandles { get; set; }
    [JsonPropertyName("direction_probabilities")] public Dictionary<string, double>? DirectionProbabilities { get; set; }
    /// <summary>
    /// CountdownSeconds reads ExpiryMinutes from here only when ExpMin is absent.
    /// </summary>
    [JsonPropertyName("live_alignment")] public LiveTreeDecision? LiveAlignment { get; set; }

    /// <summary>Motivo narrado pela IA (pt-BR, 6–14 palavras) escrito pelo broker no ordem.</summary>
    [JsonPropertyName("motivo_ia")] public string? MotivoIa { get; set; }

    /// <summary>Contexto visual que a IA observou no gráfico (quatro atributos canônicos).</summary>
    [JsonPropertyName("grafico_ia")] public GraficoIa? GraficoIa { get; set; }

    /// <summary>Fatos curtos de prova (favor).</summary>
    [JsonPropertyName("fatos_favor")] public List<string>? FatosFavor { get; set; }

    /// <summary>Fatos curtos de alerta (contra).</summary>
    [JsonPropertyName("fatos_contra")] public List<string>? FatosContra { get; set; }

    /// <summary>Vitórias do ativo (acervo broker_journal + live_alignment).</summary>
    [JsonPropertyName("support")] public int? Support { get; set; }

    [JsonPropertyName("decision_mode")] public string? DecisionMode { get; set; }
    /// <summary>
    /// ResolveAiInfoPct treats values up to 1.5 as fractions and larger values as percentages.
    /// </summary>
    [JsonPropertyName("ai_wr")] public double? AiWr { get; set; }
    [JsonPropertyName("ai_wins")] public int? AiWins { get; set; }
    [JsonPropertyName("ai_losses")] public int? AiLosses { get; set; }
}

/// <summary>
/// Root object of the trades file. ReadTrades reads only its trades list.
/// </summary>
public sealed class LiveTradesSnapshot
{
    [JsonPropertyName("trades")] public List<LiveTradeRow>? Trades { get; set; }
    [JsonPropertyName("updated")] public double? Updated { get; set; }
}

/// <summary>
/// Lê <c>%USERPROFILE%\.evteto\ws_live_trades_iq.json</c> — mesma origem da web_console.
/// </summary>
public static class LiveTradesReader
{
    /// <summary>
    /// Case-insensitive binding lets keys such as "Ts" still fill properties named by
    /// JsonPropertyName.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOpts = new()
    {
        PropertyNameCaseInsensitive = true,
    };

    public static string UserDataDir()
    {
        // CreateDirectory does nothing if the folder exists, so every path helper guarantees the
        // folder even when it is only reading.
        var path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".evteto");
        Directory.CreateDirectory(path);
        return path;
    }

    public static string TradesPathForBroker(string broker)
    {
        // Aliases collapse to one file key, and null or unknown names fall back to "iq". For
        // example, " PocketOption" becomes ws_live_trades_pocketoption.json and "casa" becomes
        // ws_live_trades_casatrader.json.
        var key = (broker ?? "iq").Trim().ToLowerInvariant() switch
        {
            "iq" or "iqoption" or "iq_option" => "iq",
            "bullex" => "bullex",
            "casa" or "casatrader" => "casatrader",
            "quotex" => "quotex",
            "binomo" => "binomo",
            "pocket" or "pocketoption" => "pocketoption",
            _ => "iq",
        };
        return Path.Combine(UserDataDir(), "ws_live_trades_" + key + ".json");
    }

    /// <summary>
    /// Returns phase and last_marker from the runtime status file. Any missing file, parse error or
    /// non-string value yields ("", "").
    /// </summary>
    public static (string Phase, string Marker) ReadRuntimePhase()
    {
        try
        {
            var path = RuntimeStatusPath();
            if (!File.Exists(path)) return ("", "");
            using var doc = JsonDocument.Parse(File.ReadAllText(path));
            var root = doc.RootElement;
            var phase = root.TryGetProperty("phase", out var p) ? p.GetString() ?? "" : "";
            var marker = root.TryGetProperty("last_marker", out var m) ? m.GetString() ?? "" : "";
            return (phase, marker);
        }
        catch
        {
            return ("", "");
        }
    }

    /// <summary>
    /// Shared by ReadRuntimePhase and TryReadRuntimeConnected.
    /// </summary>
    public static string RuntimeStatusPath() =>
        Path.Combine(UserDataDir(), "bot_runtime_status.json");

    /// <summary>Conectado via phase / last_marker no runtime (bots de outros brokers).</summary>
    public static bool TryReadRuntimeConnected(out string broker, out string marker)
    {
        // Both outs are assigned before the try, so the catch path returns with them defined.
        broker = "";
        marker = "";
        try
        {
            var path = RuntimeStatusPath();
            if (!File.Exists(path))
                return false;
            using var doc = JsonDocument.Parse(File.ReadAllText(path));
            var root = doc.RootElement;
            broker = root.TryGetProperty("broker", out var bk) ? bk.GetString() ?? "" : "";
            marker = root.TryGetProperty("last_marker", out var m) ? m.GetString() ?? "" : "";
            // A phase of "connected" in any case is enough. Otherwise a marker containing
            // "Conectado" also counts. broker and marker stay filled even when the result is
            // false.
            if (root.TryGetProperty("phase", out var ph)
                && (ph.GetString() ?? "").Equals("connected", StringComparison.OrdinalIgnoreCase))
                return true;
            if (!string.IsNullOrWhiteSpace(marker)
                && marker.Contains("Conectado", StringComparison.OrdinalIgnoreCase))
                return true;
            return false;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// take &lt;= 0 returns every row. minTsExclusive keeps only rows strictly newer than the given
    /// time.
    /// </summary>
    public static IReadOnlyList<LiveTradeRow> ReadTrades(string broker, double? minTsExclusive = null, int take = 40)
    {
        try
        {
            var path = TradesPathForBroker(broker);
            if (!File.Exists(path))
                return Array.Empty<LiveTradeRow>();
            var data = JsonSerializer.Deserialize<LiveTradesSnapshot>(File.ReadAllText(path), JsonOpts);
            // A file containing JSON null, or one with no trades key, gives an empty list instead
            // of throwing.
            var trades = data?.Trades ?? new List<LiveTradeRow>();
            foreach (var t in trades)
            {
                // This mutates the freshly deserialized rows, so later BrokerLabel calls show the
                // broker that was requested.
                if (string.IsNullOrWhiteSpace(t.Broker))
                    t.Broker = broker;
            }

            // Rows without ts count as 0, so any non-negative minimum drops them.
            if (minTsExclusive is { } min)
                trades = trades.Where(t => (t.Ts ?? 0) > min).ToList();

            var ordered = trades.OrderByDescending(t => t.Ts ?? 0);
            // OrderByDescending is stable, so rows with equal ts keep their file order. With take
            // = 40 and 100 rows, only the 40 newest are returned.
            return take <= 0 ? ordered.ToList() : ordered.Take(take).ToList();
        }
        catch
        {
            return Array.Empty<LiveTradeRow>();
        }
    }

    public static string FormatAsset(string? raw)
    {
        if (string.IsNullOrWhiteSpace(raw)) return "-";
        // Example: "eurusd-otc" becomes "EURUSD" with otc set, and leaves as "EUR/USD OTC".
        var s = raw.Trim().ToUpperInvariant();
        var otc = s.EndsWith("-OTC", StringComparison.Ordinal);
        if (otc) s = s[..^4];
        // Only exactly six letters get the slash, so a name such as "BTCUSD1" passes through
        // unchanged.
        if (s.Length == 6 && s.All(char.IsLetter))
            s = s[..3] + "/" + s[3..];
        return otc ? s + " OTC" : s;
    }

    /// <summary>
    /// A null stake shows as "0,00".
    /// </summary>
    public static string FormatStake(double? stake) => FormatMoney(stake ?? 0);

    public static string BrokerLabel(string? broker)
    {
        // Unlike TradesPathForBroker, an unknown broker here shows "—" instead of falling back to
        // IQ Option.
        return (broker ?? "").Trim().ToLowerInvariant() switch
        {
            "iq" or "iq_option" or "iqoption" => "IQ Option",
            "bullex" => "Bullex",
            "casa" or "casatrader" => "CasaTrader",
            "quotex" => "Quotex",
            "binomo" => "Binomo",
            "pocket" or "pocketoption" => "Pocket Option",
            _ => "—",
        };
    }

    /// <summary>Hora legível no card — não confundir com ExpiryTs (expiração Unix longa).</summary>
    public static string FormatTime(string? time)
    {
        if (string.IsNullOrWhiteSpace(time)) return "--:--";
        var s = time.Trim();
        // A "YYYY-MM-DD HH:MM:SS" string gives characters 11–15 (HH:MM). A shorter "14:32:10"
        // takes its first five characters, "14:32".
        if (s.Length >= 16) return s[11..16];
        if (s.Length >= 5) return s[..5];
        return s;
    }

    public static string MapResult(string? status)
    {
        var st = (status ?? "").Trim().ToLowerInvariant();
        // Empty, unknown and "entry" statuses all map to OPEN.
        return st switch
        {
            "win" => "WIN",
            "loss" => "LOSS",
            "tie" => "EMPATE",
            "draw" or "empate" or "equal" => "EMPATE",
            "entry" => "OPEN",
            "sem_resultado" => "SEM RESULTADO",
            _ => "OPEN",
        };
    }

    /// <summary>
    /// Empate: priorizar status de liquidação. Só pelo PnL quando o broker gravou
    /// <c>resultado</c> sem status.
    /// </summary>
    public static string MapResult(LiveTradeRow? trade)
    {
        if (trade == null) return "OPEN";
        var st = (trade.Status ?? "").Trim().ToLowerInvariant();
        // A settled status takes priority even when Resultado disagrees with it.
        if (st is "win" or "loss" or "tie" or "empate" or "draw" or "equal")
            return MapResult(st);
        // PnL decides only when no settled status exists. For example, status "" with resultado
        // -3.5 gives LOSS, and exactly 0 gives EMPATE.
        if (trade.Resultado is { } r)
        {
            if (r > 0) return "WIN";
            if (r < 0) return "LOSS";
            return "EMPATE";
        }

        return MapResult(st);
    }

    public static int? CountdownSeconds(
        LiveTradeRow trade,
        DateTimeOffset? now = null,
        double? liveClockSkewSec = null)
    {
        // Returns null once the trade is settled. Otherwise it returns the seconds left, which can
        // be negative down to -120.
        var state = MapResult(trade);
        if (state is "WIN" or "LOSS" or "EMPATE") return null;

        var skew = trade.ClockSkewSec ?? liveClockSkewSec ?? 0;
        // Local now in Unix seconds, shifted by the skew to approximate the broker's clock.
        var nowSec = (now ?? DateTimeOffset.UtcNow).ToUnixTimeMilliseconds() / 1000.0 + skew;
        // The expiry is clamped to 1–5 minutes, with 1 as the default.
        var minutes = Math.Max(1, Math.Min(5, trade.ExpMin ?? trade.LiveAlignment?.ExpiryMinutes ?? 1));
        var windowSec = minutes * 60.0;

        if (trade.Ts is { } fillTs and > 0)
        {
            // The epsilon keeps a ts stored just below a whole second from flooring into the
            // previous second. Integer division then gives the fill minute.
            var fillMin = (long)Math.Floor(fillTs + 1e-9) / 60;
            var closeMin = fillMin + minutes;
            var expiryTarget = closeMin * 60.0;
            // A fill at second 30 or later closes one minute later. With a 1-minute trade, fillTs
            // 6010 targets 6060, but fillTs 6045 targets 6120.
            if (fillTs % 60 >= 30)
                expiryTarget += 60;
            // The recorded ExpiryTs always wins for 1-minute trades. For longer trades it wins
            // only if it is no more than 15 s before the computed target.
            if (trade.ExpiryTs is > 0 and var exp
                && (minutes <= 1 || exp >= expiryTarget - 15))
                expiryTarget = exp;
            var left = (int)Math.Floor(expiryTarget - nowSec + 1e-6);
            if (left < -120) left = -120;
            // An implausibly long remainder is replaced by the window itself. For example, with a
            // 60 s window, 300 left exceeds 240 and shows 60.
            if (left > windowSec + 180) left = (int)windowSec;
            return left;
        }
        // Without a fill time, the recorded expiry is used directly, with the same clamps.
        if (trade.ExpiryTs is > 0 and var expiryTs)
        {
            var left = (int)Math.Floor(expiryTs - nowSec + 1e-6);
            if (left < -120) left = -120;
            if (left > windowSec + 180) left = (int)windowSec;
            return left;
        }

        // With neither timestamp the full window is shown, for example 180 for a 3-minute trade.
        return (int)windowSec;
    }

    public static int ConfidencePct(double? brainScore)
    {
        if (brainScore is not { } raw) return 0;
        // Scores up to 1.0 are fractions and larger ones are percentages. 0.734 gives 73, while
        // 1.0 and 100 both clamp to 99. Math.Round rounds halves to even, so 72.5 gives 72.
        var pct = raw <= 1.0 ? raw * 100 : raw;
        return (int)Math.Clamp(Math.Round(pct), 0, 99);
    }

    /// <summary>% assertividade do ativo, sessão ou IA (wins/(wins+losses)).</summary>
    public static int ResolveAiInfoPct(
        LiveTradeRow t,
        int assetWins = 0,
        int assetLosses = 0,
        int sessionWins = 0,
        int sessionLosses = 0)
    {
        // Priority is the asset record, then the session record, then AiWr, then AiWins/AiLosses,
        // then 0. An asset record of 3W/1L gives 75 regardless of the rest.
        var assetTotal = assetWins + assetLosses;
        if (assetTotal >= 1)
            return (int)Math.Clamp(Math.Round(100.0 * assetWins / assetTotal), 0, 99);
        var sessionTotal = sessionWins + sessionLosses;
        if (sessionTotal >= 1)
            return (int)Math.Clamp(Math.Round(100.0 * sessionWins / sessionTotal), 0, 99);
        if (t.AiWr is { } wr && wr > 0)
            return (int)Math.Clamp(Math.Round(wr <= 1.5 ? wr * 100 : wr), 0, 99);
        var wins = t.AiWins ?? 0;
        var losses = t.AiLosses ?? 0;
        if (wins + losses >= 1)
            return (int)Math.Clamp(Math.Round(100.0 * wins / (wins + losses)), 0, 99);
        return 0;
    }

    public static string ResolveAiInfoLabel(int pct, int wins, int losses)
    {
        // With no counts and no pct the label is "—". With a pct but no counts it is just "62%".
        // Otherwise it reads like "62%  5W/3L" with two spaces.
        if (wins + losses <= 0 && pct <= 0) return "—";
        if (wins + losses <= 0) return $"{pct}%";
        return $"{pct}%  {wins}W/{losses}L";
    }

    public static string AccountStatusPath() =>
        Path.Combine(UserDataDir(), "account_status.json");

    /// <summary>
    /// Formats with pt-BR grouping, so 1234.5 becomes "1.234,50".
    /// </summary>
    public static string FormatMoney(double value) =>
        value.ToString("N2", CultureInfo.GetCultureInfo("pt-BR"));

    /// <summary>
    /// Only values above 0.004 get "+", so amounts that display as 0,00 carry no sign. Negatives
    /// get their "-" from the format itself.
    /// </summary>
    public static string FormatSignedMoney(double value) =>
        (value > 0.004 ? "+" : "") + FormatMoney(value);

    public static double SumTodaySettledPnL(string broker, DateTime? today = null)
    {
        // The day defaults to today's local date, and any time part of a supplied date is dropped.
        var day = (today ?? DateTime.Today).Date;
        double sum = 0;
        // Reads every row (take 0), then keeps only settled rows with a finite Resultado on that
        // day.
        foreach (var t in ReadTrades(broker, null, 0))
        {
            var res = MapResult(t);
            if (res is not ("WIN" or "LOSS" or "EMPATE")) continue;
            if (t.Resultado is not { } r || !double.IsFinite(r)) continue;
            DateTime date;
            // Date comes from the text time first, read as local time, then from ts only when it
            // looks like Unix seconds (>1e9); rows with neither are skipped. A clock time without
            // a date takes its day from ts, and is today's only without one.
            if (!string.IsNullOrWhiteSpace(t.Time)
                && DateTime.TryParse(t.Time, CultureInfo.InvariantCulture, DateTimeStyles.AllowWhiteSpaces | DateTimeStyles.AssumeLocal | DateTimeStyles.NoCurrentDateDefault, out var parsed)
                && (parsed.Year > 1 || t.Ts is not > 1_000_000_000))
                date = parsed.Year > 1 ? parsed.Date : day;
            else if (t.Ts is { } ts and > 1_000_000_000)
                date = DateTimeOffset.FromUnixTimeSeconds((long)ts).LocalDateTime.Date;
            else continue;
            if (date != day) continue;
            sum += r;
        }
        return sum;
    }

    /// <summary>Offset do relógio do robot gravado em <c>account_status.json</c> (fresco).</summary>
    public static double? TryReadClockSkew(string broker)
    {
        try
        {
            var path = AccountStatusPath();
            if (!File.Exists(path)) return null;
            using var doc = JsonDocument.Parse(File.ReadAllText(path));
            var root = doc.RootElement;
            var fileBroker = root.TryGetProperty("broker", out var bk) ? bk.GetString() ?? "" : "";
            // A file written for another broker gives no skew.
            if (!AccountBrokerMatches(fileBroker, broker)) return null;
            if (root.TryGetProperty("ts", out var ts)
                && TryJsonDouble(ts, out var writeTs)
                && writeTs > 0)
            {
                var nowSec = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() / 1000.0;
                var age = nowSec - writeTs;
                // A write more than 90 s old, or more than 5 s in the future, is stale. It then
                // returns null, even if clock_skew_sec is present.
                if (age > 90.0 || age < -5.0)
                    return null;
                if (root.TryGetProperty("broker_server_ts", out var st)
                    && TryJsonDouble(st, out var serverTs)
                    && serverTs > 1_000_000_000)
                    return serverTs + age - nowSec;
            }
            // Reached when ts is missing or invalid, which skips the age check, or when the file
            // is fresh but has no usable broker_server_ts.
            if (root.TryGetProperty("clock_skew_sec", out var skew) && TryJsonDouble(skew, out var v))
                return v;
        }
        catch { }
        return null;
    }

    public static bool TryReadAccountBalance(string broker, out double balance)
    {
        balance = 0;
        try
        {
            var path = AccountStatusPath();
            if (File.Exists(path))
            {
                using var doc = JsonDocument.Parse(File.ReadAllText(path));
                var root = doc.RootElement;
                var wanted = (broker ?? "iq").Trim();
                var fileBroker = root.TryGetProperty("broker", out var bk) ? bk.GetString() ?? "" : "";
                // A balance counts only if its pid is still running, so a file left by an exited
                // bot returns false.
                if (AccountBrokerMatches(fileBroker, wanted)
                    && root.TryGetProperty("pid", out var pidEl)
                    && pidEl.TryGetInt32(out var pid)
                    && ProcessAlive(pid)
                    && root.TryGetProperty("balance", out var balEl)
                    && TryJsonDouble(balEl, out var jb))
                {
                    balance = jb;
                    return true;
                }
            }
        }
        catch { }
        return false;
    }

    internal static bool ProcessAlive(int pid)
    {
        try
        {
            // GetProcessById throws when no process has that id, and the catch turns that into
            // false.
            using var proc = System.Diagnostics.Process.GetProcessById(pid);
            return !proc.HasExited;
        }
        catch { return false; }
    }

    private static bool TryJsonDouble(JsonElement el, out double value)
    {
        value = 0;
        // Accepts JSON numbers or numeric strings parsed in invariant culture. "12.5" parses, but
        // "12,5" fails.
        if (el.ValueKind == JsonValueKind.Number && el.TryGetDouble(out value))
            return true;
        if (el.ValueKind == JsonValueKind.String
            && double.TryParse(el.GetString(), NumberStyles.Float, CultureInfo.InvariantCulture, out value))
            return true;
        return false;
    }

    private static bool AccountBrokerMatches(string fileBroker, string wanted)
    {
        var want = (wanted ?? "iq").Trim().ToLowerInvariant();
        // A file with no broker matches any request.
        if (string.IsNullOrWhiteSpace(fileBroker))
            return true;
        var file = fileBroker.Trim().ToLowerInvariant();
        // IQ aliases must match exactly, other brokers match by substring, and an unknown
        // requested broker matches anything. For example, a file broker of "bullex_demo" matches
        // "bullex".
        return want switch
        {
            "iq" or "iqoption" or "iq_option" => file is "iq" or "iqoption" or "iq_option" or "",
            "bullex" => file.Contains("bullex"),
            "casatrader" or "casa" => file.Contains("casa"),
            "quotex" => file.Contains("quotex"),
            "binomo" => file.Contains("binomo"),
            "pocket" or "pocketoption" => file.Contains("pocket"),
            _ => true,
        };
    }
}
