using System.Diagnostics;
using System.Text;
using System.Text.RegularExpressions;

namespace EvteTo.Desktop.Services;

/// <summary>Ponte com o lado Python (repo com desktop_conta.py, o motor ws_boot.py e evteto_pro/).</summary>
public sealed class PythonProcessBridge
{
    /// <summary>Variável que aponta a pasta do repo Python.</summary>
    public const string RepoEnv = "EVTETO_REPO";
    /// <summary>Variável que aponta o executável Python.</summary>
    public const string PythonEnv = "EVTETO_PYTHON";

    /// <summary>
    /// A pasta da variável EVTETO_REPO; senão sobe a partir da pasta do app até achar desktop_conta.py.
    /// Null quando não há repo.
    /// </summary>
    public static string? FindRepoRoot()
    {
        var env = Environment.GetEnvironmentVariable(RepoEnv);
        if (!string.IsNullOrWhiteSpace(env) && Directory.Exists(env))
            return Path.GetFullPath(env);
        for (var dir = new DirectoryInfo(AppContext.BaseDirectory); dir != null; dir = dir.Parent)
        {
            if (File.Exists(Path.Combine(dir.FullName, "desktop_conta.py")))
                return dir.FullName;
        }
        return null;
    }

    /// <summary>EVTETO_PYTHON; senão python3 ou python do PATH.</summary>
    public static string ResolvePython()
    {
        var env = Environment.GetEnvironmentVariable(PythonEnv);
        if (!string.IsNullOrWhiteSpace(env)) return env;
        var names = OperatingSystem.IsWindows() ? new[] { "python.exe", "python3.exe" } : new[] { "python3", "python" };
        foreach (var dir in (Environment.GetEnvironmentVariable("PATH") ?? "").Split(Path.PathSeparator))
            foreach (var name in names)
                if (dir.Length > 0 && File.Exists(Path.Combine(dir, name)))
                    return Path.Combine(dir, name);
        return names[0];
    }

    // Estado do motor: um só no processo, porque cada página cria a sua ponte e todas precisam
    // ver o mesmo motor. Um motor deixado por uma execução anterior é achado pelo arquivo de pid.
    private static readonly object Gate = new(), CodeGate = new();
    private static Process? _motor;
    private static volatile Process? _codeAsker;
    private static int _recoveries;
    private static volatile bool _autoSequence;
    private static volatile DailyTradingBlock? _limit;
    private static volatile string? _sequenceMessage, _rotatedTo, _activeBroker, _loginKind, _failure, _lastLine;
    private static volatile string _activeAccount = "DEMO";

    /// <summary>Linhas de veredito de login do motor: "LOGIN NÃO ACEITO [senha] texto", "REDE INSTÁVEL [internet] texto".</summary>
    private static readonly Regex LoginLine = new(@"^(LOGIN NÃO ACEITO|REDE INSTÁVEL) \[(\w+)\] (.*)$");

    /// <summary>A ponte do motor ao vivo, usada pela página da IA e pelo menu.</summary>
    public static PythonProcessBridge Live { get; } = new();

    /// <summary>True enquanto alguma busca de resultados pendentes roda.</summary>
    public static bool IsResultRecoveryRunning => Volatile.Read(ref _recoveries) > 0;

    /// <summary>O motor pede o código de verificação que a corretora mandou (e-mail/SMS); o texto é
    /// o pedido. Vem na thread de leitura do motor. A resposta volta por <see cref="EnviarCodigo"/>.</summary>
    public static event Action<string>? CodigoPedido;

    /// <summary>Entrega o código ao motor que o pediu (na entrada dele). False se nenhum espera.</summary>
    public static bool EnviarCodigo(string codigo)
    {
        lock (CodeGate)
        {
            try
            {
                if (_codeAsker is not { HasExited: false } asker) return false;
                asker.StandardInput.WriteLine((codigo ?? "").Trim());
                asker.StandardInput.Flush();
                _codeAsker = null;
                return true;
            }
            catch { return false; }
        }
    }

