namespace EvteTo.Desktop.Services;

/// <summary>Avisos no log do app (%LOCALAPPDATA%\EvteTo\desktop_shell_boot.log, o mesmo do boot).</summary>
public static class AppLogger
{
    public static void Warning(string area, string message)
    {
        // The empty catch drops any folder, permission or write failure, so a warning never throws
        // into its caller.
        try
        {
            var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "EvteTo");
            Directory.CreateDirectory(dir);
            File.AppendAllText(Path.Combine(dir, "desktop_shell_boot.log"),
                $"[{DateTime.Now:o}] WARN {area}: {message}{Environment.NewLine}");
        }
        catch
        {
        }
    }
}
