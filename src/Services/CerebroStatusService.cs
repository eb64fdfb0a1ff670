/*
 * Defines the classes that System.Text.Json fills from a JSON status document, with
 * CerebroStatusSnapshot at the top and nested objects for human-think statistics, a neural
 * calibration frame, virtual ledger comparisons, a token graph and recent decisions. Each
 * JsonPropertyName attribute maps a snake_case key onto a PascalCase property, so renaming a
 * property is safe but changing the string breaks the mapping. Most scalars are nullable, so an
 * absent key reads as null instead of zero and callers can tell "not reported" from a real zero.
 * Members marked JsonIgnore are never read from or written to JSON; they are either computed from
 * the other properties or assigned by code.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace EvteTo.Desktop.Services;

/// <summary>
/// Every property here is nullable, including the nested VirtualComparison and NeuralCalibration
/// objects, so a status document that omits the whole block or any key leaves null.
/// </summary>
public sealed class CerebroHumanThinkSnapshot
{
    [JsonPropertyName("thought")]
    public string? Thought { get; set; }
    [JsonPropertyName("mood")]
    public string? Mood { get; set; }
    [JsonPropertyName("bank_start")]
    public double? BankStart { get; set; }
    [JsonPropertyName("bank")]
    public double? Bank { get; set; }
    [JsonPropertyName("wins")]
    public int? Wins { get; set; }
    [JsonPropertyName("losses")]
    public int? Losses { get; set; }
    [JsonPropertyName("wr")]
    public double? Wr { get; set; }
    [JsonPropertyName("last_pnl")]
    public double? LastPnl { get; set; }
    [JsonPropertyName("min_p_dir")]
    public double? MinPDir { get; set; }
    [JsonPropertyName("min_conf")]
    public double? MinConf { get; set; }
    [JsonPropertyName("color_edge")]
    public double? ColorEdge { get; set; }
    [JsonPropertyName("color_updates")]
    public int? ColorUpdates { get; set; }
    [JsonPropertyName("combos_open")]
    public int? CombosOpen { get; set; }
    [JsonPropertyName("combos_sit")]
    public int? CombosSit { get; set; }
    [JsonPropertyName("p_need")]
    public double? PNeed { get; set; }
    [JsonPropertyName("play_bar")]
    public double? PlayBar { get; set; }
    [JsonPropertyName("shadows")]
    public int? Shadows { get; set; }
    [JsonPropertyName("shadow_hits")]
    public int? ShadowHits { get; set; }
    [JsonPropertyName("gate")]
    public string? Gate { get; set; }
    [JsonPropertyName("last_combo")]
    public string? LastCombo { get; set; }
    [JsonPropertyName("need_hits")]
    public int? NeedHits { get; set; }
    [JsonPropertyName("need_total")]
    public int? NeedTotal { get; set; }
    [JsonPropertyName("seen")]
    public int? Seen { get; set; }
    [JsonPropertyName("verdict")]
    public string? Verdict { get; set; }
    [JsonPropertyName("best_combo")]
    public string? BestCombo { get; set; }
    [JsonPropertyName("best_wr")]
    public double? BestWr { get; set; }
    [JsonPropertyName("best_n")]
    public int? BestN { get; set; }
    [JsonPropertyName("ready_n")]
    public int? ReadyN { get; set; }
    [JsonPropertyName("dead_n")]
    public int? DeadN { get; set; }
    [JsonPropertyName("learned_n")]
    public int? LearnedN { get; set; }
    [JsonPropertyName("model_samples")]
    public int? ModelSamples { get; set; }
    [JsonPropertyName("virtual_comparison")]
    public VirtualComparison? VirtualComparison { get; set; }
    [JsonPropertyName("neural_calibration")]
    public NeuralCalibrationSnapshot? NeuralCalibration { get; set; }

    [JsonPropertyName("validation_wr")]
    public double? ValidationWr { get; set; }
    [JsonPropertyName("learn_progress")]
    public double? LearnProgress { get; set; }
}

/// <summary>
/// Holds a single frame and adds nothing else; Frame stays null when the "frame" key is absent.
/// </summary>
public sealed class NeuralCalibrationSnapshot
{
    [JsonPropertyName("frame")]
    public NeuralActivityFrame? Frame { get; set; }
}

/// <summary>
/// The lists start empty, so a frame whose arrays are absent deserializes with Count 0 and IsValid
/// then reports false.
/// </summary>
public sealed class NeuralActivityFrame
{
    [JsonPropertyName("input_groups")]
    public List<double> InputGroups { get; set; } = new();
    [JsonPropertyName("hidden")]
    public List<double> Hidden { get; set; } = new();
    /// <summary>
    /// A list of rows; IsValid expects 16 rows of 16 values each.
    /// </summary>
    [JsonPropertyName("input_contributions")]
    public List<List<double>> InputContributions { get; set; } = new();
    [JsonPropertyName("output_contributions")]
    public List<double> OutputContributions { get; set; } = new();
    /// <summary>
    /// These three scalars are not nullable, so a missing key reads as 0 without any sign that it
    /// was absent.
    /// </summary>
    [JsonPropertyName("sequence")]
    public int Sequence { get; set; }
    [JsonPropertyName("recorded_at")]
    public double RecordedAt { get; set; }
    [JsonPropertyName("probability")]
    public double Probability { get; set; }
    [JsonPropertyName("asset")]
    public string? Asset { get; set; }
    [JsonPropertyName("direction")]
    public string? Direction { get; set; }

    /// <summary>
    /// True only when the input-group, hidden and output vectors each hold exactly 16 values, the
    /// contribution matrix is 16 rows of 16, and every number, Probability included, is finite. A
    /// frame with 15 hidden values, or a single NaN contribution, fails. A missing probability
    /// reads as 0, which is finite, so it still passes.
    /// </summary>
    [JsonIgnore]
    public bool IsValid => InputGroups.Count == 16 && Hidden.Count == 16 &&
        InputContributions.Count == 16 && InputContributions.TrueForAll(row => row.Count == 16) &&
        OutputContributions.Count == 16 && double.IsFinite(Probability) &&
        InputGroups.TrueForAll(double.IsFinite) && Hidden.TrueForAll(double.IsFinite) &&
        InputContributions.TrueForAll(row => row.TrueForAll(double.IsFinite)) &&
        OutputContributions.TrueForAll(double.IsFinite);
}

/// <summary>
/// All members are non-nullable, so an omitted count or amount reads as 0.
/// </summary>
public sealed class VirtualLedger
{
    [JsonPropertyName("wins")]
    public int Wins { get; set; }
    [JsonPropertyName("losses")]
    public int Losses { get; set; }
    /// <summary>
    /// Example: 3 wins and 1 loss give 100 * 3 / 4 = 75. The 100d literal makes the division
    /// floating point, and with no wins or losses the result is null, which avoids dividing by
    /// zero. JsonIgnore keeps it out of any serialized output.
    /// </summary>
    [JsonIgnore]
    public double? WinRatePercent =>
        Wins + Losses > 0 ? 100d * Wins / (Wins + Losses) : null;
    [JsonPropertyName("bank")]
    public double Bank { get; set; }
    [JsonPropertyName("pnl")]
    public double Pnl { get; set; }
    [JsonPropertyName("entries")]
    public int Entries { get; set; }
    [JsonPropertyName("max_drawdown")]
    public double MaxDrawdown { get; set; }
}

/// <summary>
/// Pairs the Experimental and Filtered ledgers with an optional Series and Windows list. All four
/// are nullable and stay null when their keys are missing.
/// </summary>
public sealed class VirtualComparison
{
    [JsonPropertyName("series")]
    public List<VirtualResultPoint>? Series { get; set; }
    [JsonPropertyName("windows")]
    public List<VirtualComparisonWindow>? Windows { get; set; }
    [JsonPropertyName("experimental")]
    public VirtualLedger? Experimental { get; set; }
    [JsonPropertyName("filtered")]
    public VirtualLedger? Filtered { get; set; }
}

/// <summary>
/// One point in the Series list, holding an entry count and the matching wr value. Both read as 0
/// when absent.
/// </summary>
public sealed class VirtualResultPoint
{
    [JsonPropertyName("entries")]
    public int Entries { get; set; }
    [JsonPropertyName("wr")]
    public double Wr { get; set; }
}

/// <summary>
/// One entry in the Windows list. The sample count and ExperimentalWins both default to 0 when
/// their keys are missing.
/// </summary>
public sealed class VirtualComparisonWindow
{
    [JsonPropertyName("samples")]
    public int Samples { get; set; }
    [JsonPropertyName("experimental_wins")]
    public int ExperimentalWins { get; set; }
}

/// <summary>
/// Root object of the status document; the nested snapshot types above are reached through its
/// properties.
/// </summary>
public sealed class CerebroStatusSnapshot
{
    [JsonPropertyName("engine")]
    public string? Engine { get; set; }
    [JsonPropertyName("neural_loss")]
    public double? NeuralLoss { get; set; }
    /// <summary>
    /// Unlike NeuralLoss, this is a plain int, so a missing key reads as 0.
    /// </summary>
    [JsonPropertyName("neural_steps")]
    public int NeuralSteps { get; set; }
    /// <summary>
    /// Stored as a raw JsonElement, so the subtree is kept without mapping it to a class, and
    /// callers must walk it themselves.
    /// </summary>
    [JsonPropertyName("neural")]
    public JsonElement? Neural { get; set; }
    [JsonPropertyName("phase")]
    public string? Phase { get; set; }
    [JsonPropertyName("apto")]
    public string? Apto { get; set; }
    [JsonPropertyName("wr")]
    public double? Wr { get; set; }
    [JsonPropertyName("v3_wr")]
    public double? V3Wr { get; set; }
    [JsonPropertyName("fills")]
    public int? Fills { get; set; }
    [JsonPropertyName("asset")]
    public string? Asset { get; set; }
    /// <summary>
    /// The timestamp arrives both as a string and as a number. Neither is parsed or converted here.
    /// </summary>
    [JsonPropertyName("updated_at")]
    public string? UpdatedAt { get; set; }
    [JsonPropertyName("updated_ts")]
    public double? UpdatedTs { get; set; }
    [JsonPropertyName("playing")]
    public bool? Playing { get; set; }
    [JsonPropertyName("bars")]
    public int? Bars { get; set; }
    [JsonPropertyName("enters")]
    public int? Enters { get; set; }
    [JsonPropertyName("waits")]
    public int? Waits { get; set; }
    [JsonPropertyName("wins")]
    public int? Wins { get; set; }
    [JsonPropertyName("losses")]
    public int? Losses { get; set; }
    [JsonPropertyName("bank")]
    public double? Bank { get; set; }
    [JsonPropertyName("pnl")]
    public double? Pnl { get; set; }
    [JsonPropertyName("drawdown")]
    public double? Drawdown { get; set; }
    [JsonPropertyName("error")]
    public string? Error { get; set; }
    [JsonPropertyName("loop")]
    public int? Loop { get; set; }
    [JsonPropertyName("assets_total")]
    public int? AssetsTotal { get; set; }
    [JsonPropertyName("assets_done")]
    public int? AssetsDone { get; set; }
    [JsonPropertyName("assets_left")]
    public int? AssetsLeft { get; set; }
    [JsonPropertyName("asset_index")]
    public int? AssetIndex { get; set; }
    [JsonPropertyName("asset_bar")]
    public int? AssetBar { get; set; }
    [JsonPropertyName("asset_bars")]
    public int? AssetBars { get; set; }
    [JsonPropertyName("asset_progress")]
    public double? AssetProgress { get; set; }
    [JsonPropertyName("contexts")]
    public int? Contexts { get; set; }
    [JsonPropertyName("roll_wr")]
    public double? RollWr { get; set; }
    [JsonPropertyName("roll_n")]
    public int? RollN { get; set; }
    [JsonPropertyName("train_progress")]
    public double? TrainProgress { get; set; }
    [JsonPropertyName("train_total")]
    public int? TrainTotal { get; set; }

    /// <summary>
    /// These nested objects are nullable, so a document that omits any of the blocks still
    /// deserializes and leaves that property null.
    /// </summary>
    [JsonPropertyName("supervisor")]
    public CerebroSupervisorSnapshot? Supervisor { get; set; }
    [JsonPropertyName("grammar_gate")]
    public CerebroGrammarGateSnapshot? GrammarGate { get; set; }
    [JsonPropertyName("human_think")]
    public CerebroHumanThinkSnapshot? HumanThink { get; set; }
    /// <summary>
    /// Null, not empty, when the key is missing, so code that reads it must check for null first.
    /// </summary>
    [JsonPropertyName("recent_decisions")]
    public List<CerebroRecentDecision>? RecentDecisions { get; set; }

    [JsonPropertyName("token_graph")]
    public CerebroTokenGraph? TokenGraph { get; set; }

    /// <summary>
    /// JsonIgnore excludes this from both reading and writing, so it holds only what code assigns
    /// after deserialization.
    /// </summary>
    [JsonIgnore]
    public string? Path { get; set; }
}

/// <summary>
/// Maps the four short keys one-to-one onto nullable properties, a string, a string, an int and a
/// double, so any of them may be absent.
/// </summary>
public sealed class CerebroTokenNode
{
    [JsonPropertyName("t")]
    public string? T { get; set; }
    [JsonPropertyName("dir")]
    public string? Dir { get; set; }
    [JsonPropertyName("n")]
    public int? N { get; set; }
    [JsonPropertyName("p")]
    public double? P { get; set; }
}

/// <summary>
/// Both members are nullable, so an entry in the orders list may carry either value alone.
/// </summary>
public sealed class CerebroOrderWeight
{
    [JsonPropertyName("order")]
    public int? Order { get; set; }
    [JsonPropertyName("w")]
    public double? W { get; set; }
}

/// <summary>
/// Tokens and Orders are nullable with no initializer, so unlike NeuralActivityFrame a missing list
/// gives null rather than an empty list.
/// </summary>
public sealed class CerebroTokenGraph
{
    [JsonPropertyName("asset")]
    public string? Asset { get; set; }
    [JsonPropertyName("action")]
    public string? Action { get; set; }
    [JsonPropertyName("side")]
    public string? Side { get; set; }
    [JsonPropertyName("p_dir")]
    public double? PDir { get; set; }
    [JsonPropertyName("p_call")]
    public double? PCall { get; set; }
    [JsonPropertyName("p_put")]
    public double? PPut { get; set; }
    [JsonPropertyName("support")]
    public int? Support { get; set; }
    [JsonPropertyName("structure")]
    public string? Structure { get; set; }
    [JsonPropertyName("morpho")]
    public string? Morpho { get; set; }
    [JsonPropertyName("tokens")]
    public List<CerebroTokenNode>? Tokens { get; set; }
    [JsonPropertyName("orders")]
    public List<CerebroOrderWeight>? Orders { get; set; }
}

/// <summary>
/// Tokens here is a list of plain strings, not the CerebroTokenNode objects used by
/// CerebroTokenGraph.
/// </summary>
public sealed class CerebroRecentDecision
{
    [JsonPropertyName("tag")]
    public string? Tag { get; set; }
    [JsonPropertyName("asset")]
    public string? Asset { get; set; }
    [JsonPropertyName("detail")]
    public string? Detail { get; set; }
    [JsonPropertyName("decision")]
    public string? Decision { get; set; }
    [JsonPropertyName("side")]
    public string? Side { get; set; }
    [JsonPropertyName("p_dir")]
    public double? PDir { get; set; }
    [JsonPropertyName("frase")]
    public string? Frase { get; set; }
    [JsonPropertyName("n")]
    public int? N { get; set; }
    [JsonPropertyName("actual")]
    public string? Actual { get; set; }
    [JsonPropertyName("confidence")]
    public double? Confidence { get; set; }
    [JsonPropertyName("support")]
    public int? Support { get; set; }
    [JsonPropertyName("pnl")]
    public double? Pnl { get; set; }
    [JsonPropertyName("tokens")]
    public List<string>? Tokens { get; set; }
}
