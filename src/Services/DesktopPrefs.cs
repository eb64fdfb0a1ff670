using System.Text.Json;
using System.Text.Json.Serialization;

namespace EvteTo.Desktop.Services;

public sealed class DesktopPrefs
{
    /// <summary>
    /// Defaults apply when the prefs file omits a field.
    /// </summary>
    [JsonPropertyName("broker")] public string Broker { get; set; } = "iq";
    [JsonPropertyName("account_mode")] public string AccountMode { get; set; } = "DEMO";
    /// <summary>YYYY-MM-DD do dia com meta batida.</summary>
    [JsonPropertyName("daily_meta")] public string DailyMeta { get; set; } = "";
    /// <summary>Plano Meta: stub | community | premium | elite.</summary>
    [JsonPropertyName("product_plan")] public string ProductPlan { get; set; } = "stub";
}
