using System.Diagnostics;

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
    // TEMPORARY scaffold members (views branch only); replaced at merge by issue 4's bridge.
    public sealed record RecoverResult(bool Ok, string Message);
    public static PythonProcessBridge Live { get; } = new();
    public static bool IsResultRecoveryRunning => false;
    public static event Action<string>? CodigoPedido;
    public static void EnviarCodigo(string codigo) { }
    public string RepoRoot => FindRepoRoot() ?? "";
    public string PythonExe => ResolvePython();
    public string ModelsDir => Path.Combine(RepoRoot, "models");
    public string CandlesDir => Path.Combine(RepoRoot, "candles");
    public bool IsMotorRunning => false;
    public bool IsOrphanLiveMotorAlive() => false;
    public bool IsAutoSequenceActive => false;
    public bool IsProMotorAlive => false;
    public DailyTradingBlock? MotorLimit => null;
    public string? SequenceMessage => null;
    public string? RotatedToBroker => null;
    public string? ActiveBroker => null;
    public string ActiveAccount => "demo";
    public string? LoginErrorKind => null;
    public string MotorFailureMessage => "";
    public string StartMotor(string broker, string account) { CodigoPedido?.Invoke(""); return "ERRO: scaffold"; }
    public string StopMotor() => "Stop OK";
    public RecoverResult RecoverPendingResults(string broker, string account) => new(false, "");
    public Task<(bool Ok, string? Kind, string Message)> TestBrokerLoginAsync(string broker, string account) =>
        Task.FromResult<(bool Ok, string? Kind, string Message)>((false, "sem_login", ""));
    public (bool Ok, string Message) TestIqMcp(int timeoutMs) => (false, "");
}
