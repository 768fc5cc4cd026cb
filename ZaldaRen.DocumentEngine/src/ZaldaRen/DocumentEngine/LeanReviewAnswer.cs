using System.Linq;
using System.Buffers;
using System.Globalization;
using System.Text.Json.Nodes;

namespace ZaldaRen.DocumentEngine;

/// <summary>
/// The lean pass's own shape of answer: per field a value or an absence, and the printed rows of a
/// table field, either as tuples or as objects.
/// </summary>
internal static class LeanReviewAnswer
{
    /// <summary>
    /// The document-type field's name. It is never read as a scalar field, so it has no entry in
    /// what the reader returns.
    /// </summary>
    private const string DocumentTypeFieldName = "Document type";

    /// <summary>
    /// A weak table ties the lean reading to the answer object without a field on the answer, and
    /// drops the entry when the answer is collected. A copy made with "with" is a new object and
    /// has no entry.
    /// </summary>
    private static readonly System.Runtime.CompilerServices.ConditionalWeakTable<AiReview.Answer, Reading> Lean = new();

    /// <summary>
    /// The lean reading attached to an answer. Its cut is null when the answer was complete.
    /// </summary>
    internal sealed record Reading(Cut? Cut);

    /// <summary>
    /// What a cut answer left unfinished: whether its rows or its fields were not completed, and
    /// which scalar fields it never printed.
    /// </summary>
    internal sealed record Cut(bool Rows, bool Fields, IReadOnlySet<string> Missing);

    /// <summary>The lean reading of an answer, or nothing when the answer is not a lean one.</summary>
    internal static Reading? Of(AiReview.Answer answer) => Lean.TryGetValue(answer, out var reading) ? reading : null;

    /// <summary>
    /// Reads a lean answer: the document type, the scalar fields with <c>null</c> for an absence, the
    /// whole-document verdict, and the rows of a table.
    /// </summary>
    /// <param name="tuple">Whether the run printed rows as tuples (<see cref="LeanReview.RowTuple"/>).
    /// When it is off, the rows come back as an array of objects.</param>
    /// <param name="cut">Whether the raw text was cut short of its end. In that case only the
    /// completed prefix is read.</param>
    internal static AiReview.Answer Parse(string raw, JobDocumentTypeDefinition type, bool tuple, bool cut)
    {
        // A cut answer is read for what it completed rather than turned away.
        JsonObject root;
        // Set only when a cut answer's prefix never reached the root's closing brace. A complete
        // answer is never open.
        bool open;
        // The member names the prefix reader left unfinished, such as "lineItems" or "fields". It
        // is empty for a complete answer.
        IReadOnlySet<string> froze;
        if (cut)
        {
            if (CompletedPrefix.Read(raw) is not { } parsed)
            {
                throw new InvalidDataException("The review answer was cut before it began.");
            }

            (root, open, froze) = (parsed.Root, !parsed.Closed, parsed.Open);
        }
        else
        {
            if (JsonNode.Parse(raw) as JsonObject is not { } whole)
            {
                throw new InvalidDataException("The review answer is not an object.");
            }

            (root, open, froze) = (whole, false, new HashSet<string>());
        }

        // The type is required even from a cut answer, so a prefix that stops before a whole type
        // string throws instead of returning an untyped answer.
        if (root["documentType"] is not JsonValue typeValue || !typeValue.TryGetValue<string>(out var documentType))
        {
            throw new InvalidDataException("The review answer has no type.");
        }

        var values = Fields(root["fields"] as JsonObject, type, out var never);
        var wantsRows = type.Fields.Any(field => ReviewQuestions.IsTable(field.Kind));
        // Rows are left unread when the cut fell inside the table or before it began, so a
        // part-read table is never taken as the whole list.
        var tableLeftOpen = open && wantsRows && (froze.Contains("lineItems") || !root.ContainsKey("lineItems"));
        // A type with no table field always gets null rows, even if the reviewer printed some.
        var lineItems = !wantsRows || tableLeftOpen
            ? null
            : Rows(root["lineItems"] as JsonArray, tuple);
        var completeness = root["oneCompleteDocument"] as JsonValue;
        // The verdict falls back to true for a closed answer and false for an open one, so a cut
        // answer never counts as one complete document by default.
        var verdict = completeness is not null && completeness.TryGetValue(out bool value)
            ? value
            : !open;
        var answer = new AiReview.Answer(documentType, verdict, values, lineItems)
        {
            AnotherOpeningPage = AiReview.AnotherOpeningPageIn(root),
        };
        // Every lean answer is recorded. Only one that was left open carries a cut.
        Lean.Add(answer, new Reading(open
            ? new Cut(
                Rows: tableLeftOpen,
                Fields: froze.Contains("fields") || !root.ContainsKey("fields"),
                Missing: never)
            : null));

        return answer;
    }

