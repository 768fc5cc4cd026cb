using System.Net.Http.Json;

namespace ZaldaRen.DocumentEngine;

/// <summary>
/// Represents the shared result returned after ZaldaRen accepts a heavy semantic response.
/// The type is immutable after construction and uses value equality.
/// </summary>
internal sealed record HeavySemanticResponse(
    string Content,
    HeavySemanticFinishReason FinishReason,
    string ProviderFinishReason,
    SemanticEngineInfo Engine,
    double ElapsedMilliseconds,
    int TransportPayloadLength)
{
    /// <summary>
    /// Reader-owned rendered image identity.
    /// </summary>
    internal string? ReaderIdentity { get; init; }

    /// <summary>
    /// Prompt tokens served from the llama.cpp cache, when known.
    /// </summary>
    internal int? CachedPromptTokens { get; init; }

    /// <summary>
    /// Image tokens for this render, when known.
    /// </summary>
    internal int? ImageTokens { get; init; }
}
