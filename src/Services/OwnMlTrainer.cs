/*
 * Launches a Python training script as a background process, copies its stdout and stderr into a
 * console log, and reads the JSON status file the script writes. Start and Stop share the one
 * process handle kept for this instance, and Stop falls back to the pid in the status file when
 * that handle cannot stop anything. TryRead supplies Start's already-running check. TailLog reads
 * the log under the same lock the output handler writes with.
 */
using System.Diagnostics;
using System.Text;
using System.Text.Json;

namespace EvteTo.Desktop.Services;

/// <summary>Controle do treino próprio pelo painel: inicia, lê o status e para o processo
/// Python em segundo plano.</summary>
public static class OwnMlTrainer
{
    /// <summary>
    /// Set only after proc.Start succeeds and cleared by Stop, so it refers to a process launched
    /// by this instance or is null.
    /// </summary>
    private static Process? _proc;

    /// <summary>
    /// The script receives this path through --status-file; TryRead and Stop's pid fallback both
    /// read it.
    /// </summary>
    public static string StatusPath(PythonProcessBridge bridge) =>
        Path.Combine(bridge.ModelsDir, "own_regime_train_status.json");

    public static string LogPath(PythonProcessBridge bridge) =>
        Path.Combine(bridge.ModelsDir, "own_regime_train_console.log");

