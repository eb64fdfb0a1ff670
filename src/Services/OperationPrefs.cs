/*
 * Holds the Operation panel settings as one mutable object that System.Text.Json reads and writes.
 * Each property is pinned to a snake_case JSON key by its attribute. Because defaults are set by
 * property initializers, a key missing from the JSON keeps its default value.
 */
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace EvteTo.Desktop.Services;

/// <summary>
/// Preferências do painel de Operação.
/// </summary>
public sealed class OperationPrefs
{
    [JsonPropertyName("last_broker")]
    public string LastBroker { get; set; } = "iq_option";

    /// <summary>
    /// The default comes from DefaultRanges, which builds a new list on each call, so instances
    /// never share one list; a JSON array replaces the list rather than merging into it.
    /// </summary>
    [JsonPropertyName("trading_time_ranges")]
    public List<TradingTimeRange> TradingTimeRanges { get; set; } = DefaultRanges();

    [JsonPropertyName("ws_plan_id")]
    public string WsPlanId { get; set; } = "padrao";

    [JsonPropertyName("trading_goal_percent")]
    public double TradingGoalPercent { get; set; } = 1.5;

    [JsonPropertyName("trading_stop_loss_percent")]
    public double TradingStopLossPercent { get; set; } = 3.5;

    [JsonPropertyName("stake_mode")]
    public string StakeMode { get; set; } = "masaniello";

    [JsonPropertyName("fixed_stake_percent")]
    public double FixedStakePercent { get; set; } = 0.5;

    [JsonPropertyName("masa_capital_pct")]
    public double MasaCapitalPct { get; set; } = 5.0;

    [JsonPropertyName("masa_ops")]
    public int MasaOps { get; set; } = 10;

    [JsonPropertyName("masa_wins")]
    public int MasaWins { get; set; } = 6;

    [JsonPropertyName("motor_ia")]
    public string MotorIa { get; set; } = "maestro";

    [JsonPropertyName("maestro_mercados")]
    public string MaestroMercados { get; set; } = "ambos";

    [JsonPropertyName("auto_broker_rotation_enabled")]
    public bool AutoBrokerRotationEnabled { get; set; } = false;

    [JsonPropertyName("auto_broker_rotation_mode")]
    public string AutoBrokerRotationMode { get; set; } = "manual";

    /// <summary>
    /// The default order lists three brokers and starts with the same broker as LastBroker's
    /// default.
    /// </summary>
    [JsonPropertyName("auto_broker_rotation_order")]
    public List<string> AutoBrokerRotationOrder { get; set; } = new() { "iq_option", "casatrader", "bullex" };

    /// <summary>
    /// There is no JsonPropertyName here, so unlike the others its key is not pinned to a
    /// snake_case name.
    /// </summary>
    public bool MasaPadrao781 { get; set; } = false;

    /// <summary>
    /// Only Faixa A starts active, and it spans the whole day from 00:00 to 23:59; all times are
    /// kept as "HH:mm" strings.
    /// </summary>
    public static List<TradingTimeRange> DefaultRanges() => new()
    {
        new TradingTimeRange { Label = "Faixa A", Start = "00:00", End = "23:59", Active = true },
        new TradingTimeRange { Label = "Faixa B", Start = "11:15", End = "13:00", Active = false },
        new TradingTimeRange { Label = "Faixa C", Start = "14:30", End = "17:10", Active = false },
        new TradingTimeRange { Label = "Faixa D", Start = "19:00", End = "21:20", Active = false },
    };
}
