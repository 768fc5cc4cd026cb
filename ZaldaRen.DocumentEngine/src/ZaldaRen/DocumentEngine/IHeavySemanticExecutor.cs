namespace ZaldaRen.DocumentEngine;

/// <summary>
/// Raised after a compatible local server answers with a transient server status.
/// The status is retained for diagnostics.
/// </summary>
internal sealed class TransientHeavySemanticServerException : Exception
{
    /// <summary>
    /// The base message is set before validation, but an out-of-range status still throws, so no
    /// instance exists for codes outside 500 to 599.
    /// </summary>
    internal TransientHeavySemanticServerException(int statusCode, string message)
        : base(message)
    {
        // Only 5xx counts as a transient server fault; for example 503 passes, while 429 or 600 is
        // rejected.
        if (statusCode is < 500 or > 599)
        {
            throw new ArgumentOutOfRangeException(
                nameof(statusCode),
                statusCode,
                "A transient server status must be between 500 and 599.");
        }
        StatusCode = statusCode;
    }

    internal int StatusCode { get; }
}

/// <summary>
/// Raised when llama.cpp reports that the prompt exceeds the configured context.
/// </summary>
internal sealed class SemanticPromptExceedsContextException(
    string message,
    int? promptTokens,
    int? contextTokens) : InvalidOperationException(message)
{
    /// <summary>
    /// Either count is null when it was not known when the exception was raised.
    /// </summary>
    internal int? PromptTokens { get; } = promptTokens;

    internal int? ContextTokens { get; } = contextTokens;
}

/// <summary>
/// Raised when the local HTTP connection is interrupted before ZaldaRen can parse an answer.
/// </summary>
internal sealed class TransientHeavySemanticTransportException : Exception
{
    /// <summary>
    /// Keeps the interrupted call's exception as the inner exception, so the original cause stays
    /// visible in diagnostics.
    /// </summary>
    internal TransientHeavySemanticTransportException(Exception innerException)
        : base("The local semantic runtime connection was interrupted before it answered.", innerException)
    {
    }
}
