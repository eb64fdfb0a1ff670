/*
 * Keeps one merged trade history in a JSON file under the user root, built from a decision log
 * file and from per-broker live trade reads. MergeFromLive keys every row by order id, decision id
 * or a composite, merges rows that share a key field by field while keeping settled outcomes,
 * sorts them newest first and saves through a temporary file. ReadAll filters the stored rows by
 * broker and local day. A second file of hidden keys lets closed trades be hidden per broker
 * label, and ReadVisible and the stats methods honour it. Reads and writes of both files are taken
 * under the one Gate lock.
 */
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json;

namespace EvteTo.Desktop.Services;

/// <summary>
/// Serialized shape of the history file; Updated holds Unix seconds set by each merge that saves.
/// </summary>
public sealed class OpsHistorySnapshot
{
    [System.Text.Json.Serialization.JsonPropertyName("trades")]
    public List<LiveTradeRow>? Trades { get; set; }

    [System.Text.Json.Serialization.JsonPropertyName("updated")]
    public double? Updated { get; set; }
}

public static class OpsHistoryStore
{
    /// <summary>
    /// Monitor locks are reentrant, so HideClosed can call ReadAll while already holding this lock
    /// without deadlocking.
    /// </summary>
    private static readonly object Gate = new();
    /// <summary>
    /// Also used by Json&lt;T&gt;, so nested payloads parse whatever the case of their keys.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOpts = new()
    {
        WriteIndented = true,
        PropertyNameCaseInsensitive = true,
    };

    public static string HistoryPath() =>
        Path.Combine(LocalPrefsStore.UserRoot(), "ops_history.json");

    /// <summary>
    /// A null, empty or "all" filter reads all six live sources, and any other value reads only
    /// that source. Every exception is swallowed, so a history file that fails to parse leaves the
    /// merge without saving.
    /// </summary>
    public static void MergeFromLive(string? brokerFilter = null)
    {
        try
        {
            // The live reads use the filter text exactly, while the decision log rows are filtered
            // through BrokerMatches.
            var brokers = string.IsNullOrEmpty(brokerFilter) || brokerFilter == "all"
                ? new[] { "iq", "bullex", "casatrader", "quotex", "binomo", "pocketoption" }
                : new[] { brokerFilter };

            // Grava o log de decisões primeiro: o `entry` precede o `win`/`loss`, e o
            // merge chave-a-chave substitui o existing pelo incoming — lendo nessa ordem
            // o win/loss não pode ser apagado pelo entry mais antigo.
            var incoming = new List<LiveTradeRow>(ReadDecisionLogRows(brokerFilter));
            foreach (var broker in brokers)
                incoming.AddRange(LiveTradesReader.ReadTrades(broker));

            // With nothing incoming, the file is not rewritten and Updated keeps its old value.
            if (incoming.Count == 0)
                return;

            lock (Gate)
            {
                var snap = LoadUnlocked();
                // Keys compare without case, so "did:ABC" and "did:abc" merge into one row.
                var byKey = new Dictionary<string, LiveTradeRow>(StringComparer.OrdinalIgnoreCase);
                // Stored rows are indexed first so incoming rows merge onto them; stored
                // duplicates of one key collapse to the last.
                foreach (var row in snap.Trades ?? [])
                    byKey[TradeKey(row)] = row;

                foreach (var row in incoming)
                {
                    var key = TradeKey(row);
                    // Duplicates inside one incoming batch also merge in list order, so a later
                    // row can settle an earlier one.
                    byKey[key] = byKey.TryGetValue(key, out var existing)
                        ? MergeTrade(existing, row)
                        : row;
                }

                // Rows without Ts sort as 0 and end up last.
                snap.Trades = byKey.Values.OrderByDescending(t => t.Ts ?? 0).ToList();
                snap.Updated = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
                SaveUnlocked(snap);
            }
        }
        catch (Exception)
        {
        }
    }

