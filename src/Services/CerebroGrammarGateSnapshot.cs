/*
 * Two plain data classes that System.Text.Json fills from snake_case JSON keys through
 * JsonPropertyName. Every property is nullable, so a key that is absent from the payload stays
 * null instead of becoming 0.
 */
using System.Text.Json.Serialization;

namespace EvteTo.Desktop.Services;

/// <summary>Relatório do supervisor do Cérebro. Read-only.</summary>
public sealed class CerebroSupervisorSnapshot
{
    /// <summary>
    /// Each rate-style double has a matching integer count named with an _n suffix; for example
    /// wr_primary pairs with primary_n.
    /// </summary>
    [JsonPropertyName("wr_primary")] public double? WrPrimary { get; set; }
    [JsonPropertyName("wr_primary_live")] public double? WrPrimaryLive { get; set; }
    [JsonPropertyName("primary_n")] public int? PrimaryN { get; set; }
    [JsonPropertyName("primary_live_n")] public int? PrimaryLiveN { get; set; }
    [JsonPropertyName("wr_supervised")] public double? WrSupervised { get; set; }
    [JsonPropertyName("supervised_n")] public int? SupervisedN { get; set; }
    [JsonPropertyName("lift")] public double? Lift { get; set; }
    [JsonPropertyName("pocket_wr_offline")] public double? PocketWrOffline { get; set; }

    /// Concordância Cérebro × NN (read-only).
    [JsonPropertyName("wr_nn_agree")] public double? WrNnAgree { get; set; }
    [JsonPropertyName("nn_agree_n")] public int? NnAgreeN { get; set; }
}

/// <summary>
/// Has no logic of its own; the public setters let the deserializer assign each property by its
/// JSON key.
/// </summary>
public sealed class CerebroGrammarGateSnapshot
{
    [JsonPropertyName("mode")] public string? Mode { get; set; }
    [JsonPropertyName("threshold")] public double? Threshold { get; set; }
    [JsonPropertyName("offline_wr")] public double? OfflineWr { get; set; }
    [JsonPropertyName("offline_n")] public int? OfflineN { get; set; }
    /// <summary>
    /// offline_approved and offline_blocked are separate integers, so the code never checks that
    /// they add up to offline_n.
    /// </summary>
    [JsonPropertyName("offline_approved")] public int? OfflineApproved { get; set; }
    [JsonPropertyName("offline_blocked")] public int? OfflineBlocked { get; set; }
    [JsonPropertyName("base_wr")] public double? BaseWr { get; set; }
    [JsonPropertyName("shadow_n")] public int? ShadowN { get; set; }
    [JsonPropertyName("approved")] public int? Approved { get; set; }
    [JsonPropertyName("weak")] public int? Weak { get; set; }
    [JsonPropertyName("error")] public int? Error { get; set; }
    [JsonPropertyName("avg_p")] public double? AvgP { get; set; }
}
