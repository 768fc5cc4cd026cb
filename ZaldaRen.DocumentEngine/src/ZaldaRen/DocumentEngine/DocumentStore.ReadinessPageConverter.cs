/*
 * Reads a stored page object and rebuilds it with its OCR text emptied and its line and word
 * geometry cleared, keeping nulls as null and copying every other property as it is, then
 * deserializes the rebuilt object with the authoritative serializer options. Beside the converter,
 * a freeze preflight holds prepared documents together with open page file streams, checks those
 * pins against each page asset's recorded bytes and SHA-256, and closes the streams when disposed.
 * The records carry export recovery rows and field evidence.
 */
using System.Buffers;
using System.IO;
using System.Data;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace ZaldaRen.DocumentEngine;

/// <summary>The durable memory of one document.</summary>
internal sealed partial class DocumentStore : IDisposable
{
    /// <summary>One prepared document in a freeze's movement plan.</summary>
    private sealed partial record PreparedFreezeDocument;

    /// <summary>A completed plan whose source files can still be consumed exactly once.</summary>
    private sealed class FreezeExternalPreflight(
        IReadOnlyList<PreparedFreezeDocument> documents,
        IReadOnlyList<FileStream> pagePins) : IDisposable
    {
        public IReadOnlyList<PreparedFreezeDocument> Documents { get; } = documents;

        /// <summary>
        /// Flattens every document's PageAssets in document order into (Bytes, Sha256) pairs and
        /// passes them with the pins to PinnedPagesUnchanged, so that helper decides how pins and
        /// assets line up.
        /// </summary>
        public bool PagesUnchanged() =>
            PinnedPagesUnchanged(pagePins, Documents.SelectMany(document => document.PageAssets)
                .Select(asset => (asset.Bytes, asset.Sha256))
                .ToArray());

        public void Dispose()
        {
            // Closes each pinned stream; Documents stays readable afterwards, so call
            // PagesUnchanged before disposing.
            foreach (var pin in pagePins)
                pin.Dispose();
        }
    }

    /// <summary>Signals that export recovery won the identity race; leave the already-staged destination untouched.</summary>
    private sealed class FreezeNameReservationConflictException : Exception;

