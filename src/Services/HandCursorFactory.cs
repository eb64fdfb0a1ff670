/*
 * Holds one lazily created hand cursor shared by all callers, and appends timestamped lines to a
 * boot log file in the local application data folder.
 */
using System.Text;
using Microsoft.UI.Input;
using EvteTo.Desktop.Controls;

namespace EvteTo.Desktop.Services;

/// <summary>Cursor mãozinha compartilhado.</summary>
public static class HandCursorFactory
{
    private static InputSystemCursor? _hand;

    /// <summary>Registra no log de inicialização.</summary>
    public static void Allow() => BootLog("HandCursorFactory allow");

    /// <summary>
    /// Created on the first call and reused afterwards.
    /// </summary>
    public static InputSystemCursor SharedHand() =>
        _hand ??= InputSystemCursor.Create(InputSystemCursorShape.Hand);

    private static void BootLog(string msg)
    {
        try
        {
            string path = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "EvteTo", "desktop_shell_boot.log");
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            // Writes UTF-8 without a BOM with a round-trip timestamp; any IO error is ignored.
            File.AppendAllText(path, $"[{DateTime.Now:o}] {msg}{Environment.NewLine}", new UTF8Encoding(false));
        }
        catch { }
    }
}
