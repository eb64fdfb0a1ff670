using System.Text.Json.Serialization;

namespace EvteTo.Desktop.Services;

/// <summary>Faixa horária de trava (operador fora da janela) ou de entrada permitida (pausa após loss).</summary>
public sealed class TradingTimeRange
{
    [JsonPropertyName("active")] public bool Active { get; set; }
    [JsonPropertyName("label")] public string Label { get; set; } = "Faixa A";
    [JsonPropertyName("start")] public string Start { get; set; } = "00:00";
    /// <summary>
    /// End defaults to 23:59, so a new range covers the whole day.
    /// </summary>
    [JsonPropertyName("end")] public string End { get; set; } = "23:59";
}