    public string RepoRoot => FindRepoRoot() ?? AppContext.BaseDirectory;
    public string PythonExe => ResolvePython();
    /// <summary>Modelos e status do treino próprio; na pasta do usuário, porque o repo pode ser só leitura.</summary>
    public string ModelsDir => Path.Combine(LocalPrefsStore.UserRoot(), "models");
    /// <summary>Velas M1 em CSV, uma por ativo, gravadas pelo motor e lidas pelo treino.</summary>
    public string CandlesDir => Path.Combine(LocalPrefsStore.UserRoot(), "candles");

    private static string PidPath => Path.Combine(LocalPrefsStore.UserRoot(), "ws_boot.pid");

    /// <summary>O motor iniciado por este app está vivo.</summary>
    public bool IsMotorRunning { get { lock (Gate) return Alive(_motor); } }

    /// <summary>Um motor vivo que este app não iniciou (o pid do arquivo ws_boot.pid).</summary>
    public bool IsOrphanLiveMotorAlive() => OrphanPid() is not null;

    /// <summary>O motor roda a sequência de corretoras por conta própria (rotação "auto").</summary>
    public bool IsAutoSequenceActive => _autoSequence && IsMotorRunning;
    /// <summary>Algum processo do motor (EvteTo Pro) está vivo, deste app ou não.</summary>
    public bool IsProMotorAlive => IsMotorRunning || IsOrphanLiveMotorAlive();
    /// <summary>Limite do dia em que o motor parou (linha ">>> TRADING_LIMIT {json}").</summary>
    public DailyTradingBlock? MotorLimit => _limit;
    /// <summary>Não nulo quando a sequência do motor terminou; é o aviso dela.</summary>
    public string? SequenceMessage => _sequenceMessage;
    /// <summary>Corretora para a qual a sequência do motor passou (chave como "iq_option").</summary>
    public string? RotatedToBroker => _rotatedTo;
    public string? ActiveBroker => _activeBroker;
    /// <summary>"DEMO" ou "REAL".</summary>
    public string ActiveAccount => _activeAccount;
    /// <summary>senha, sem_login, bloqueada, verificacao, internet ou fora_do_ar; null se o login não falhou.</summary>
    public string? LoginErrorKind => _loginKind;
    public string MotorFailureMessage => _failure
        ?? (_lastLine is { } last ? "O motor parou: " + last : "O motor parou sem informar o motivo. Ligue a IA de novo.");

    public string StartMotor(string broker, string accountMode)
    {
        lock (Gate)
        {
            if (Alive(_motor) || OrphanPid() is not null) return "Motor ja rodando";
            var script = Path.Combine(RepoRoot, "ws_boot.py");
            if (!File.Exists(script)) return $"ERRO: motor ws_boot.py nao encontrado em {RepoRoot}";
            var account = Account(accountMode);
            _limit = null;
            _autoSequence = false;
            _sequenceMessage = _rotatedTo = _loginKind = _failure = _lastLine = null;
            _activeBroker = LocalPrefsStore.NormalizeBroker(broker);
            _activeAccount = account;
            try
            {
                _motor = Launch(script, OnMotorLine, "--broker", broker, "--account", account);
                return $"Start OK: {LiveTradesReader.BrokerLabel(broker)} {account} (pid {_motor.Id})";
            }
            catch (Exception ex) { return "ERRO: " + ex.Message; }
        }
    }

