/*
 * Turns reader answers into checked results. NormalizeJson strips any reasoning block and code
 * fences first, and every decoder runs on its output. Each decoder also checks for a length finish
 * before parsing, so a cut-off answer raises SemanticAnswerTruncatedException rather than a format
 * error. The two line-item description decoders accept only one exact shape and reject anything
 * else as invalid data. CompleteArrayItems salvages the closed items of a truncated answer, and
 * RowsEndInLoop runs on that salvage to tell a model stuck repeating rows from one that simply ran
 * long.
 */
using System;
using System.Linq;

namespace ZaldaRen.DocumentEngine;

/// <summary>
/// Semantic answer decoding and normalisation, separated from the extraction methods so
/// that failure handling can be reasoned about without reading network code.
/// </summary>

internal static class SemanticAnswerCodec
{
    /// <summary>
    /// Thresholds for RowsEndInLoop: one row repeated 12 times, or a cycle of 2 to 6 rows repeated
    /// 4 times.
    /// </summary>
    internal const int RunawaySingleRowRepeats = 12;
    internal const int RunawayCycleRepeats = 4;
    internal const int RunawayLongestCycle = 6;

    /// <summary>
    /// True when the completed rows of a truncated answer's array end in at least
    /// <see cref="RunawaySingleRowRepeats"/> identical rows, or in
    /// <see cref="RunawayCycleRepeats"/> copies of one cycle of up to
    /// <see cref="RunawayLongestCycle"/> rows which contains at least two distinct
    /// rows (a loop through only one row is already claimed by the shorter period).
    /// Comparison ignores spaces and line breaks and is otherwise exact.
    /// </summary>
    internal static bool RowsEndInLoop(string content, string arrayProperty)
    {
        // A null salvage means no item closed before the cut, so there is nothing to call a loop.
        var items = CompleteArrayItems(content, arrayProperty);
        if (items == null)
            return false;
        using var document = System.Text.Json.JsonDocument.Parse(items);
        // Because spaces are removed inside string values too, two rows that differ only in
        // spacing count as the same row.
        var rows = document.RootElement.GetProperty(arrayProperty).EnumerateArray()
            .Select(row => row.GetRawText().Replace(" ", "", System.StringComparison.Ordinal)
                .Replace("\n", "", System.StringComparison.Ordinal)
                .Replace("\r", "", System.StringComparison.Ordinal))
            .ToArray();
        // Checks that the last period*times rows each equal the row one period earlier. For period
        // 2 and times 4 with rows A B A B A B A B, indexes 2 to 7 are compared with indexes 0 to
        // 5.
        bool Repeats(int period, int times)
        {
            if (rows.Length < period * times)
                return false;
            for (var index = rows.Length - period * (times - 1); index < rows.Length; index++)
                if (!string.Equals(rows[index], rows[index - period], System.StringComparison.Ordinal))
                    return false;
            return true;
        }

        if (Repeats(1, RunawaySingleRowRepeats))
            return true;
        // The distinct check stops a period-2 tail of A A A A A A A A from passing as a cycle.
        // Eight equal rows fall short of the 12 the single-row test needs.
        for (var period = 2; period <= RunawayLongestCycle; period++)
            if (Repeats(period, RunawayCycleRepeats)
                && rows.Skip(rows.Length - period).Distinct(System.StringComparer.Ordinal).Count() > 1)
                return true;
        return false;
    }

