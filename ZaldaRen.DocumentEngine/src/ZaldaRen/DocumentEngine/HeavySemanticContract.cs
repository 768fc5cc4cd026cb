/*
 * Defines the contract for heavy semantic work: an operation kind, a normalized finish reason, the
 * origin of a request, and an executor that turns one request into one response. The understanding
 * reader is such an executor that also reports its identity, its need for page images, its planned
 * concurrency and a token count.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace ZaldaRen.DocumentEngine;

/// <summary>
/// The complete set of heavy semantic operations the unified local/remote executor can serve.
/// </summary>
internal enum HeavySemanticOperation
{
    ClassifyOpen,
    ClassifyAmong,
    DiscoverFields,
    UnderstandConfiguredDocument,
    ExtractConfiguredScalars,
    ExtractLineItems,
    RetryFocusedLineItems,
    ExtractLineItemDescriptions
}

/// <summary>Reason word a finish is normalized to.</summary>
internal enum HeavySemanticFinishReason
{
    Completed,
    Length,
    Other
}

internal enum SemanticExecutionOrigin
{
    UnspecifiedLocalOnly,
    FolderBootstrap,
    ForegroundCapture,
    Reprocess,
    Retry,
    LearningReplay,
    Benchmark,
    HelperInbound
}

internal interface IHeavySemanticExecutor
{
    Task<HeavySemanticResponse> ExecuteAsync(HeavySemanticRequest request, CancellationToken cancellationToken);
}

/// <summary>
/// Wraps a given local executor into another executor, also given a predicate the result can
/// consult on whether local hardware requires local execution.
/// </summary>
internal delegate IHeavySemanticExecutor HeavySemanticExecutorFactory(IHeavySemanticExecutor localExecutor, Func<bool> localHardwareRequiresLocalExecution);

internal interface IUnderstandingReader : IHeavySemanticExecutor
{
    string ReaderIdentity { get; }

    bool RequiresPageImages { get; }

    int PlannedConcurrency { get; }

    /// <summary>
    /// The count is nullable, so callers must handle a null result.
    /// </summary>
    Task<int?> CountTokensAsync(string text, CancellationToken cancellationToken);
}