    /// <summary>Serializes a row snapshot, publishing only its accepted machine knowledge to Ready.</summary>
    private sealed class ReadinessPageConverter(
        JsonSerializerOptions authoritativeJson) : JsonConverter<PageResult>
    {
        /// <summary>
        /// Names go through the authoritative naming policy so the comparisons below match the
        /// stored spelling, for example a camelCase policy gives "text", "lines" and "words"; with
        /// no policy the C# property names are used.
        /// </summary>
        private readonly string _textName = authoritativeJson.PropertyNamingPolicy?.ConvertName(nameof(PageResult.Text))
            ?? nameof(PageResult.Text);
        private readonly string _linesName = authoritativeJson.PropertyNamingPolicy?.ConvertName(nameof(PageResult.Lines))
            ?? nameof(PageResult.Lines);
        private readonly string _wordsName = authoritativeJson.PropertyNamingPolicy?.ConvertName(nameof(PageResult.Words))
            ?? nameof(PageResult.Words);

        public override PageResult? Read(
            ref Utf8JsonReader reader,
            Type typeToConvert,
            JsonSerializerOptions options)
        {
            // The converter is entered on the page's first token, so anything but an object start
            // is rejected before any rebuilding.
            if (reader.TokenType != JsonTokenType.StartObject)
                throw new JsonException("A stored page must be an object.");

            // The projected page is written into an in-memory buffer and deserialized only at the
            // end, so PageResult's normal binding applies to the rebuilt values.
            var output = new ArrayBufferWriter<byte>();
            using (var writer = new Utf8JsonWriter(output))
            {
                writer.WriteStartObject();
                // Each pass consumes one property name and its value; the loop ends at the page's
                // closing brace or when the input runs out.
                while (reader.Read() && reader.TokenType != JsonTokenType.EndObject)
                {
                    if (reader.TokenType != JsonTokenType.PropertyName)
                        throw new JsonException("A stored page property is invalid.");

                    var name = reader.GetString()!;
                    // Names are copied as read, so property order and casing in the rebuilt object
                    // match the stored one.
                    writer.WritePropertyName(name);
                    if (!reader.Read())
                        throw new JsonException("A stored page property has no value.");

                    // Matching follows the authoritative options, so "TEXT" counts as Text only
                    // when PropertyNameCaseInsensitive is set.
                    var comparison = authoritativeJson.PropertyNameCaseInsensitive
                        ? StringComparison.OrdinalIgnoreCase
                        : StringComparison.Ordinal;
                    if (name.Equals(_textName, comparison))
                    {
                        if (reader.TokenType != JsonTokenType.String && reader.TokenType != JsonTokenType.Null)
                            throw new JsonException("Stored page OCR text must be a string or null.");

                        // Null stays null and any string becomes "", so a reader can still tell
                        // whether text was present but receives none of it.
                        var original = reader.TokenType == JsonTokenType.Null;
                        reader.Skip();
                        if (original)
                            writer.WriteNullValue();
                        else
                            writer.WriteStringValue(string.Empty);
                    }
                    else if (name.Equals(_linesName, comparison) || name.Equals(_wordsName, comparison))
                    {
                        if (reader.TokenType != JsonTokenType.StartArray && reader.TokenType != JsonTokenType.Null)
                            throw new JsonException("Stored page OCR geometry must be an array or null.");

                        var original = reader.TokenType == JsonTokenType.Null;
                        // Skip passes over the whole array, nested items included; a populated
                        // array is replaced by [] and null stays null.
                        reader.Skip();
                        if (original)
                            writer.WriteNullValue();
                        else
                        {
                            writer.WriteStartArray();
                            writer.WriteEndArray();
                        }
                    }
                    else
                    {
                        // Other values are copied unchanged; ParseValue leaves the reader on the
                        // value's last token, so the next Read reaches the next name or the
                        // closing brace.
                        using var value = JsonDocument.ParseValue(ref reader);
                        value.RootElement.WriteTo(writer);
                    }
                }

                // Reaching here without EndObject means Read returned false, so the stored page
                // was cut short.
                if (reader.TokenType != JsonTokenType.EndObject)
                    throw new JsonException("A stored page is incomplete.");
                writer.WriteEndObject();
            }

            // Deserializes with authoritativeJson rather than the options passed to Read.
            return JsonSerializer.Deserialize<PageResult>(output.WrittenSpan, authoritativeJson);
        }

        /// <summary>
        /// Write always throws, so options holding this converter can only read pages.
        /// </summary>
        public override void Write(
            Utf8JsonWriter writer,
            PageResult value,
            JsonSerializerOptions options) =>
            throw new NotSupportedException("The readiness projection is read-only.");
    }

    /// <summary>One active export root observed during a single startup reconciliation pass.</summary>
    private sealed record DueExportWork(string ExportId, string Root, bool Malformed);

    /// <summary>One durable export row, including its authoritative attempt number.</summary>
    private sealed record RecoverableExportRow(
        string ExportId,
        string JobId,
        string? BatchId,
        string DocumentId,
        string SnapshotJson,
        string State,
        string? VerifiedAt,
        string? DestinationLocator,
        string? LocalPackagePath,
        string? PurgeEligibleAt,
        string? FailureCode,
        string? FailureMessage,
        string? ArtifactsJson,
        int AttemptCount);

    /// <summary>One durable field decision's example and citation evidence for one page.</summary>
    internal sealed partial record FieldPageEvidenceRow(
        string Field,
        bool Adopted,
        string LearnedAt,
        IReadOnlyList<string> Words,
        IReadOnlyList<string> Labels,
        string Occurrence,
        int HeldBack,
        int PutRight,
        int TurnedWrong,
        int BothRead,
        int Examples,
        int Answers = 0,
        int Cited = 0,
        string Decision = "");
}