    /// <summary>
    /// Any read or parse failure is logged and yields an empty list, so the merge goes on with the
    /// live rows only.
    /// </summary>
    private static IReadOnlyList<LiveTradeRow> ReadDecisionLogRows(string? brokerFilter)
    {
        try
        {
            var path = Path.Combine(LocalPrefsStore.UserRoot(), "ws_trade_decisions.json");
            if (!File.Exists(path))
                return [];

            using var doc = JsonDocument.Parse(File.ReadAllText(path));
            if (doc.RootElement.ValueKind != JsonValueKind.Array)
                return [];

            var filter = (brokerFilter ?? "").Trim().ToLowerInvariant();
            var rows = new List<LiveTradeRow>();
            foreach (var el in doc.RootElement.EnumerateArray())
            {
                if (el.ValueKind != JsonValueKind.Object)
                    continue;

                // A row without a broker counts as "iq", which BrokerMatches also pairs with an
                // empty name.
                var broker = String(el, "broker") ?? "iq";
                if (!string.IsNullOrWhiteSpace(filter)
                    && filter != "all"
                    && !BrokerMatches(broker, filter))
                    continue;

                // Each lookup takes the first listed name holding a usable number, so soft_rank
                // falls back to ranking_pwin.
                var soft = Number(el, "soft_rank", "ranking_pwin");
                var pDir = Number(el, "p_dir");
                var brain = Number(el, "brain_score", "confidence", "ensemble_confidence", "bayes_prob");
                brain ??= pDir;
                var confidence = Number(el, "confidence", "brain_score");
                var status = String(el, "status");
                var res = Number(el, "resultado");
                // An "entry" row that already carries a numeric resultado is settled here: 1.74
                // gives "win", -2 gives "loss" and 0 gives "tie". Without resultado it stays
                // "entry".
                if (!string.IsNullOrWhiteSpace(status)
                    && status.Trim().Equals("entry", StringComparison.OrdinalIgnoreCase)
                    && res is double outcome)
                {
                    if (outcome > 0)
                        status = "win";
                    else if (outcome < 0)
                        status = "loss";
                    else
                        status = "tie";
                }
                var ts = Number(el, "ts");
                var time = String(el, "time");
                // Time is built from ts only when the log has no time text, using local time and
                // dropping any fractional seconds.
                if (string.IsNullOrWhiteSpace(time) && ts is double sec && sec > 0)
                {
                    var dt = DateTimeOffset.FromUnixTimeSeconds((long)sec).LocalDateTime;
                    time = dt.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
                }

                rows.Add(new LiveTradeRow
                {
                    Ts = ts,
                    Time = time,
                    Ativo = String(el, "ativo", "asset"),
                    Dir = String(el, "direcao", "dir"),
                    Status = status,
                    Stake = Number(el, "stake"),
                    Resultado = res,
                    BrainScore = brain,
                    SoftRank = soft,
                    RankingPwin = Number(el, "ranking_pwin"),
                    PDir = pDir,
                    Confidence = confidence,
                    ExpMin = (int?)Integer(el, "exp_min", "expiry_minutes"),
                    OrderId = Integer(el, "order_id"),
                    DecisionId = String(el, "decision_id"),
                    Broker = broker,
                    EntryCandles = Json<List<LiveEntryCandle>>(el, "entry_candles"),
                    DirectionProbabilities = Json<Dictionary<string, double>>(el, "direction_probabilities"),
                    LiveAlignment = Json<LiveTreeDecision>(el, "live_alignment"),
                    MotivoIa = String(el, "motivo_ia"),
                    GraficoIa = Json<GraficoIa>(el, "grafico_ia"),
                    FatosFavor = Json<List<string>>(el, "fatos_favor"),
                    FatosContra = Json<List<string>>(el, "fatos_contra"),
                    Support = (int?)Integer(el, "support"),
                    DecisionMode = String(el, "decision_mode"),
                    AiWr = Number(el, "ai_wr"),
                    AiWins = (int?)Integer(el, "ai_wins"),
                    AiLosses = (int?)Integer(el, "ai_losses"),
                });
            }

            return rows;
        }
        catch (Exception ex)
        {
            AppLogger.Warning("OPS_HISTORY", $"Decision log skip: {ex.Message}");
            return [];
        }
    }