    public string StopMotor()
    {
        lock (Gate)
        {
            // Parar a pedido do usuário encerra também a sequência: nada fica para religar sozinho.
            _autoSequence = false;
            _sequenceMessage = _rotatedTo = null;
            var stopped = false;
            try
            {
                if (Alive(_motor))
                {
                    _motor!.Kill(entireProcessTree: true);
                    _motor.WaitForExit(5000);
                    stopped = true;
                }
                if (OrphanPid() is int pid)
                {
                    using var orphan = Process.GetProcessById(pid);
                    orphan.Kill(entireProcessTree: true);
                    orphan.WaitForExit(5000);
                    stopped = true;
                }
            }
            catch (Exception ex) { return "ERRO: " + ex.Message; }
            if (Alive(_motor) || OrphanPid() is not null) return "ERRO: o motor continua rodando";
            try { File.Delete(PidPath); } catch { }
            return stopped ? "Motor parado" : "Motor ja estava parado";
        }
    }

    /// <summary>Pergunta à corretora, pelo ID da ordem, o resultado das operações ainda abertas.</summary>
    public (bool Ok, string Message) RecoverPendingResults(string broker, string account)
    {
        Interlocked.Increment(ref _recoveries);
        try
        {
            var lines = RunMode(TimeSpan.FromSeconds(60), "--broker", broker, "--account", Account(account), "--recover");
            var verdict = lines.LastOrDefault(l => l.StartsWith("RECUPERACAO", StringComparison.Ordinal));
            return verdict is null
                ? (false, lines.LastOrDefault() ?? "O motor não respondeu.")
                : (verdict.StartsWith("RECUPERACAO OK", StringComparison.Ordinal), verdict);
        }
        finally { Interlocked.Decrement(ref _recoveries); }
    }

    /// <summary>Testa o login na corretora sem operar; o veredito vem das linhas de login do motor.</summary>
    public async Task<(bool Ok, string? Kind, string Message)> TestBrokerLoginAsync(string broker, string accountMode)
    {
        var lines = await Task.Run(() => RunMode(TimeSpan.FromMinutes(3),
            "--broker", broker, "--account", Account(accountMode), "--login-test"));
        foreach (var line in lines)
        {
            if (line.StartsWith("LOGIN OK", StringComparison.Ordinal)) return (true, null, line);
            if (LoginLine.Match(line) is { Success: true } m) return (false, m.Groups[2].Value, m.Groups[3].Value);
        }
        return (false, null, lines.LastOrDefault() ?? "O teste de login não respondeu.");
    }

    /// <summary>Testa o token do IQ Option MCP salvo (iq_mcp_token.env ou .env).</summary>
    public (bool Ok, string Message) TestIqMcp(int timeoutMs)
    {
        var lines = RunMode(TimeSpan.FromMilliseconds(timeoutMs), "--mcp-test");
        var verdict = lines.LastOrDefault(l => l.StartsWith("MCP", StringComparison.Ordinal));
        return verdict is null
            ? (false, lines.LastOrDefault() ?? "Tempo esgotado no teste do token.")
            : (verdict.StartsWith("MCP OK", StringComparison.Ordinal), verdict);
    }

    private static string Account(string accountMode) =>
        accountMode.Equals("real", StringComparison.OrdinalIgnoreCase) ? "REAL" : "DEMO";

    private static bool Alive(Process? proc)
    {
        try
        {
            if (proc is null) return false;
            if (!proc.HasExited) return true;
            // Once it has exited, the wait drains its last output lines (the limit, the login
            // verdict), so they are read before anyone sees it stopped (WaitForExit with a timeout
            // doesn't drain). Bounded: a child of the engine still holding the pipes must not
            // freeze the page that asks; the timeout throws and still reads as stopped.
            using var cts = new CancellationTokenSource(2000);
            proc.WaitForExitAsync(cts.Token).Wait();
            return false;
        }
        catch { return false; }
    }

    private static int? OrphanPid()
    {
        try
        {
            if (!File.Exists(PidPath) || !int.TryParse(File.ReadAllText(PidPath).Trim(), out var pid)) return null;
            lock (Gate)
                if (Alive(_motor) && _motor!.Id == pid) return null;
            using var proc = Process.GetProcessById(pid);
            // A reused pid from a non-Python process is not the engine.
            return !proc.HasExited && proc.ProcessName.Contains("python", StringComparison.OrdinalIgnoreCase) ? pid : null;
        }
        catch { return null; }
    }