    /// <summary>
    /// The type's scalar fields in position order: every kind but a table's, and not the document-type field.
    /// </summary>
    internal static IEnumerable<JobFieldDefinition> Scalars(JobDocumentTypeDefinition type) => type.Fields
        .Where(field => !ReviewQuestions.IsTable(field.Kind) && !field.Name.Equals(DocumentTypeFieldName, StringComparison.OrdinalIgnoreCase))
        .OrderBy(field => field.Position);

    /// <summary>
    /// Reads each scalar field: its trimmed value, or nothing where the reviewer was silent or the
    /// value was blank. Each field the reviewer never printed at all is recorded in
    /// <paramref name="missing"/>.
    /// </summary>
    private static Dictionary<string, string?> Fields(JsonObject? values, JobDocumentTypeDefinition type, out HashSet<string> missing)
    {
        // Keys match the field names without regard to case, so lookups by a differently cased
        // name still find the value.
        var read = new Dictionary<string, string?>(StringComparer.OrdinalIgnoreCase);
        missing = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var field in Scalars(type))
        {
            // Only an absent key counts as missing. A key printed with null or blank still counts
            // as reached and reads as silence.
            if (values is null || !values.ContainsKey(field.Name))
            {
                missing.Add(field.Name);
            }

            read[field.Name] = values?[field.Name] is JsonValue value && value.TryGetValue<string>(out var text) && !string.IsNullOrWhiteSpace(text)
                ? text.Trim()
                : null;
        }

        return read;
    }

    /// <summary>
    /// The printed rows, in the order the reviewer returned them. By the tuple, every entry is a
    /// four-element array: description, quantity, unit price, amount. By the object, the same values
    /// are read by name. A missing array and an empty one both read as no rows.
    /// </summary>
    internal static List<AiReview.Row> Rows(JsonArray? items, bool tuple)
    {
        var rows = new List<AiReview.Row>();
        foreach (var node in items ?? [])
        {
            if (tuple)
            {
                // Exactly four members are required. A three- or five-member entry is dropped
                // whole rather than read by position.
                if (node is JsonArray { Count: 4 } entry)
                {
                    rows.Add(new AiReview.Row(Text(entry[0]), Number(entry[1]), Number(entry[2]), Number(entry[3])));
                    continue;
                }

                // A node that is not a four-element array is skipped, so one drifting member does
                // not lose the rows the others got right.
                continue;
            }

            // In object mode any non-object entry is skipped silently, the same as a bad tuple.
            if (node is JsonObject row)
            {
                rows.Add(new AiReview.Row(
                    Text(row["description"]),
                    Number(row["quantity"]),
                    Number(row["unitPrice"]),
                    Number(row["amount"])));
            }
        }

        return rows;
    }

    /// <summary>A row value's text, trimmed. A value that is not text reads as empty.</summary>
    private static string Text(JsonNode? node) => node is JsonValue value && value.TryGetValue<string>(out var text) ? text.Trim() : "";

    /// <summary>
    /// A row value's number: a number node, or a numeral the reviewer quoted as a string, with
    /// thousands separators and dollar signs dropped. A node that is neither reads as nothing.
    /// </summary>
    private static decimal? Number(JsonNode? node)
    {
        if (node is not JsonValue value)
        {
            return null;
        }

        // A JSON number is taken as it stands. Only quoted text goes through the cleanup below.
        if (value.TryGetValue<decimal>(out var number))
        {
            return number;
        }

        // With separators and dollar signs stripped, "$1,234.50" reads as 1234.50. Under the
        // invariant culture a comma is never a decimal point, so "1,5" reads as 15.
        return value.TryGetValue<string>(out var text) && decimal.TryParse(text.Replace(",", "").Replace("$", ""), NumberStyles.Number, CultureInfo.InvariantCulture, out var parsed)
            ? parsed
            : null;
    }
}