    /// <summary>
    /// The snapshot is loaded under the lock and filtered outside it. Any failure, including a
    /// history file that fails to parse, returns an empty list.
    /// </summary>
    public static IReadOnlyList<LiveTradeRow> ReadAll(string? broker = null, DateTime? dayLocal = null)
    {
        try
        {
            OpsHistorySnapshot snap;
            lock (Gate)
                snap = LoadUnlocked();

            IEnumerable<LiveTradeRow> q = snap.Trades ?? [];
            if (!string.IsNullOrWhiteSpace(broker) && broker != "all")
            {
                var key = broker.Trim().ToLowerInvariant();
                q = q.Where(t => BrokerMatches(t.Broker, key)
                    || BrokerMatches(InferBrokerFromFile(t), key));
            }

            // When a day is given, rows whose day cannot be found are dropped.
            if (dayLocal is { } day)
                q = q.Where(t => TryLocalDay(t, out var d) && d.Date == day.Date);

            return q.OrderByDescending(t => t.Ts ?? 0).ToList();
        }
        catch
        {
            return [];
        }
    }

    private static string VisibilityPath => Path.Combine(LocalPrefsStore.UserRoot(), "hidden_operations.json");

    /// <summary>
    /// Unlike TradeKey, this key has no prefix for decision ids and no status, so it stays the same
    /// when a row goes from entry to win. With no order id and no decision id it is
    /// "{Ts}:{Ativo}:{Dir}".
    /// </summary>
    public static string DisplayKey(LiveTradeRow trade) =>
        trade.OrderId is > 0
            ? $"oid:{trade.OrderId}"
            : trade.DecisionId ?? $"{trade.Ts}:{trade.Ativo}:{trade.Dir}";

    /// <summary>
    /// The broker label prefix is what ShowHistory matches to clear one broker's keys.
    /// </summary>
    private static string VisibilityKey(string broker, string key) =>
        LiveTradesReader.BrokerLabel(broker) + ":" + key;

    /// <summary>
    /// Callers hold Gate; a missing file means nothing is hidden.
    /// </summary>
    private static HashSet<string> LoadHidden()
    {
        if (!File.Exists(VisibilityPath))
            return new HashSet<string>(StringComparer.Ordinal);
        return JsonSerializer.Deserialize<HashSet<string>>(File.ReadAllText(VisibilityPath)) ?? new HashSet<string>(StringComparer.Ordinal);
    }

    public static bool IsHidden(string broker, string key)
    {
        lock (Gate)
            return LoadHidden().Contains(VisibilityKey(broker, key));
    }

    /// <summary>
    /// Adds a key for every row that MapResult does not report as OPEN for that broker and day,
    /// then rewrites the whole set.
    /// </summary>
    public static void HideClosed(string broker, DateTime? day = null)
    {
        lock (Gate)
        {
            var hidden = LoadHidden();
            foreach (var trade in ReadAll(broker, day).Where(trade => LiveTradesReader.MapResult(trade) != "OPEN"))
                hidden.Add(VisibilityKey(trade.Broker, DisplayKey(trade)));
            File.WriteAllText(VisibilityPath, JsonSerializer.Serialize(hidden));
        }
    }

    /// <summary>
    /// Clears every hidden key under this broker's label, whatever day it came from.
    /// </summary>
    public static void ShowHistory(string broker)
    {
        lock (Gate)
        {
            var hidden = LoadHidden();
            hidden.RemoveWhere(key => key.StartsWith(LiveTradesReader.BrokerLabel(broker) + ":", StringComparison.Ordinal));
            File.WriteAllText(VisibilityPath, JsonSerializer.Serialize(hidden));
        }
    }

    /// <summary>
    /// OPEN rows are always returned, even when their key is in the hidden set.
    /// </summary>
    public static IReadOnlyList<LiveTradeRow> ReadVisible(string? broker = null, DateTime? dayLocal = null)
    {
        lock (Gate)
        {
            var hidden = LoadHidden();
            return ReadAll(broker, dayLocal)
                .Where(trade => LiveTradesReader.MapResult(trade) == "OPEN" || !hidden.Contains(VisibilityKey(trade.Broker, DisplayKey(trade))))
                .ToList();
        }
    }

    public static BrokerDayStats ComputeVisibleStats(string broker, DateTime? dayLocal = null) =>
        ComputeStats(broker, dayLocal, visibleOnly: true);

