using System.Text.Json.Serialization;

namespace ZaldaRen.DocumentEngine;

/// <summary>
/// Engine identity and capability. OCR readiness is explicit because a missing model is an operator
/// action, not a silently-degraded success.
/// </summary>
public sealed record EngineHealth(
    string Version,
    string OcrProvider,
    string BarcodeProvider,
    bool OcrReady,
    string OcrDetail,
    string SemanticProvider,
    bool SemanticReady,
    string SemanticDetail,
    IReadOnlyList<string>? SupportedCommands = null,
    // The identity + effective recogniser pair the host reports.
    string? ReaderIdentity = null,
    string? RecogniserIdentity = null,
    string? RecognizerIdentity = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] OcrLaneState? OcrLanes = null,
    // Machine-level aggregates. Optional; serialised only when present so older consumers keep
    // reading the flat shape.
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] MachineLevelState? MachineLevel = null);
