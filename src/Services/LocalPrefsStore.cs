/*
 * Stores the desktop app's settings in a per-user folder: a JSON file of desktop preferences, a
 * JSON file of operation preferences, a key=value .env file and a separate token file. Every path
 * helper goes through UserRoot, so asking for any path also creates the folder. Loaders never
 * throw: a missing or unreadable file yields defaults or null. Savers normalize and clamp values
 * before writing, merge them into whatever the file already holds, and write through
 * AtomicWriteUtf8, which replaces the target via a temporary file. SaveOperationPrefs writes the
 * operation JSON first and then copies the same object into the desktop prefs file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;

namespace EvteTo.Desktop.Services;

/// <summary>Caminhos e JSON em %USERPROFILE%\.evteto.</summary>
public static class LocalPrefsStore
{
    /// <summary>
    /// Key name shared by the token file and the .env file; ExtractToken and UpsertToken both match
    /// a line by this key followed by '='.
    /// </summary>
    public const string IqMcpTokenKey = "IQ_MCP_TOKEN";
    public const string InstructionsUrl = "https://iqoptionmcp.com/";

    /// <summary>
    /// Indented output with default naming, so serialized objects keep their C# property names
    /// unless a type overrides them.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOpts = new()
    {
        WriteIndented = true
    };

    /// <summary>Corretoras suportadas.</summary>
    public static readonly string[] KnownBrokers =
        ["iq_option", "casatrader", "bullex", "quotex", "binomo", "pocketoption"];

    /// <summary>
    /// Resolves the folder under the user profile and creates it on every call. CreateDirectory
    /// does nothing when the folder already exists, so repeated calls are cheap and never fail for
    /// that reason.
    /// </summary>
    public static string UserRoot()
    {
        var root = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
            ".evteto");
        Directory.CreateDirectory(root);
        return root;
    }

    public static string EnvPath() => Path.Combine(UserRoot(), ".env");
    public static string TokenSidecarPath() => Path.Combine(UserRoot(), "iq_mcp_token.env");
    public static string PrefsPath() => Path.Combine(UserRoot(), "desktop_prefs.json");
    public static string OperationPrefsPath() => Path.Combine(UserRoot(), "preferences.json");

    /// <summary>
    /// Returns the first .env line whose key matches case-insensitively, or null when the key is
    /// blank, the file is missing or unreadable, no line matches, or the matching value is empty.
    /// </summary>
    public static string? ReadEnvValue(string key)
    {
        if (string.IsNullOrWhiteSpace(key))
            return null;

        // Le via path absoluto, utf-8 sem BOM, removendo um BOM inicial se houver.
        try
        {
            var path = EnvPath();
            if (!File.Exists(path))
                return null;

            var text = File.ReadAllText(path, new UTF8Encoding(false));
            // A leading U+FEFF that survives decoding would otherwise become part of the first key
            // and stop it from matching.
            if (text.Length > 0 && text[0] == '\uFEFF')
                text = text[1..];

            // Lines are split on '\n' only; the trailing '\r' of CRLF files is removed on the next
            // line.
            foreach (var line in text.Split('\n'))
            {
                var raw = line.Trim().TrimEnd('\r');
                if (raw.Length == 0 || raw.StartsWith('#'))
                    continue;
                var idx = raw.IndexOf('=');
                // An index of 0 means the line starts with '=' and has no key; -1 means it has no
                // '=' at all. Both are skipped.
                if (idx <= 0)
                    continue;
                var k = raw[..idx].Trim().TrimStart('\uFEFF');
                if (!k.Equals(key, StringComparison.OrdinalIgnoreCase))
                    continue;
                // Trim removes every leading and trailing quote character, not only a matched
                // pair. For example, KEY="abc" gives abc and KEY='x" gives x.
                var value = raw[(idx + 1)..].Trim().Trim('"').Trim('\'');
                // The first matching line decides the result: a blank value there returns null
                // even if a later line has the same key with a value.
                return string.IsNullOrWhiteSpace(value) ? null : value;
            }
        }
        catch { /* ignore */ }

        return null;
    }

    /// <summary>
    /// Any read or parse error, or a file containing only JSON null, gives a fresh default object
    /// instead of an exception.
    /// </summary>
    public static DesktopPrefs LoadPrefs()
    {
        try
        {
            var path = PrefsPath();
            if (!File.Exists(path))
                return new DesktopPrefs();
            return JsonSerializer.Deserialize<DesktopPrefs>(File.ReadAllText(path, Encoding.UTF8), JsonOpts) ?? new DesktopPrefs();
        }
        catch
        {
            return new DesktopPrefs();
        }
    }

    /// <summary>
    /// Write errors from AtomicWriteUtf8 are not caught here, so they reach the caller.
    /// </summary>
    public static void SavePrefs(DesktopPrefs prefs)
    {
        prefs ??= new DesktopPrefs();
        AtomicWriteUtf8(PrefsPath(), JsonSerializer.Serialize(prefs, JsonOpts));
    }

    /// <summary>
    /// Reads each key by hand instead of deserializing. This lets an absent or wrongly typed key
    /// keep the default from OperationPrefs, while present values are clamped to their allowed
    /// ranges.
    /// </summary>
    public static OperationPrefs LoadOperationPrefs()
    {
        try
        {
            var path = OperationPrefsPath();
            if (!File.Exists(path))
                return new OperationPrefs();

            using var doc = JsonDocument.Parse(File.ReadAllText(path, Encoding.UTF8));
            var root = doc.RootElement;
            var op = new OperationPrefs();

            // Only a JSON true enables rotation; false, a string or a number all leave it
            // disabled.
            if (root.TryGetProperty("auto_broker_rotation_enabled", out var arEnabled))
                op.AutoBrokerRotationEnabled = arEnabled.ValueKind == JsonValueKind.True;
            if (root.TryGetProperty("auto_broker_rotation_mode", out var arMode) && arMode.ValueKind == JsonValueKind.String)
                op.AutoBrokerRotationMode = arMode.GetString() ?? "manual";
            if (root.TryGetProperty("last_broker", out var lastBroker) && lastBroker.ValueKind == JsonValueKind.String)
                op.LastBroker = lastBroker.GetString() ?? "iq_option";
            if (root.TryGetProperty("ws_plan_id", out var wsPlanElem) && wsPlanElem.ValueKind == JsonValueKind.String)
                op.WsPlanId = wsPlanElem.GetString() ?? "padrao";

            // ---- Meta + Stop -------------------------------------------------
            if (root.TryGetProperty("trading_goal_percent", out var gp) && gp.TryGetDouble(out var gpVal))
                op.TradingGoalPercent = Math.Clamp(gpVal, 0.1, 1.5);
            // For example, 5.0 is stored as 3.5 and 0.05 as 0.1; the goal above is limited to
            // 0.1–1.5 in the same way.
            if (root.TryGetProperty("trading_stop_loss_percent", out var sl) && sl.TryGetDouble(out var slVal))
                op.TradingStopLossPercent = Math.Clamp(slVal, 0.1, 3.5);

            // ---- Aposta + Masaniello ----------------------------------------
            if (root.TryGetProperty("stake_mode", out var sm) && sm.ValueKind == JsonValueKind.String)
            {
                // The aliases "fixo" and "fixed" both map to "fixed"; "masaniello" is kept; any
                // other text becomes "dynamic".
                var v = (sm.GetString() ?? "dynamic").Trim().ToLowerInvariant();
                op.StakeMode = v is "fixed" or "fixo" ? "fixed"
                             : v == "masaniello" ? "masaniello"
                             : "dynamic";
            }
            // Sem a flag masa_padrao_781, o modo de aposta passa a ser Masaniello.
            if (root.TryGetProperty("masa_padrao_781", out var mp) && mp.ValueKind == JsonValueKind.True)
            {
                // When the flag is present and true, the parsed stake_mode is kept.
                op.MasaPadrao781 = true;
            }
            else
            {
                // Any file without a true flag has its stake mode replaced by "masaniello",
                // whatever stake_mode said. The flag is then set, so the next save writes true and
                // later loads keep the parsed mode.
                op.StakeMode = "masaniello";
                op.MasaPadrao781 = true;
            }
            // The value is rounded to one decimal and then limited to 1–100. For example, 150
            // becomes 100 and 0.4 becomes 1.0.
            if (root.TryGetProperty("masa_capital_pct", out var mcp) && mcp.TryGetDouble(out var mcpVal))
                op.MasaCapitalPct = Math.Clamp(Math.Round(mcpVal, 1), 1.0, 100.0);
            if (root.TryGetProperty("masa_ops", out var mo) && mo.TryGetInt32(out var moVal))
                op.MasaOps = Math.Clamp(moVal, 2, 100);
            // The upper bound is whatever MasaOps holds at this point, so masa_ops must be read
            // first. For example, ops 10 with wins 15 gives wins 10.
            if (root.TryGetProperty("masa_wins", out var mw) && mw.TryGetInt32(out var mwVal))
                op.MasaWins = Math.Clamp(mwVal, 1, op.MasaOps);
            // AwayFromZero rounding sends 0.25 to 0.3; the result is then limited to 0.1–1.5.
            if (root.TryGetProperty("fixed_stake_percent", out var fsp) && fsp.TryGetDouble(out var fspVal))
                op.FixedStakePercent = Math.Clamp(Math.Round(fspVal, 1, MidpointRounding.AwayFromZero), 0.1, 1.5);
            // ---- Motor IA + filtro de mercado ------------------------------
            if (root.TryGetProperty("motor_ia", out var mi) && mi.ValueKind == JsonValueKind.String)
                op.MotorIa = (mi.GetString() ?? "maestro").Trim().ToLowerInvariant() == "familia" ? "familia" : "maestro";
            // Only "otc" and "ambos" are kept as given; any other value falls back to "op".
            if (root.TryGetProperty("maestro_mercados", out var mm) && mm.ValueKind == JsonValueKind.String)
            {
                var v = (mm.GetString() ?? "op").Trim().ToLowerInvariant();
                op.MaestroMercados = v is "otc" or "ambos" ? v : "op";
            }

            // ---- Rotação automática ------------------------------------------
            if (root.TryGetProperty("auto_broker_rotation_order", out var order) &&
                order.ValueKind == JsonValueKind.Array)
            {
                // Items are normalized and deduplicated but not checked against KnownBrokers. An
                // unknown name survives loading and is dropped only by NormalizeOrder on save.
                var parsed = new List<string>();
                foreach (var item in order.EnumerateArray())
                {
                    // GetString throws on a non-string item. The outer catch then returns defaults
                    // for the whole file, not just this key.
                    var b = NormalizeBroker(item.GetString());
                    if (!string.IsNullOrEmpty(b) && !parsed.Contains(b))
                        parsed.Add(b);
                }
                // An empty or all-blank array keeps the default order instead of saving an empty
                // list.
                if (parsed.Count > 0)
                    op.AutoBrokerRotationOrder = parsed;
            }

            if (root.TryGetProperty("trading_time_ranges", out var ranges) &&
                ranges.ValueKind == JsonValueKind.Array)
            {
                var list = new List<TradingTimeRange>();
                foreach (var item in ranges.EnumerateArray())
                {
                    // Non-object items are skipped. Missing fields fall back to the label "Faixa",
                    // 00:00 and 23:59, and active is true only for a JSON true.
                    if (item.ValueKind != JsonValueKind.Object)
                        continue;
                    list.Add(new TradingTimeRange
                    {
                        Label = item.TryGetProperty("label", out var lab) ? lab.GetString() ?? "Faixa" : "Faixa",
                        Start = item.TryGetProperty("start", out var s) ? s.GetString() ?? "00:00" : "00:00",
                        End = item.TryGetProperty("end", out var e) ? e.GetString() ?? "23:59" : "23:59",
                        Active = item.TryGetProperty("active", out var a) && a.ValueKind == JsonValueKind.True
                    });
                }
                // Padding and truncating to four entries keeps the count fixed whatever the file
                // held.
                if (list.Count > 0)
                    op.TradingTimeRanges = EnsureFourRanges(list);
            }

            return op;
        }
        catch
        {
            // Any failure discards values already parsed from this file and returns a fully
            // default object.
            return new OperationPrefs();
        }
    }

    /// <summary>
    /// Mutates the given object: ranges, rotation order, last broker, stake and Masaniello fields
    /// are normalized on it, so the caller sees the same values that were written.
    /// </summary>
    public static void SaveOperationPrefs(OperationPrefs op)
    {
        op ??= new OperationPrefs();
        op.TradingTimeRanges = EnsureFourRanges(op.TradingTimeRanges);
        op.AutoBrokerRotationOrder = NormalizeOrder(op.AutoBrokerRotationOrder);

        // An unknown last broker falls back to the first entry of the normalized rotation order.
        // That order is never empty after NormalizeOrder, so the final branch is a fallback.
        var lastBroker = NormalizeBroker(op.LastBroker);
        if (IsKnownBroker(lastBroker))
            op.LastBroker = lastBroker;
        else if (op.AutoBrokerRotationOrder.Count > 0)
            op.LastBroker = op.AutoBrokerRotationOrder[0];
        else
            op.LastBroker = "iq_option";

        var path = OperationPrefsPath();
        // Preserva chaves do preferences.json nao cobertas pelo OperationPrefs. Faz merge:
        // le chaves atuais, sobrepoe so as conhecidas.
        var map = new Dictionary<string, JsonElement>(StringComparer.OrdinalIgnoreCase);
        // Converts each value to a JsonElement so new values and cloned existing ones can share
        // one map.
        void Put(string key, object? value)
        {
            // Values are serialized with JsonOpts, whose default naming keeps C# property names;
            // the time ranges carry their own lowercase names (JsonPropertyName), which the loader
            // reads.
            map[key] = JsonSerializer.SerializeToElement(value, JsonOpts);
        }
        try
        {
            // Existing values are cloned because the JsonDocument they come from is disposed at
            // the end of this block. If the file cannot be read or parsed, the merge starts from
            // an empty map, dropping unknown keys.
            if (File.Exists(path))
            {
                using var existing = JsonDocument.Parse(File.ReadAllText(path, Encoding.UTF8));
                var er = existing.RootElement;
                foreach (var prop in er.EnumerateObject())
                    map[prop.Name] = prop.Value.Clone();
            }
        }
        catch { map = new Dictionary<string, JsonElement>(StringComparer.OrdinalIgnoreCase); }
        // Every known key overwrites the existing entry; keys this type does not know keep their
        // old values.
        Put("auto_broker_rotation_enabled", op.AutoBrokerRotationEnabled);
        Put("auto_broker_rotation_mode", op.AutoBrokerRotationMode ?? "manual");
        Put("auto_broker_rotation_order", op.AutoBrokerRotationOrder);
        Put("last_broker", op.LastBroker ?? "iq_option");
        Put("trading_time_ranges", op.TradingTimeRanges);
        Put("ws_plan_id", string.IsNullOrWhiteSpace(op.WsPlanId) ? "padrao" : op.WsPlanId);
        Put("trading_goal_percent", op.TradingGoalPercent);
        Put("trading_stop_loss_percent", op.TradingStopLossPercent);
        // Stake mode and fixed percent are normalized once, then both written back to op and
        // stored in the map, so the file and the object agree.
        var stakeMode = string.Equals(op.StakeMode, "fixed", StringComparison.OrdinalIgnoreCase) ? "fixed"
                      : string.Equals(op.StakeMode, "masaniello", StringComparison.OrdinalIgnoreCase) ? "masaniello"
                      : "dynamic";
        var fixedPct = Math.Clamp(Math.Round(op.FixedStakePercent, 1, MidpointRounding.AwayFromZero), 0.1, 1.5);
        op.StakeMode = stakeMode;
        op.FixedStakePercent = fixedPct;
        Put("stake_mode", stakeMode);
        Put("fixed_stake_percent", fixedPct);
        // Ops are clamped before wins, so wins can never exceed the new ops value.
        op.MasaOps = Math.Clamp(op.MasaOps, 2, 100);
        op.MasaWins = Math.Clamp(op.MasaWins, 1, op.MasaOps);
        op.MasaCapitalPct = Math.Clamp(Math.Round(op.MasaCapitalPct, 1), 1.0, 100.0);
        Put("masa_capital_pct", op.MasaCapitalPct);
        Put("masa_ops", op.MasaOps);
        Put("masa_wins", op.MasaWins);
        Put("masa_padrao_781", op.MasaPadrao781);
        Put("motor_ia", string.Equals(op.MotorIa, "familia", StringComparison.OrdinalIgnoreCase) ? "familia" : "maestro");
        Put("maestro_mercados", op.MaestroMercados is "otc" or "ambos" ? op.MaestroMercados : "op");

        // Compat: exporta o intervalo ativo para chaves legadas.
        var active = op.TradingTimeRanges.FirstOrDefault(r => r.Active) ?? op.TradingTimeRanges.FirstOrDefault();
        // The active range is the first one flagged active, or else the first range. It is never
        // null after EnsureFourRanges, which always returns four entries.
        if (active != null)
        {
            // For example, a range from 09:30 to 17:15 writes start hour 9 and end hour 18.
            Put("trading_window_start_hour", ParseHour(active.Start));
            Put("trading_window_end_hour", ParseHour(active.End, end: true));
        }

        using var ms = new MemoryStream();
        using (var writer = new Utf8JsonWriter(ms, new JsonWriterOptions { Indented = true }))
        {
            writer.WriteStartObject();
            // Keys are written in ordinal order, so the file layout stays the same from one save
            // to the next.
            foreach (var kv in map.OrderBy(k => k.Key, StringComparer.Ordinal))
            {
                writer.WritePropertyName(kv.Key);
                kv.Value.WriteTo(writer);
            }
            writer.WriteEndObject();
        }
        // Tambem atualiza desktop_prefs.json com a chave "operation".
        AtomicWriteUtf8(path, Encoding.UTF8.GetString(ms.ToArray()) + "\n");
        // The desktop prefs file is merged the same way but kept in its existing key order. Any
        // failure here is swallowed, because the operation file has already been written.
        try
        {
            var prefsPath = PrefsPath();
            var pmap = new Dictionary<string, JsonElement>(StringComparer.OrdinalIgnoreCase);
            if (File.Exists(prefsPath))
            {
                using var pdoc = JsonDocument.Parse(File.ReadAllText(prefsPath, Encoding.UTF8));
                foreach (var prop in pdoc.RootElement.EnumerateObject())
                    pmap[prop.Name] = prop.Value.Clone();
            }
            // The whole normalized object replaces the "operation" key, using JsonOpts naming
            // rather than the snake_case keys of the operation file.
            pmap["operation"] = JsonSerializer.SerializeToElement(op, JsonOpts);
            using var pms = new MemoryStream();
            using (var w = new Utf8JsonWriter(pms, new JsonWriterOptions { Indented = true }))
            {
                w.WriteStartObject();
                foreach (var kv in pmap)
                {
                    w.WritePropertyName(kv.Key);
                    kv.Value.WriteTo(w);
                }
                w.WriteEndObject();
            }
            AtomicWriteUtf8(prefsPath, Encoding.UTF8.GetString(pms.ToArray()) + "\n");
        }
        catch
        {
            /* mantem preferences.json caso o desktop_prefs.json falhe */
        }
    }

    /// <summary>
    /// The token file is checked before .env. A blank result from one file moves on to the next,
    /// and an empty string means neither file had a usable token.
    /// </summary>
    public static string LoadIqMcpToken()
    {
        foreach (var path in new[] { TokenSidecarPath(), EnvPath() })
        {
            var val = ExtractToken(ReadText(path));
            if (!string.IsNullOrWhiteSpace(val))
                return val;
        }
        return string.Empty;
    }

    /// <summary>
    /// Returns success and the path of the file that holds the token: the .env path when the copy
    /// there worked, otherwise the token file path.
    /// </summary>
    public static (bool Ok, string Message, string Path) SaveIqMcpToken(string token)
    {
        var trimmed = (token ?? string.Empty).Trim();
        if (string.IsNullOrEmpty(trimmed))
            return (false, "Informe o token MCP antes de salvar.", string.Empty);

        var tokenPath = TokenSidecarPath();
        var envPath = EnvPath();

        // Grava sempre no sidecar dedicado, independente de o .env estar bloqueado.
        try
        {
            // The token file is overwritten with a single line; a failure here is the only failure
            // reported to the caller.
            AtomicWriteUtf8(tokenPath, IqMcpTokenKey + "=" + trimmed + "\n");
        }
        catch (Exception ex)
        {
            return (false, "Nao foi possivel salvar o token: " + ex.Message, string.Empty);
        }

        // Tenta espelhar no .env.
        var mirrored = false;
        // Reads the current .env and replaces or appends the token line, keeping every other line.
        try
        {
            AtomicWriteUtf8(envPath, UpsertToken(ReadText(envPath), trimmed));
            mirrored = true;
        }
        catch { /* .env bloqueado — sidecar ainda funciona via LoadIqMcpToken. */ }

        return mirrored
            ? (true, "Token salvo com sucesso.", envPath)
            : (true, "Token salvo no arquivo dedicado (o .env esta bloqueado/somente leitura).", tokenPath);
    }

    /// <summary>Grava chaves de login no .env (merge) com backup prévio em %USERPROFILE%\.evteto\backup_env\.</summary>
    public static (bool Ok, string Message) SaveEnvValues(IReadOnlyDictionary<string, string> values)
    {
        // Entries with blank values are dropped and the rest trimmed, so an empty field never
        // clears a key that is already saved.
        var toWrite = values.Where(kv => !string.IsNullOrWhiteSpace(kv.Value))
                            .ToDictionary(kv => kv.Key, kv => kv.Value.Trim());
        if (toWrite.Count == 0)
            return (false, "Nada para salvar.");

        var envPath = EnvPath();
        try
        {
            // Backup antes de escrever (backup_env/.env.YYYYMMDD_HHMMSS).
            if (File.Exists(envPath))
            {
                var backupDir = Path.Combine(UserRoot(), "backup_env");
                Directory.CreateDirectory(backupDir);
                // The stamp has one-second resolution, and overwrite lets two saves within the
                // same second keep only the later backup.
                var stamp = DateTime.Now.ToString("yyyyMMdd_HHmmss");
                File.Copy(envPath, Path.Combine(backupDir, ".env." + stamp), overwrite: true);
            }

            // Each key is applied in turn to the same text, so later keys see earlier
            // replacements.
            var text = ReadText(envPath);
            foreach (var (key, value) in toWrite)
                text = UpsertEnvLine(text, key, value);
            AtomicWriteUtf8(envPath, text);
            return (true, "Login salvo.");
        }
        catch (Exception ex)
        {
            return (false, "Nao foi possivel salvar: " + ex.Message);
        }
    }

    /// <summary>
    /// Inserts or replaces one key=value line. Line endings become '\n' and the result always ends
    /// with exactly one newline.
    /// </summary>
    private static string UpsertEnvLine(string text, string key, string value)
    {
        var line = key + "=" + value;
        var lines = string.IsNullOrEmpty(text)
            ? new List<string>()
            : text.Replace("\r\n", "\n").Split('\n').ToList();
        // Matching is case-insensitive and only the first matching line is replaced. For example,
        // key "a" matches "A=1" but not "AB=1", because '=' is part of the prefix.
        var idx = lines.FindIndex(l => l.TrimStart().StartsWith(key + "=", StringComparison.OrdinalIgnoreCase));
        if (idx >= 0)
        {
            lines[idx] = line;
        }
        else
        {
            // Trailing blank lines are removed so an appended key sits right after the last
            // content line.
            while (lines.Count > 0 && string.IsNullOrWhiteSpace(lines[^1]))
                lines.RemoveAt(lines.Count - 1);
            lines.Add(line);
        }
        return string.Join("\n", lines).TrimEnd('\n') + "\n";
    }

    /// <summary>
    /// Trims, lower-cases and maps known aliases to one canonical id. An unknown value is returned
    /// in its lowered form, not rejected, so callers check IsKnownBroker.
    /// </summary>
    public static string NormalizeBroker(string? value)
    {
        var raw = (value ?? string.Empty).Trim().ToLowerInvariant();
        return raw switch
        {
            "iq" or "iqoption" or "iq_option" or "iq-option" => "iq_option",
            "casa" or "casa_trader" or "casatrader" => "casatrader",
            "bullex" or "bullux" => "bullex",
            "qx" or "quotex" => "quotex",
            "binomo" => "binomo",
            "pocket" or "pocketoption" or "pocket_option" => "pocketoption",
            _ => raw
        };
    }

    /// <summary>
    /// Exact, case-sensitive match against the list, so callers pass a normalized id.
    /// </summary>
    public static bool IsKnownBroker(string broker) => Array.IndexOf(KnownBrokers, broker) >= 0;

    /// <summary>
    /// An unknown broker shows the caller's original string unchanged, and null shows "-".
    /// </summary>
    public static string BrokerDisplay(string broker) => NormalizeBroker(broker) switch
    {
        "iq_option" => "IQ Option",
        "casatrader" => "CasaTrader",
        "bullex" => "Bullex",
        "quotex" => "Quotex",
        "binomo" => "Binomo",
        "pocketoption" => "Pocket Option",
        _ => broker ?? "-"
    };

    /// <summary>
    /// Keeps only known brokers, first occurrence wins. If nothing is left, it substitutes a
    /// three-broker default, so the result is never empty.
    /// </summary>
    private static List<string> NormalizeOrder(IEnumerable<string>? order)
    {
        var normalized = new List<string>();
        foreach (var item in order ?? [])
        {
            var b = NormalizeBroker(item);
            if (IsKnownBroker(b) && !normalized.Contains(b))
                normalized.Add(b);
        }
        if (normalized.Count == 0)
            normalized = new() { "iq_option", "casatrader", "bullex" };
        return normalized;
    }

    // Garante exatamente 4 faixas, com rotulos padrao e horarios padrao quando faltam.
    private static List<TradingTimeRange> EnsureFourRanges(List<TradingTimeRange>? ranges)
    {
        // Existing entries always get the default label for their position; blank start or end
        // times take the default times. Missing positions are filled with the default entries
        // themselves, and entries past the fourth are dropped.
        var defs = OperationPrefs.DefaultRanges();
        var list = ranges?.ToList() ?? new List<TradingTimeRange>();
        for (int i = 0; i < 4; i++)
        {
            if (i < list.Count)
            {
                list[i].Label = defs[i].Label;
                if (string.IsNullOrWhiteSpace(list[i].Start)) list[i].Start = defs[i].Start;
                if (string.IsNullOrWhiteSpace(list[i].End)) list[i].End = defs[i].End;
            }
            else list.Add(defs[i]);
        }
        return list.Take(4).ToList();
    }

    /// <summary>
    /// Reads the hour from an "H:MM" text; end times may reach 24, start times are limited to 23.
    /// </summary>
    private static int ParseHour(string hhmm, bool end = false)
    {
        try
        {
            var parts = (hhmm ?? "0:0").Split(':');
            // For example, as an end "09:30" gives 10 because minutes push it to the next hour,
            // "23:59" stays 23, and a start of "25:00" becomes 23.
            var h = int.Parse(parts[0]);
            // Fim com minutos (antes das 23h) arredonda para a hora seguinte.
            if (end && parts.Length > 1 && int.Parse(parts[1]) > 0 && h < 23)
                return Math.Min(24, h + 1);
            return Math.Clamp(h, 0, end ? 24 : 23);
        }
        catch
        {
            // Unparseable text yields 0 for a start and 23 for an end.
            return end ? 23 : 0;
        }
    }

    /// <summary>
    /// Returns the value of the first line that starts with the token key. A blank value on that
    /// line ends the search for this file.
    /// </summary>
    private static string ExtractToken(string text)
    {
        if (string.IsNullOrEmpty(text))
            return string.Empty;
        foreach (var line in text.Split('\n'))
        {
            var t = line.Trim();
            if (!t.StartsWith(IqMcpTokenKey + "=", StringComparison.OrdinalIgnoreCase))
                continue;
            var val = t[(IqMcpTokenKey.Length + 1)..].Trim();
            // Quotes are removed only as a matched pair, so "abc" becomes abc while "abc' is kept
            // as written.
            if (val.Length >= 2 && val[0] == val[^1] && (val[0] == '"' || val[0] == '\''))
                val = val[1..^1];
            return val.Trim();
        }
        return string.Empty;
    }

    /// <summary>
    /// Maps the broker to its email and password key pair and writes both keys into .env. Unlike
    /// SaveEnvValues, no backup is taken first.
    /// </summary>
    public static (bool Ok, string Message) SaveBrokerLogin(string broker, string email, string password)
    {
        var b = NormalizeBroker(broker);
        var (emailKey, passKey) = b switch
        {
            "bullex" => ("BULLUX_EMAIL", "BULLUX_PASS"),
            "casatrader" => ("CASATRADER_EMAIL", "CASATRADER_PASS"),
            "iq_option" => ("IQ_EMAIL", "IQ_PASSWORD"),
            "quotex" => ("QUOTEX_EMAIL", "QUOTEX_PASS"),
            "binomo" => ("BINOMO_EMAIL", "BINOMO_PASS"),
            "pocketoption" => ("POCKET_EMAIL", "POCKET_PASS"),
            _ => ("", "")
        };
        if (emailKey.Length == 0)
            return (false, "Corretora desconhecida.");

        var mail = (email ?? string.Empty).Trim();
        var pass = password ?? string.Empty;
        // The email is trimmed and must contain '@'; the password is kept exactly as typed,
        // including spaces.
        if (mail.Length == 0 || !mail.Contains('@') || pass.Length == 0)
            return (false, "Preencha o e-mail e a senha da corretora.");
        // A CR or LF would split the value across lines and corrupt the key=value format.
        if (mail.Contains('\n') || pass.Contains('\n') || mail.Contains('\r') || pass.Contains('\r'))
            return (false, "E-mail ou senha com caractere inválido.");

        try
        {
            var envPath = EnvPath();
            var text = ReadText(envPath);
            text = UpsertEnvKey(text, emailKey, mail);
            text = UpsertEnvKey(text, passKey, pass);
            AtomicWriteUtf8(envPath, text);
            return (true, "Login da corretora salvo neste computador.");
        }
        catch (Exception ex)
        {
            return (false, "Não foi possível salvar o login: " + ex.Message);
        }
    }

    /// <summary>
    /// Unlike UpsertEnvLine, this matches the key case-sensitively, ignores a leading BOM, and
    /// replaces every matching line rather than just the first.
    /// </summary>
    private static string UpsertEnvKey(string text, string key, string value)
    {
        var line = key + "=" + value;
        var lines = string.IsNullOrEmpty(text)
            ? new List<string>()
            : text.Replace("\r\n", "\n").Split('\n').ToList();
        var replaced = false;
        for (var i = 0; i < lines.Count; i++)
        {
            var probe = lines[i].TrimStart();
            if (probe.StartsWith('\uFEFF')) probe = probe[1..];
            if (!probe.StartsWith(key + "=", StringComparison.Ordinal)) continue;
            lines[i] = line;
            replaced = true;
        }
        // Append only when no line matched, after removing trailing blank lines.
        if (!replaced)
        {
            while (lines.Count > 0 && string.IsNullOrWhiteSpace(lines[^1]))
                lines.RemoveAt(lines.Count - 1);
            lines.Add(line);
        }
        return string.Join("\n", lines).TrimEnd('\n') + "\n";
    }

    /// <summary>
    /// Case-insensitive like UpsertEnvLine; only the first matching line is replaced and later
    /// duplicates stay.
    /// </summary>
    private static string UpsertToken(string text, string token)
    {
        var line = IqMcpTokenKey + "=" + token;
        var lines = string.IsNullOrEmpty(text)
            ? new List<string>()
            : text.Replace("\r\n", "\n").Split('\n').ToList();
        var replaced = false;
        for (var i = 0; i < lines.Count; i++)
        {
            if (!lines[i].TrimStart().StartsWith(IqMcpTokenKey + "=", StringComparison.OrdinalIgnoreCase))
                continue;
            lines[i] = line;
            replaced = true;
            break;
        }
        if (!replaced)
        {
            while (lines.Count > 0 && string.IsNullOrWhiteSpace(lines[^1]))
                lines.RemoveAt(lines.Count - 1);
            lines.Add(line);
        }
        return string.Join("\n", lines).TrimEnd('\n') + "\n";
    }

    /// <summary>
    /// Missing or unreadable files both read as empty text. Upsert callers then treat them as new
    /// files, so writing can replace a file that could not be read.
    /// </summary>
    private static string ReadText(string path)
    {
        try
        {
            if (!File.Exists(path))
                return string.Empty;
            return File.ReadAllText(path, Encoding.UTF8);
        }
        catch
        {
            return string.Empty;
        }
    }

    /// <summary>
    /// The temporary file lives in the target's directory, so the final move is a rename within one
    /// folder and the target never holds half-written text. Its GUID name keeps concurrent writes
    /// from sharing a temporary file.
    /// </summary>
    private static void AtomicWriteUtf8(string path, string text)
    {
        // Sempre garante que o diretorio-pai exista.
        UserRoot();
        // UserRoot always exists after the call above; the fallback covers a path with no
        // directory part.
        var dir = Path.GetDirectoryName(path) ?? UserRoot();
        Directory.CreateDirectory(dir);
        var tmp = Path.Combine(dir, ".evteto_" + Guid.NewGuid().ToString("N") + ".tmp");
        try
        {
            // UTF-8 SEM BOM.
            File.WriteAllText(tmp, text, new UTF8Encoding(encoderShouldEmitUTF8Identifier: false));

            // Best-effort tenta limpar atributo ReadOnly do destino antes do swap — cobre
            // o caso do .env editado a mao pelo usuario.
            try
            {
                // A read-only target is made writable before the move; if this fails, the move
                // below reports the error.
                if (File.Exists(path))
                {
                    var attrs = File.GetAttributes(path);
                    if ((attrs & FileAttributes.ReadOnly) != 0)
                        File.SetAttributes(path, attrs & ~FileAttributes.ReadOnly);
                }
            }
            catch { /* segue — File.Move abaixo decide sucesso/falha */ }

            // Move com overwrite em vez de File.Replace.
            File.Move(tmp, path, overwrite: true);
        }
        catch
        {
            // On any failure the temporary file is removed and the original exception is rethrown
            // to the caller.
            try { if (File.Exists(tmp)) File.Delete(tmp); } catch { /* best-effort */ }
            throw;
        }
    }
}
