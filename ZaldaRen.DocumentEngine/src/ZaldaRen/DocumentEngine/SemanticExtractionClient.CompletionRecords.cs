/*
 * Declares records nested in the client that System.Text.Json maps to and from completion
 * responses, extracted fields and line items, plus a record describing a runtime option.
 * Attributes adjust the JSON mapping with a snake_case property name, a property skipped when null
 * and a flag JSON never sees.
 */
using System.Buffers;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace ZaldaRen.DocumentEngine;

internal sealed partial class SemanticExtractionClient : IDisposable {
  private sealed partial record RuntimeCandidate(
      string Name,
      bool UsesVision,
      bool UsesGpu,
      string Executable,
      string? BackendLibrary = null);

  /// <summary>
  /// Timings is null when the response lacks that member and is kept as an untyped JsonElement.
  /// </summary>
  private sealed record CompletionEnvelope(IReadOnlyList<CompletionChoice> Choices, JsonElement? Timings = null);

  /// <summary>
  /// The attribute binds FinishReason to the response's snake_case finish_reason member.
  /// </summary>
  private sealed record CompletionChoice(
      CompletionMessage Message,

      [property: JsonPropertyName("finish_reason")]
      string FinishReason);

  private sealed record CompletionMessage(string? Content);

  private sealed record RawValue(string Value, string EvidenceText);

  internal sealed record RawField(string Name, string Value, string EvidenceText);

  internal sealed record RawLineItem(
      string? Description,
      decimal? Quantity,
      decimal? UnitPrice,
      decimal? Amount,
      string EvidenceText) {
    /// <summary>
    /// ItemCode is left out of serialized output when null, so items without a code carry no such
    /// member.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? ItemCode { get; init; }
  }

  private sealed record RawLineItemExtraction(IReadOnlyList<RawLineItem> LineItems) {
    /// <summary>
    /// Truncated is never read from or written to JSON, so it can only be set in code through its
    /// init accessor.
    /// </summary>
    [JsonIgnore]
    public bool Truncated { get; init; }
  }

  private sealed partial record RawShortLineItem(string? D, decimal? Q, decimal? P, decimal? A);
}
