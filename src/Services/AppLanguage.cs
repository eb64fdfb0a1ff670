namespace EvteTo.Desktop.Services;

/// <summary>Idioma da interface escolhido na Home: "PT" (padrão) ou "EN".</summary>
public static class AppLanguage
{
    public static string Current { get; private set; } = "PT";

    public static bool IsEnglish => Current == "EN";

    public static void Set(string lang) =>
        Current = string.Equals(lang?.Trim(), "EN", StringComparison.OrdinalIgnoreCase) ? "EN" : "PT";

    /// <summary>O texto do idioma atual.</summary>
    public static string T(string pt, string en) => IsEnglish ? en : pt;
}