    /// <summary>
    /// Days after today and rows without a day are ignored. With visible days on the 3rd and the
    /// 5th and today the 4th, the result is the 3rd; with none it is today.
    /// </summary>
    public static DateTime LatestVisibleDay(string broker, DateTime today)
    {
        var days = ReadVisible(broker)
            .Select(trade => TryLocalDay(trade, out var day) ? day.Date : DateTime.MinValue)
            .Where(day => day <= today.Date && day != DateTime.MinValue)
            .ToList();
        return days.Count > 0 ? days.Max() : today.Date;
    }

    /// <summary>
    /// MapResult decides the bucket: WIN, LOSS and EMPATE add to the P&amp;L and anything else
    /// counts as open. Open rows add 0 but still create their asset and day entries.
    /// </summary>
    public static BrokerDayStats ComputeStats(string broker, DateTime? dayLocal = null, bool visibleOnly = false)
    {
        var rows = visibleOnly ? ReadVisible(broker, dayLocal) : ReadAll(broker, dayLocal);
        var wins = 0;
        var losses = 0;
        var open = 0;
        var pnl = 0.0;
        var byAsst = new Dictionary<string, (int w, int l, double p)>(StringComparer.OrdinalIgnoreCase);
        var byDay = new SortedDictionary<string, double>();

        foreach (var t in rows)
        {
            var result = LiveTradesReader.MapResult(t);
            var stake = t.Stake ?? 0;
            var rowPnl = 0.0;
            if (result == "WIN")
            {
                wins++;
                rowPnl = EstimateResult(t);
                pnl += rowPnl;
            }
            else if (result == "LOSS")
            {
                losses++;
                rowPnl = EstimateResult(t);
                // A loss whose estimate is 0, for example a stored Resultado of 0, is booked as
                // the full stake: stake 10 gives -10.
                if (rowPnl == 0)
                    rowPnl = -stake;
                pnl += rowPnl;
            }
            else if (result == "EMPATE")
            {
                rowPnl = EstimateResult(t);
                pnl += rowPnl;
            }
            else
                open++;

            var asst = LiveTradesReader.FormatAsset(t.Ativo);
            // A new asset starts from the default tuple (0, 0, 0).
            byAsst.TryGetValue(asst, out var cur);
            if (result == "WIN")
                cur.w++;
            else if (result == "LOSS")
                cur.l++;
            cur.p += rowPnl;
            byAsst[asst] = cur;

            if (TryLocalDay(t, out var d))
            {
                var key = d.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
                byDay.TryGetValue(key, out var dp);
                byDay[key] = dp + rowPnl;
            }
        }

        var closed = wins + losses;
        // Ties and open rows are left out: 3 wins and 1 loss give 75.
        var wr = closed == 0 ? 0 : 100.0 * wins / closed;
        return new BrokerDayStats(wins, losses, open, pnl, wr, byAsst, byDay);
    }

    /// <summary>
    /// A stored Resultado is used as it is, even 0. Otherwise a win at stake 10 gives 8.7, a loss
    /// gives -10 and any other status gives 0. The status is lowered but not trimmed.
    /// </summary>
    private static double EstimateResult(LiveTradeRow t)
    {
        if (t.Resultado is { } r)
            return r;
        var status = (t.Status ?? "").ToLowerInvariant();
        var stake = t.Stake ?? 0;
        if (status == "win")
            return stake * 0.87;
        if (status == "loss")
            return -stake;
        return 0;
    }

    /// <summary>
    /// The fallback key includes Status, so for a row with neither id an entry and its later win
    /// get different keys and are both kept.
    /// </summary>
    private static string TradeKey(LiveTradeRow t)
    {
        if (t.OrderId is > 0)
            return "oid:" + t.OrderId;
        if (!string.IsNullOrWhiteSpace(t.DecisionId))
            return "did:" + t.DecisionId;
        return $"ts:{t.Ts}:{t.Ativo}:{t.Dir}:{t.Status}";
    }