    public static string Start(PythonProcessBridge bridge)
    {
        // A status that still says running but has a heartbeat older than 90 s counts as stopped,
        // so a crashed job never blocks a new start. A process this instance started that has not
        // written its status yet also counts as running.
        if (TryRead(bridge)?.Alive == true || _proc is { HasExited: false }) return "O treino -op ja esta rodando";
        var script = Path.Combine(bridge.RepoRoot, "tools", "train_own_ml_forever.py");
        if (!File.Exists(script)) return "Arquivo do treino nao encontrado; atualize o EvteTo";
        var log = LogPath(bridge);
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(log)!);
            // Truncating the log makes TailLog show only this run's output; UTF8Encoding(false)
            // keeps a byte-order mark out of the file.
            File.WriteAllText(log, "", new UTF8Encoding(false));
            var info = new ProcessStartInfo
            {
                FileName = bridge.PythonExe,
                WorkingDirectory = bridge.RepoRoot,
                UseShellExecute = false,
                CreateNoWindow = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
            };
            // ArgumentList passes each entry as its own argument, so directory paths containing
            // spaces reach the script intact.
            info.ArgumentList.Add(script);
            info.ArgumentList.Add("--csv-dir");
            info.ArgumentList.Add(bridge.CandlesDir);
            info.ArgumentList.Add("--status-file");
            info.ArgumentList.Add(StatusPath(bridge));
            // Unbuffered output sends each printed line to the handler as it happens rather than
            // when Python flushes, and UTF-8 keeps non-ASCII text readable in the log.
            info.Environment["PYTHONUNBUFFERED"] = "1";
            info.Environment["PYTHONIOENCODING"] = "utf-8";
            var proc = new Process { StartInfo = info, EnableRaisingEvents = true };
            // One handler serves both streams; the lock serializes the two stream callbacks and
            // TailLog's read, and a failed append is dropped rather than raised on the event
            // thread.
            DataReceivedEventHandler handler = (_, e) =>
            {
                // Null Data marks the end of a stream, so nothing is appended for it.
                if (e.Data == null) return;
                try { lock (LogLock) File.AppendAllText(log, e.Data + Environment.NewLine, new UTF8Encoding(false)); }
                catch { }
            };
            proc.OutputDataReceived += handler;
            proc.ErrorDataReceived += handler;
            if (!proc.Start()) return "Nao foi possivel iniciar o Python";
            // Asynchronous reading can begin only after Start; it keeps draining the redirected
            // pipes while the script runs.
            proc.BeginOutputReadLine();
            proc.BeginErrorReadLine();
            _proc = proc;
            return "Treino -op iniciado";
        }
        catch (Exception)
        {
            return "Nao foi possivel iniciar o treino -op";
        }
    }

    public static string Stop(PythonProcessBridge bridge)
    {
        var stopped = false;
        try
        {
            if (_proc is { HasExited: false })
            {
                // entireProcessTree also ends any processes the script spawned.
                _proc.Kill(entireProcessTree: true);
                stopped = true;
            }
        }
        catch { }
        // Released and cleared even when Kill threw, so a stale handle is never reused.
        _proc?.Dispose();
        _proc = null;
        if (!stopped)
        {
            // O processo iniciado por OUTRA instância do painel: pega pelo pid do status.
            try
            {
                // A missing file, bad JSON or a pid with no running process (GetProcessById
                // throws) lands in the catch and leaves stopped false.
                using var doc = JsonDocument.Parse(File.ReadAllText(StatusPath(bridge)));
                if (doc.RootElement.TryGetProperty("pid", out var p) && p.TryGetInt32(out var pid))
                {
                    using var proc = Process.GetProcessById(pid);
                    // Only a process whose name contains python is killed, so a pid reused by
                    // another program is left alone.
                    if (proc.ProcessName.Contains("python", StringComparison.OrdinalIgnoreCase))
                    {
                        proc.Kill(entireProcessTree: true);
                        stopped = true;
                    }
                }
            }
            catch { }
        }
        return stopped ? "Treino -op parado. O que foi aprovado ficou salvo." : "Nenhum treino -op rodando";
    }

    /// <summary>Código de saída do processo iniciado nesta instância, se já terminou (senão null).</summary>
    public static int? ExitedCode()
    {
        // Null covers three cases: never started, still running, or any exception while reading
        // the handle.
        try { return _proc is { HasExited: true } p ? p.ExitCode : null; } catch { return null; }
    }

    private static readonly object LogLock = new();

    /// <summary>Últimas linhas não vazias do console do treino.</summary>
    public static string TailLog(PythonProcessBridge bridge, int lines = 3)
    {
        try
        {
            var path = LogPath(bridge);
            if (!File.Exists(path)) return "";
            string content;
            lock (LogLock)
            {
                // FileShare.ReadWrite: o Python segue escrevendo enquanto a gente lê.
                using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
                using var reader = new StreamReader(stream, Encoding.UTF8);
                content = reader.ReadToEnd();
            }
            // Example with lines = 2 and content "a\r\n\r\nb\n c \n": the split gives "a\r", "\r",
            // "b", " c "; trimming and the blank filter leave a, b, " c "; Skip(1) returns "b\n c
            // ".
            var all = content.Split('\n', StringSplitOptions.RemoveEmptyEntries)
                .Select(l => l.TrimEnd('\r'))
                .Where(l => l.Trim().Length > 0)
                .ToList();
            // Math.Max keeps the skip count at zero when the log has fewer lines than asked for,
            // so all of them are returned.
            return string.Join("\n", all.Skip(Math.Max(0, all.Count - lines)));
        }
        catch { return ""; }
    }

    public static OwnMlTrainStatus? TryRead(PythonProcessBridge bridge)
    {
        try
        {
            var path = StatusPath(bridge);
            if (!File.Exists(path)) return null;
            string raw;
            // Shared read and delete access lets the read succeed while the script has the file
            // open or replaces it.
            using (var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
            using (var reader = new StreamReader(stream, Encoding.UTF8))
                raw = reader.ReadToEnd();
            using var doc = JsonDocument.Parse(raw);
            var r = doc.RootElement;
            // Each helper turns a missing or wrongly typed field into an empty string or 0, so a
            // partial file still produces a status.
            static string S(string n, JsonElement e) => e.TryGetProperty(n, out var v) && v.ValueKind == JsonValueKind.String
                ? v.GetString() ?? "" : "";
            static double D(string n, JsonElement e) => e.TryGetProperty(n, out var v) && v.ValueKind == JsonValueKind.Number
                ? v.GetDouble() : 0;
            // The cast truncates toward zero, so 2.9 becomes 2.
            static int I(string n, JsonElement e) => (int)D(n, e);
            // "running" sozinho nao basta: um processo morto de forma brusca deixa
            // "running": true gravado para sempre. O treino regrava o heartbeat a cada
            // poucos segundos.
            var runningFlag = doc.RootElement.TryGetProperty("running", out var runningEl) && runningEl.ValueKind == JsonValueKind.True;
            // heartbeat is in Unix seconds and may be fractional: 12.5 becomes 12500 ms. A missing
            // heartbeat gives 0, which is far older than 90 s, so running is then false.
            var heartbeat = DateTimeOffset.FromUnixTimeMilliseconds((long)(D("heartbeat", r) * 1000));
            // Example: running true with a heartbeat 95 s old gives false, and Start may launch
            // again.
            var running = runningFlag && DateTimeOffset.UtcNow - heartbeat < TimeSpan.FromSeconds(90);
            var folders = new List<string>();
            if (r.TryGetProperty("folders", out var fEl) && fEl.ValueKind == JsonValueKind.Array)
                foreach (var f in fEl.EnumerateArray())
                    if (f.ValueKind == JsonValueKind.String) folders.Add(f.GetString() ?? "");
            // Arquivo antigo sem "approved"/"last_results" (gravado por versão anterior): segue
            // lendo o que já existia, sem quebrar.
            var approved = new List<string>();
            if (r.TryGetProperty("approved", out var aEl) && aEl.ValueKind == JsonValueKind.Array)
                foreach (var f in aEl.EnumerateArray())
                    if (f.ValueKind == JsonValueKind.String) approved.Add(f.GetString() ?? "");
            var lastResults = new List<OwnMlLastResult>();
            if (r.TryGetProperty("last_results", out var lrEl) && lrEl.ValueKind == JsonValueKind.Array)
                foreach (var e in lrEl.EnumerateArray())
                {
                    // acc stays null when prova_acc is absent, which keeps "no result" distinct
                    // from an accuracy of 0.
                    double? acc = e.TryGetProperty("prova_acc", out var pa) && pa.ValueKind == JsonValueKind.Number ? pa.GetDouble() : null;
                    // A prova_n that is a number but does not fit Int32 makes GetInt32 throw, and
                    // the outer catch then returns null for the whole status.
                    var provaN = e.TryGetProperty("prova_n", out var pn) && pn.ValueKind == JsonValueKind.Number ? pn.GetInt32() : 0;
                    var promoted = e.TryGetProperty("promoted", out var pr) && pr.ValueKind == JsonValueKind.True;
                    lastResults.Add(new OwnMlLastResult(
                        e.TryGetProperty("asset", out var ae) && ae.ValueKind == JsonValueKind.String ? ae.GetString() ?? "" : "",
                        acc, provaN, promoted));
                }
            return new OwnMlTrainStatus(
                running, S("phase", r), S("detail", r), S("asset", r),
                I("asset_index", r), I("assets_total", r), I("round", r),
                D("round_pct", r), D("asset_pct", r),
                approved, lastResults,
                S("last_error", r), folders);
        }
        catch { return null; }
    }
}
