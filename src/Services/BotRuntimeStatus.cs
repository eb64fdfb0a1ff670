/*
 * Holds the status the running bot writes, mapped from snake_case JSON keys through
 * System.Text.Json attributes; every property is nullable, so a key absent from the file is left
 * null instead of making deserialization fail.
 */
using System.Text.Json.Serialization;

namespace EvteTo.Desktop.Services;

/// <summary>Status gravado pelo robô em execução.</summary>
public sealed class BotRuntimeStatus
{
    [JsonPropertyName("phase")] public string? Phase { get; set; }
    [JsonPropertyName("broker")] public string? Broker { get; set; }
    [JsonPropertyName("pid")] public int? Pid { get; set; }
    [JsonPropertyName("last_marker")] public string? LastMarker { get; set; }
    [JsonPropertyName("live_ia3_only")] public bool? LiveIa3Only { get; set; }
    [JsonPropertyName("practice_memory")] public string? PracticeMemory { get; set; }
    [JsonPropertyName("model")] public string? Model { get; set; }
    [JsonPropertyName("engine")] public string? Engine { get; set; }
}