    /// <summary>
    /// Builds a new row and never changes either input. Status comes only from the primary row.
    /// Text fields use FirstFilled, so blank or "-" values fall back. The primary's EntryCandles
    /// are kept only when there are exactly 5; otherwise the fallback's list is taken, even if it
    /// is null.
    /// </summary>
    internal static LiveTradeRow MergeTrade(LiveTradeRow existing, LiveTradeRow incoming)
    {
        var primary = ShouldReplaceTrade(existing, incoming) ? incoming : existing;
        var fallback = ReferenceEquals(primary, incoming) ? existing : incoming;
        return new LiveTradeRow
        {
            Ts = primary.Ts ?? fallback.Ts,
            Time = FirstFilled(primary.Time, fallback.Time),
            Ativo = FirstFilled(primary.Ativo, fallback.Ativo),
            Dir = FirstFilled(primary.Dir, fallback.Dir),
            Status = primary.Status,
            Stake = primary.Stake ?? fallback.Stake,
            Resultado = primary.Resultado ?? fallback.Resultado,
            BrainScore = primary.BrainScore ?? fallback.BrainScore,
            SoftRank = primary.SoftRank ?? fallback.SoftRank,
            RankingPwin = primary.RankingPwin ?? fallback.RankingPwin,
            PDir = primary.PDir ?? fallback.PDir,
            Confidence = primary.Confidence ?? fallback.Confidence,
            ExpMin = primary.ExpMin ?? fallback.ExpMin,
            OrderId = primary.OrderId ?? fallback.OrderId,
            DecisionId = FirstFilled(primary.DecisionId, fallback.DecisionId),
            Broker = FirstFilled(primary.Broker, fallback.Broker),
            EntryCandles = primary.EntryCandles?.Count == 5 ? primary.EntryCandles : fallback.EntryCandles,
            DirectionProbabilities = primary.DirectionProbabilities ?? fallback.DirectionProbabilities,
            LiveAlignment = primary.LiveAlignment ?? fallback.LiveAlignment,
            MotivoIa = FirstFilled(primary.MotivoIa, fallback.MotivoIa),
            GraficoIa = primary.GraficoIa ?? fallback.GraficoIa,
            FatosFavor = primary.FatosFavor ?? fallback.FatosFavor,
            FatosContra = primary.FatosContra ?? fallback.FatosContra,
            Support = primary.Support ?? fallback.Support,
            DecisionMode = FirstFilled(primary.DecisionMode, fallback.DecisionMode),
            AiWr = primary.AiWr ?? fallback.AiWr,
            AiWins = primary.AiWins ?? fallback.AiWins,
            AiLosses = primary.AiLosses ?? fallback.AiLosses,
        };
    }

    /// <summary>
    /// The incoming row wins unless the existing row is settled and the incoming one is not, or
    /// both are settled and only the existing one has a Resultado. For example, an existing win
    /// with 8.7 stays ahead of an incoming loss without a value.
    /// </summary>
    private static bool ShouldReplaceTrade(LiveTradeRow existing, LiveTradeRow incoming)
    {
        var currentStatus = (existing.Status ?? "").Trim().ToLowerInvariant();
        var incomingStatus = (incoming.Status ?? "").Trim().ToLowerInvariant();
        var currentTerminal = currentStatus is "win" or "loss" or "tie";
        var incomingTerminal = incomingStatus is "win" or "loss" or "tie";
        if (currentTerminal && !incomingTerminal)
            return false;
        if (currentTerminal && incomingTerminal && existing.Resultado.HasValue && !incoming.Resultado.HasValue)
            return false;
        return true;
    }

    /// <summary>
    /// A key outside the six known brokers matches every row.
    /// </summary>
    private static bool BrokerMatches(string? broker, string key)
    {
        var b = (broker ?? "").Trim().ToLowerInvariant();
        return key switch
        {
            "iq" => b is "iq" or "iqoption" or "iq_option" or "",
            "bullex" => b.Contains("bullex"),
            "casatrader" => b.Contains("casa"),
            "quotex" => b.Contains("quotex"),
            "binomo" => b.Contains("binomo"),
            "pocketoption" => b.Contains("pocket"),
            _ => true,
        };
    }

    private static string? InferBrokerFromFile(LiveTradeRow t) =>
        t.Broker;