    /// <summary>Inicia ws_boot.py com as linhas de saída (stdout e stderr) entregues a onLine.</summary>
    private Process Launch(string script, Action<string> onLine, params string[] args)
    {
        var info = new ProcessStartInfo
        {
            FileName = PythonExe,
            WorkingDirectory = RepoRoot,
            UseShellExecute = false,
            CreateNoWindow = true,
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            StandardInputEncoding = new UTF8Encoding(false),
            StandardOutputEncoding = Encoding.UTF8,
            StandardErrorEncoding = Encoding.UTF8,
        };
        info.ArgumentList.Add("-u");
        info.ArgumentList.Add(script);
        foreach (var a in args) info.ArgumentList.Add(a);
        info.Environment["PYTHONUNBUFFERED"] = "1";
        info.Environment["PYTHONIOENCODING"] = "utf-8";
        var proc = new Process { StartInfo = info };
        DataReceivedEventHandler handler = (_, e) =>
        {
            if (string.IsNullOrWhiteSpace(e.Data)) return;
            var line = e.Data.Trim();
            if (line.StartsWith(">>> CODIGO_PEDIDO ", StringComparison.Ordinal))
            {
                // Output handlers never take Gate: Alive waits for them while holding it.
                _codeAsker = proc;
                try { CodigoPedido?.Invoke(line[">>> CODIGO_PEDIDO ".Length..]); } catch { }
                return;
            }
            onLine(line);
        };
        proc.OutputDataReceived += handler;
        proc.ErrorDataReceived += handler;
        proc.Start();
        proc.BeginOutputReadLine();
        proc.BeginErrorReadLine();
        return proc;
    }

    private static void OnMotorLine(string line)
    {
        if (DailyTradingLimit.ParseMotorLimit(line) is { } limit)
            _limit = limit;
        else if (line.StartsWith(">>> SEQUENCE_END ", StringComparison.Ordinal))
            _sequenceMessage = line[">>> SEQUENCE_END ".Length..];
        else if (line.StartsWith(">>> SEQUENCE ", StringComparison.Ordinal))
        {
            // A sequência anuncia a corretora em que está; outra que não a atual é uma troca.
            var broker = line[">>> SEQUENCE ".Length..].Trim();
            if (_autoSequence && broker != _activeBroker)
            {
                _rotatedTo = broker;
                _limit = null;
            }
            _autoSequence = true;
            _activeBroker = broker;
        }
        else if (LoginLine.Match(line) is { Success: true } m)
        {
            _loginKind = m.Groups[2].Value;
            _failure = m.Groups[3].Value;
        }
        else if (!line.StartsWith("LOGIN OK", StringComparison.Ordinal) && !line.StartsWith(">>> ", StringComparison.Ordinal))
            _lastLine = line;
    }

    /// <summary>Roda um modo curto do motor até ele sair (ou o tempo acabar) e devolve as linhas.</summary>
    private List<string> RunMode(TimeSpan timeout, params string[] args)
    {
        var lines = new List<string>();
        var script = Path.Combine(RepoRoot, "ws_boot.py");
        if (!File.Exists(script)) return ["ERRO: motor ws_boot.py nao encontrado"];
        try
        {
            using var proc = Launch(script, line => { lock (lines) lines.Add(line); }, args);
            if (!proc.WaitForExit(timeout))
            {
                proc.Kill(entireProcessTree: true);
                lock (lines) lines.Add("Tempo esgotado: o motor não respondeu.");
            }
            // Without the timeout the wait also drains the last output lines.
            proc.WaitForExit();
        }
        catch (Exception ex) { lock (lines) lines.Add("ERRO: " + ex.Message); }
        lock (lines) return [.. lines];
    }
}
