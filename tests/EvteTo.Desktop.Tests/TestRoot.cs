using System.Runtime.CompilerServices;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace EvteTo.Desktop.Tests;

/// <summary>Every test runs with HOME (the user root ~/.evteto) and the app-data folder in a fresh temp folder.</summary>
internal static class TestRoot
{
    public static string Home { get; private set; } = "";

    [ModuleInitializer]
    internal static void Init()
    {
        // The bridges read their children's output on pool threads. On a 2-core machine the pool
        // starts with 2, which the test runner and a test's waiting thread hold, so output lines
        // waited for new threads and an engine's short-lived states went unseen.
        ThreadPool.SetMinThreads(32, 32);
        Home = Path.Combine(Path.GetTempPath(), "evteto-tests-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(Home);
        Environment.SetEnvironmentVariable("HOME", Home);
        Environment.SetEnvironmentVariable("USERPROFILE", Home);
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(Home, ".local", "share"));
        // The stand-ins' own folders and settings follow the temp HOME, whatever the shell set.
        foreach (var v in new[] { "EVTETO_REPO", "EVTETO_CONTA_DIR", "EVTETO_OUVIR_FRASES", "EVTETO_STUB_PACE", "EVTETO_STUB_SEED" })
            Environment.SetEnvironmentVariable(v, null);
        AppDomain.CurrentDomain.ProcessExit += (_, _) => { try { Directory.Delete(Home, true); } catch { } };
    }

    /// <summary>The stand-ins' folder, &lt;root&gt;/stubs.</summary>
    public static readonly string Stubs = StubsDir();

    static string StubsDir()
    {
        var dir = new DirectoryInfo(AppContext.BaseDirectory);
        while (!File.Exists(Path.Combine(dir.FullName, "global.json"))) dir = dir.Parent!;
        return Path.Combine(dir.FullName, "stubs");
    }

    /// <summary>Fresh user root (stand-in state included) and EVTETO_REPO at the stand-ins.</summary>
    public static string UseStubs()
    {
        var root = Fresh();
        Environment.SetEnvironmentVariable("EVTETO_REPO", Stubs);
        return root;
    }

    /// <summary>Polls until done or the seconds run out; gives done's last answer.</summary>
    public static bool Until(Func<bool> done, double seconds)
    {
        var end = DateTime.UtcNow.AddSeconds(seconds);
        while (!done() && DateTime.UtcNow < end) Thread.Sleep(50);
        return done();
    }

    /// <summary>The processes this test run started that run the script: children of this process.</summary>
    public static List<int> Children(string script) => Directory.EnumerateDirectories("/proc").Where(d =>
    {
        try
        {
            var stat = File.ReadAllText(Path.Combine(d, "stat"));
            return stat[(stat.LastIndexOf(')') + 2)..].Split(' ')[1] == Environment.ProcessId.ToString()
                && File.ReadAllText(Path.Combine(d, "cmdline")).Contains(script);
        }
        catch { return false; }
    }).Select(d => int.Parse(Path.GetFileName(d))).ToList();

    /// <summary>The user root emptied, for a test that needs a clean state.</summary>
    public static string Fresh()
    {
        var root = Path.Combine(Home, ".evteto");
        if (Directory.Exists(root)) Directory.Delete(root, true);
        return Services.LocalPrefsStore.UserRoot();
    }
}
