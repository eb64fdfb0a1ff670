using System.Collections.Generic;

namespace EvteTo.Desktop.Services;

/// <summary>Result of the last own-ml training run for one asset.</summary>
public sealed record OwnMlLastResult(
    string Asset,
    double? ProvaAcc,
    int ProvaN,
    bool Promoted);

/// <summary>Progress of the own-ml training run.</summary>
public sealed record OwnMlTrainStatus(
    bool Alive,
    string Phase,
    string Detail,
    string Asset,
    int AssetIndex,
    int AssetsTotal,
    int Round,
    double RoundPct,
    double AssetPct,
    IReadOnlyList<string> Approved,
    IReadOnlyList<OwnMlLastResult> Last,
    string LastError,
    IReadOnlyList<string> Folders);
