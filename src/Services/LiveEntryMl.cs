/*
 * Data classes that System.Text.Json fills from snake_case JSON names. GraficoIa carries chart
 * overlays built from number lists, LinhaIa lines and ZonaIa zones. The other classes hold candles
 * with a validity check, decision steps, and per-horizon direction probabilities with a chosen
 * horizon. Nullable properties read as null when a field is absent, and non-nullable numbers read
 * as zero.
 */
using System.Net.Http.Json;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Dispatching;
using EvteTo.Desktop.Views;

namespace EvteTo.Desktop.Services;

public sealed class GraficoIa
{
    /// <summary>
    /// Each entry is a raw number array; this type does not fix what each position means.
    /// </summary>
    [JsonPropertyName("velas")] public List<List<double>>? Velas { get; set; }
    [JsonPropertyName("suporte")] public double? Suporte { get; set; }
    [JsonPropertyName("resistencia")] public double? Resistencia { get; set; }
    [JsonPropertyName("lta")] public List<double>? Lta { get; set; }
    [JsonPropertyName("ltb")] public List<double>? Ltb { get; set; }
    [JsonPropertyName("outras_resistencias")] public List<double>? OutrasResistencias { get; set; }
    [JsonPropertyName("outros_suportes")] public List<double>? OutrosSuportes { get; set; }
    [JsonPropertyName("canal_lta")] public List<double>? CanalLta { get; set; }
    [JsonPropertyName("canal_ltb")] public List<double>? CanalLtb { get; set; }
    [JsonPropertyName("linhas_extra")] public List<LinhaIa>? LinhasExtra { get; set; }
    [JsonPropertyName("zonas")] public List<ZonaIa>? Zonas { get; set; }
    [JsonPropertyName("zigzag")] public List<List<double>>? Zigzag { get; set; }
    [JsonPropertyName("zigzag_menor")] public List<List<double>>? ZigzagMenor { get; set; }
    [JsonPropertyName("pullbacks")] public List<List<double>>? Pullbacks { get; set; }
}

public sealed class LinhaIa
{
    [JsonPropertyName("pts")] public List<double>? Pts { get; set; }
    [JsonPropertyName("tipo")] public string? Tipo { get; set; }
    [JsonPropertyName("rotulo")] public string? Rotulo { get; set; }
}

public sealed class ZonaIa
{
    [JsonPropertyName("preco")] public double? Preco { get; set; }
    [JsonPropertyName("tipo")] public string? Tipo { get; set; }
    [JsonPropertyName("rotulo")] public string? Rotulo { get; set; }
}

public sealed class LiveEntryCandle
{
    [JsonPropertyName("time")] public string? Time { get; set; }
    [JsonPropertyName("open")] public double? Open { get; set; }
    [JsonPropertyName("high")] public double? High { get; set; }
    [JsonPropertyName("low")] public double? Low { get; set; }
    [JsonPropertyName("close")] public double? Close { get; set; }

    /// <summary>
    /// Not serialized. True only when all four prices are present and finite and the high-low range
    /// encloses the body; open 10, close 12, low 9.5 and high 12.4 is valid, but high 11.9 is not.
    /// </summary>
    [JsonIgnore]
    public bool IsValid =>
        Open is { } open
        && High is { } high
        && Low is { } low
        && Close is { } close
        && double.IsFinite(open)
        && double.IsFinite(high)
        && double.IsFinite(low)
        && double.IsFinite(close)
        && low <= Math.Min(open, close)
        && high >= Math.Max(open, close);
}

public sealed class LiveTreeStep
{
    [JsonPropertyName("feature")] public string? Feature { get; set; }
    /// <summary>
    /// Value and Threshold are not nullable, so a missing field reads as 0.
    /// </summary>
    [JsonPropertyName("value")] public double Value { get; set; }
    [JsonPropertyName("threshold")] public double Threshold { get; set; }
    [JsonPropertyName("operator")] public string? Operator { get; set; }
}

public sealed class LiveHorizonPrediction
{
    [JsonPropertyName("target_candle")] public int TargetCandle { get; set; }
    [JsonPropertyName("occurrences")] public int Occurrences { get; set; }
    /// <summary>
    /// Keyed by direction name; each value may be null.
    /// </summary>
    [JsonPropertyName("direction_probabilities")] public Dictionary<string, double?>? Probabilities { get; set; }
}

public sealed class LiveHorizonSelection
{
    [JsonPropertyName("action")] public string? Action { get; set; }
    [JsonPropertyName("target_candle")] public int TargetCandle { get; set; }
    [JsonPropertyName("direction")] public string? Direction { get; set; }
    [JsonPropertyName("target_open")] public long TargetOpen { get; set; }
    [JsonPropertyName("origin_open")] public long OriginOpen { get; set; }
    /// <summary>
    /// Probability reads 0 when missing, while CurrentProbability stays null.
    /// </summary>
    [JsonPropertyName("probability")] public double Probability { get; set; }
    [JsonPropertyName("current_probability")] public double? CurrentProbability { get; set; }
    /// <summary>
    /// These values are not nullable, so a null inside this map makes deserialization throw, unlike
    /// Probabilities in LiveHorizonPrediction.
    /// </summary>
    [JsonPropertyName("current_probabilities")] public Dictionary<string, double>? CurrentProbabilities { get; set; }
    [JsonPropertyName("predictions")] public List<LiveHorizonPrediction>? Predictions { get; set; }
}
