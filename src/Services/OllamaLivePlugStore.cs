/*
 * Finds and reads a JSON status file describing a plugged-in Ollama live model for the UI. TryLoad
 * walks CandidatePaths in order, the user-profile file first and the models-folder file second,
 * and returns the first one that deserializes with plugged set to true; otherwise it returns null.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace EvteTo.Desktop.Services;

public sealed class OllamaLivePlugUi
{
    [JsonPropertyName("plugged")] public bool Plugged { get; set; }
    [JsonPropertyName("pronto_para_ligar")] public bool ProntoParaLigar { get; set; }
    [JsonPropertyName("avaliacao")] public string? Avaliacao { get; set; }
    [JsonPropertyName("ui")] public OllamaLivePlugUiLabels? Ui { get; set; }
    /// <summary>
    /// Kept as a raw JSON element, so any metrics shape is accepted; when absent it is the default
    /// element with ValueKind Undefined.
    /// </summary>
    [JsonPropertyName("metrics")] public JsonElement Metrics { get; set; }
    [JsonPropertyName("comando_usuario")] public string? ComandoUsuario { get; set; }
}

public sealed class OllamaLivePlugUiLabels
{
    [JsonPropertyName("tree_title")] public string? TreeTitle { get; set; }
    [JsonPropertyName("tree_blurb")] public string? TreeBlurb { get; set; }
    [JsonPropertyName("csv_foco")] public string? CsvFoco { get; set; }
    [JsonPropertyName("wr_ref")] public double WrRef { get; set; }
}

public static class OllamaLivePlugStore
{
    /// <summary>
    /// Shared options; property names match case-insensitively, so PLUGGED also binds.
    /// </summary>
    private static readonly JsonSerializerOptions Opts = new() { PropertyNameCaseInsensitive = true };

    public static string HomePath() =>
        Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
            ".evteto",
            "ollama_live_plug.json");

    public static string ModelsPath(string modelsDir) =>
        Path.Combine(modelsDir, "OLLAMA_LIVE_PLUG.json");

    public static OllamaLivePlugUi? TryLoad(string? modelsDir = null)
    {
        foreach (var path in CandidatePaths(modelsDir))
        {
            try
            {
                if (!File.Exists(path))
                    continue;
                var json = File.ReadAllText(path);
                var ui = JsonSerializer.Deserialize<OllamaLivePlugUi>(json, Opts);
                // A file that parses but is not plugged, or deserializes to null, is skipped like
                // a missing or broken one.
                if (ui is { Plugged: true })
                    return ui;
            }
            catch
            {
                /* try next */
            }
        }

        return null;
    }

    private static IEnumerable<string> CandidatePaths(string? modelsDir)
    {
        yield return HomePath();
        // The models-folder path is offered only for a non-blank directory; otherwise just the
        // home path is tried.
        if (!string.IsNullOrWhiteSpace(modelsDir))
            yield return ModelsPath(modelsDir!);
    }
}