    /// <summary>
    /// The completed items of the top-level array named <paramref name="arrayProperty"/>,
    /// as a document which parses. A truncated answer ends mid-value: parsing it whole
    /// fails, but every item the model closed before that point still carries a finding.
    /// Returns null when no complete item exists or the structure cannot be recovered.
    /// </summary>
    internal static string CompleteArrayItems(string content, string arrayProperty)
    {
        // Null or empty content has no items to recover.
        if (string.IsNullOrEmpty(content))
            return null;

        var bytes = System.Text.Encoding.UTF8.GetBytes(content);
        // Reading starts at the first opening brace, so any text before the object is skipped.
        // Offsets from the reader are relative to this byte position.
        var objectStart = System.Array.IndexOf(bytes, (byte)'{');
        if (objectStart < 0)
            return null;

        // The reader treats the buffer as final, so reaching the cut-off end throws JsonException
        // instead of asking for more data.
        var reader = new System.Text.Json.Utf8JsonReader(bytes.AsSpan(objectStart));
        var items = new System.Collections.Generic.List<string>();
        var inArray = false;
        var itemStart = -1L;
        try
        {
            while (reader.Read())
            {
                if (!inArray)
                {
                    // Only properties of the top-level object match. A nested property with the
                    // same name is ignored.
                    if (reader.TokenType == System.Text.Json.JsonTokenType.PropertyName
                        && reader.CurrentDepth == 1
                        && reader.ValueTextEquals(arrayProperty))
                    {
                        // A matching property whose value is not an array cannot be salvaged.
                        if (!reader.Read() || reader.TokenType != System.Text.Json.JsonTokenType.StartArray)
                            return null;
                        inArray = true;
                    }
                    continue;
                }

                // Only object or array items are tracked. Scalar elements in the array are read
                // past without being kept.
                if (reader.CurrentDepth == 2 && (reader.TokenType == System.Text.Json.JsonTokenType.StartObject
                    || reader.TokenType == System.Text.Json.JsonTokenType.StartArray))
                {
                    itemStart = reader.TokenStartIndex;
                    continue;
                }
                // When the closing token is read the depth is back at 2. BytesConsumed minus
                // itemStart is then the item's full length, including its closing bracket.
                if (reader.CurrentDepth == 2 && (reader.TokenType == System.Text.Json.JsonTokenType.EndObject
                    || reader.TokenType == System.Text.Json.JsonTokenType.EndArray)
                    && itemStart >= 0)
                {
                    items.Add(System.Text.Encoding.UTF8.GetString(
                        bytes, objectStart + (int)itemStart, (int)(reader.BytesConsumed - itemStart)));
                    itemStart = -1;
                    continue;
                }
                // The array has closed, so reading stops and nothing after it is examined.
                if (reader.CurrentDepth == 1 && reader.TokenType == System.Text.Json.JsonTokenType.EndArray)
                    break;
            }
        }
        catch (System.Text.Json.JsonException)
        {
            // Truncation surfaces as malformed JSON; the items already closed stand.
        }

        // The items are rewrapped as a one-property object under the same, JSON-escaped name, so
        // the caller can parse the result and get the array by that name.
        return items.Count == 0
            ? null
            : "{" + System.Text.Json.JsonSerializer.Serialize(arrayProperty) + ":[" + string.Join(",", items) + "]}";
    }

    /// <summary>
    /// The length check comes first because truncated JSON would otherwise fail as invalid data,
    /// which would read an incomplete answer as a wrong one. Empty content, or content that
    /// deserializes to null, raises InvalidDataException.
    /// </summary>
    internal static T Decode<T>(HeavySemanticResponse response, System.Text.Json.JsonSerializerOptions json) where T : class
    {
        if (response.FinishReason == HeavySemanticFinishReason.Length)
            throw new SemanticAnswerTruncatedException(
                "The reader ran out of room to write its answer before it finished. The document was read; "
                + "what could not be written is missing, not wrong.");
        var result = System.Text.Json.JsonSerializer.Deserialize<T>(
            NormalizeJson(response.Content)
            ?? throw new System.IO.InvalidDataException("The semantic reader did not return an extraction."), json);
        return result ?? throw new System.IO.InvalidDataException("The semantic reader returned invalid extraction JSON.");
    }

    internal static LineItemDescriptionAnswer DecodeLineItemDescriptions(
        HeavySemanticResponse response, int exactRowCount)
    {
        // The row count must be between 1 and 96.
        if (exactRowCount is < 1 or > 96)
            throw new System.ArgumentOutOfRangeException(nameof(exactRowCount));
        if (response.FinishReason == HeavySemanticFinishReason.Length)
            throw new SemanticAnswerTruncatedException(
                "The reader ran out of room to write its answer before it finished. The document was read; "
                + "what could not be written is missing, not wrong.");

        // Trailing commas are refused and nesting is capped at 8 levels, so only a tightly formed
        // answer parses.
        using var document = System.Text.Json.JsonDocument.Parse(
            NormalizeJson(response.Content)
            ?? throw new System.IO.InvalidDataException("The semantic reader did not return an extraction."),
            new System.Text.Json.JsonDocumentOptions { AllowTrailingCommas = false, MaxDepth = 8 });
        var properties = document.RootElement.ValueKind == System.Text.Json.JsonValueKind.Object
            ? document.RootElement.EnumerateObject().ToList()
            : [];
        // The root must have exactly one property, lineItemDescriptions, holding an array whose
        // length equals the requested row count.
        if (properties.Count != 1 || !properties[0].Name.Equals("lineItemDescriptions", System.StringComparison.Ordinal)
            || properties[0].Value.ValueKind != System.Text.Json.JsonValueKind.Array
            || properties[0].Value.GetArrayLength() != exactRowCount)
            throw new System.IO.InvalidDataException("The semantic reader returned an invalid line-item-description shape.");

        // Position in this array matches position in the answer, so description i belongs to row
        // i.
        var descriptions = new string[exactRowCount];
        var index = 0;
        foreach (var item in properties[0].Value.EnumerateArray())
        {
            // A JSON null keeps its slot as null. A string over 360 characters, or any other value
            // kind, rejects the whole answer.
            if (item.ValueKind == System.Text.Json.JsonValueKind.Null)
            {
                descriptions[index++] = null;
                continue;
            }
            var text = item.ValueKind == System.Text.Json.JsonValueKind.String ? item.GetString() : null;
            if (text == null || text.Length > 360)
                throw new System.IO.InvalidDataException("The semantic reader returned an invalid line-item description.");
            descriptions[index++] = text;
        }

        return new LineItemDescriptionAnswer(descriptions);
    }