    private static bool TryLocalDay(LiveTradeRow t, out DateTime day)
    {
        day = default;
        // The Time text is preferred over Ts. Text without a zone is read as local time; a clock
        // time without a date takes its day from Ts, and is today's only without one.
        if (!string.IsNullOrWhiteSpace(t.Time)
            && DateTime.TryParse(t.Time, CultureInfo.InvariantCulture, DateTimeStyles.AssumeLocal | DateTimeStyles.NoCurrentDateDefault, out var parsed)
            && (parsed.Year > 1 || t.Ts is not > 0))
        {
            day = parsed.Year > 1 ? parsed.Date : DateTime.Today;
            return true;
        }

        // Reached when Time is missing or unparseable, or when it is a clock time without a date
        // and Ts is positive; fractional seconds are dropped.
        if (t.Ts is > 0 and var ts)
        {
            day = DateTimeOffset.FromUnixTimeSeconds((long)ts).LocalDateTime.Date;
            return true;
        }

        return false;
    }

    private static OpsHistorySnapshot LoadUnlocked()
    {
        var path = HistoryPath();
        if (!File.Exists(path))
            return new OpsHistorySnapshot();
        // A file that fails to parse throws to the caller, so a merge never saves over the
        // history it could not read.
        return JsonSerializer.Deserialize<OpsHistorySnapshot>(File.ReadAllText(path), JsonOpts) ?? new OpsHistorySnapshot();
    }

    /// <summary>
    /// The full JSON is written to a temporary file and then copied over the history file, in UTF-8
    /// without a byte order mark. A failed delete is ignored, and the next save overwrites that
    /// file.
    /// </summary>
    private static void SaveUnlocked(OpsHistorySnapshot snap)
    {
        var path = HistoryPath();
        var tmp = path + ".tmp";
        File.WriteAllText(tmp, JsonSerializer.Serialize(snap, JsonOpts), new System.Text.UTF8Encoding(false));
        File.Copy(tmp, path, overwrite: true);
        try { File.Delete(tmp); } catch { }
    }

    /// <summary>
    /// A property whose value is not a JSON string is skipped, so "broker": 5 falls through to the
    /// next name.
    /// </summary>
    private static string? String(JsonElement root, params string[] names)
    {
        foreach (var name in names)
        {
            if (root.TryGetProperty(name, out var e) && e.ValueKind == JsonValueKind.String)
                return e.GetString();
        }

        return null;
    }

    /// <summary>
    /// Accepts JSON numbers or numeric strings in invariant culture, such as "0.87". A present but
    /// unusable value moves on to the next name.
    /// </summary>
    private static double? Number(JsonElement root, params string[] names)
    {
        foreach (var name in names)
        {
            if (!root.TryGetProperty(name, out var e))
                continue;
            if (e.ValueKind == JsonValueKind.Number && e.TryGetDouble(out var d))
                return d;
            if (e.ValueKind == JsonValueKind.String && double.TryParse(e.GetString(), NumberStyles.Float, CultureInfo.InvariantCulture, out var p))
                return p;
        }

        return null;
    }

    /// <summary>
    /// A number that TryGetInt64 rejects, such as 2.5, moves on to the next name and yields null
    /// when none is left.
    /// </summary>
    private static long? Integer(JsonElement root, params string[] names)
    {
        foreach (var name in names)
        {
            if (!root.TryGetProperty(name, out var e))
                continue;
            if (e.ValueKind == JsonValueKind.Number && e.TryGetInt64(out var i))
                return i;
            if (e.ValueKind == JsonValueKind.String && long.TryParse(e.GetString(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var p))
                return p;
        }

        return null;
    }

    /// <summary>
    /// A JSON null yields null, and a value of the wrong shape also yields null, so one bad field
    /// does not drop the whole row.
    /// </summary>
    private static T? Json<T>(JsonElement root, string name) where T : class
    {
        if (!root.TryGetProperty(name, out var e))
            return null;
        try
        {
            return JsonSerializer.Deserialize<T>(e.GetRawText(), JsonOpts);
        }
        catch (JsonException)
        {
            return null;
        }
    }

    /// <summary>
    /// "-" counts as empty, so ("-", "EURUSD") gives "EURUSD"; when both are blank the second is
    /// returned.
    /// </summary>
    internal static string? FirstFilled(string? value, string? other) =>
        !string.IsNullOrWhiteSpace(value) && value != "-" ? value : other;
}
