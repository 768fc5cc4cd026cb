namespace ZaldaRen.DocumentEngine;

/// <summary>
/// What ExtractSemanticAsync hands its setupCompleted callback when the setup stage ends. No caller
/// reads a member of it yet, so it carries none.
/// </summary>
internal sealed record SemanticDiscoveryStage;