    internal static System.Collections.Generic.Dictionary<string, string> DecodeIndexedLineItemDescriptions(
        HeavySemanticResponse response, System.Collections.Generic.IReadOnlyList<string> expectedRowIds)
    {
        // Row identities must number 1 to 96, be non-blank and be distinct under ordinal
        // comparison.
        var expectedCount = expectedRowIds.Count;
        if (expectedCount is < 1 or > 96
            || expectedRowIds.Any(string.IsNullOrWhiteSpace)
            || expectedRowIds.Distinct(System.StringComparer.Ordinal).Count() != expectedCount)
            throw new System.ArgumentException(
                "The physical row identities must be distinct and bounded.", nameof(expectedRowIds));
        if (response.FinishReason == HeavySemanticFinishReason.Length)
            throw new SemanticAnswerTruncatedException("The indexed description answer was truncated.");

        using var document = System.Text.Json.JsonDocument.Parse(
            NormalizeJson(response.Content)
            ?? throw new System.IO.InvalidDataException("The semantic reader did not return descriptions."),
            new System.Text.Json.JsonDocumentOptions { MaxDepth = 8 });
        var properties = document.RootElement.ValueKind == System.Text.Json.JsonValueKind.Object
            ? document.RootElement.EnumerateObject().ToList()
            : [];
        // This variant expects an object keyed by row identity rather than a positional array.
        if (properties.Count != 1 || properties[0].Name != "lineItemDescriptions"
            || properties[0].Value.ValueKind != System.Text.Json.JsonValueKind.Object)
            throw new System.IO.InvalidDataException("The indexed description answer has an invalid shape.");

        var expected = expectedRowIds.ToHashSet(System.StringComparer.Ordinal);
        var descriptions = new System.Collections.Generic.Dictionary<string, string>(System.StringComparer.Ordinal);
        foreach (var property in properties[0].Value.EnumerateObject())
        {
            // Any key outside the expected set, any value that is not a string or null, or any
            // string over 360 characters rejects the answer.
            if (!expected.Contains(property.Name)
                || property.Value.ValueKind is not (System.Text.Json.JsonValueKind.String or System.Text.Json.JsonValueKind.Null)
                || property.Value.ValueKind == System.Text.Json.JsonValueKind.String
                    && property.Value.GetString().Length > 360)
                throw new System.IO.InvalidDataException(
                    "The indexed description answer changed or duplicated a physical row identity.");
            // JsonDocument keeps repeated property names, so a key that appears twice surfaces
            // here, where TryAdd fails.
            if (!descriptions.TryAdd(
                    property.Name,
                    property.Value.ValueKind == System.Text.Json.JsonValueKind.Null
                        ? null
                        : property.Value.GetString()))
                throw new System.IO.InvalidDataException(
                    "The indexed description answer changed or duplicated a physical row identity.");
        }
        // Every stored key is expected and unique, so a count below the expected count means at
        // least one identity was left out.
        return descriptions.Count != expected.Count
            ? throw new System.IO.InvalidDataException(
                "The indexed description answer omitted a physical row identity.")
            : descriptions;
    }

    /// <summary>
    /// Whitespace-only input yields null, which the decoders turn into a missing-extraction error.
    /// </summary>
    internal static string NormalizeJson(string value)
    {
        if (string.IsNullOrWhiteSpace(value))
            return null;
        var result = value.Trim();
        // LastIndexOf drops everything up to the final closing think tag, matched without regard
        // to case, so only the answer after the reasoning remains.
        var reasoningEnd = result.LastIndexOf("</think>", System.StringComparison.OrdinalIgnoreCase);
        if (reasoningEnd >= 0)
            result = result[(reasoningEnd + "</think>".Length)..].Trim();
        // An opening json fence of any case loses its 7 characters. A bare fence loses 3. Other
        // text after a fence is left in place.
        if (result.StartsWith("```json", System.StringComparison.OrdinalIgnoreCase))
            result = result[7..];
        else if (result.StartsWith("```", System.StringComparison.Ordinal))
            result = result[3..];
        if (result.EndsWith("```", System.StringComparison.Ordinal))
            result = result[..^3];
        return result.Trim();
    }
}

/// <summary>
/// One description per row in row order, with null where the reader gave no description.
/// </summary>
internal sealed record LineItemDescriptionAnswer(System.Collections.Generic.IReadOnlyList<string> LineItemDescriptions);
