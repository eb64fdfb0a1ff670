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
}
