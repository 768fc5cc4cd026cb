using System.Text.Json.Serialization;

namespace ZaldaRen.DocumentEngine;

/// <summary>Why a document was routed to exceptions, with an operator-facing sentence.</summary>
/// <param name="Reason">Stable reason code.</param>
/// <param name="ReasonText">Operator-facing sentence for the reason.</param>
/// <param name="Detail">Optional extra detail.</param>
public sealed record DocumentExceptionRoute(
    string Reason,
    string ReasonText,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string? Detail = null);

/// <summary>Stable exception reason codes.</summary>
public static class ExceptionReasons
{
    /// <summary>
    /// These codes are stable identifiers; changing a value changes what is stored and compared
    /// elsewhere.
    /// </summary>
    public const string NotADocument = "not-a-document";
    public const string NoType = "no-type";
    public const string AiCheckNotAnswered = "ai-check-not-answered";
    public const string NotRead = "not-read";
    public const string TypeNotMatched = "type-not-matched";
    public const string DestinationTypeChanged = "destination-type-changed";
    public const string ValueRefused = "value-refused";

    /// <summary>Returns the operator-facing sentence for a reason code.</summary>
    /// <param name="reason">One of the reason codes.</param>
    /// <returns>The sentence.</returns>
    public static string Sentence(string reason)
    {
        // Every code must have a sentence here; an unknown code throws rather than producing a
        // route with no text.
        return reason switch
        {
            NotADocument => "The AI check found that this isn't a document.",
            NoType => "None of this job's document types fits this document.",
            AiCheckNotAnswered => "The AI check didn't answer in time, so this document has no type.",
            NotRead => EngineText.ProductName + " couldn't read this document, even after reading it again.",
            TypeNotMatched => "This document's type isn't matched to a Content Central document type.",
            DestinationTypeChanged => "Content Central changed the document type this one is matched to.",
            ValueRefused => "Content Central won't take a value on this document.",
            _ => throw new ArgumentOutOfRangeException(nameof(reason), reason, "Not an exceptions reason.")
        };
    }

    /// <summary>Builds an exception route for a reason code.</summary>
    /// <param name="reason">One of the reason codes.</param>
    /// <param name="detail">Optional detail; blank values are dropped.</param>
    /// <returns>The route.</returns>
    public static DocumentExceptionRoute Route(string reason, string? detail = null)
    {
        // Whitespace-only detail becomes null so it is left out of serialized output by the
        // JsonIgnore condition.
        return new DocumentExceptionRoute(reason, Sentence(reason), string.IsNullOrWhiteSpace(detail) ? null : detail);
    }
}
