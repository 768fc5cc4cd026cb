/*
 * Helpers for the document store, most of them static, that read JSON and database columns
 * tolerantly and compare saved documents and amounts. They also test OCR box geometry, build
 * orderings and tally confidences, and load capability parts and a job's date settings. Instance
 * members share the store's `_json` serializer options and its connections.
 * `ComparableDocumentJson` yields a root element that `CollectJsonDifferences` can compare against
 * another save. `CopyEntry` moves one job's entry between dictionaries shared across threads,
 * locking each side in turn.
 */
using ZaldaRen.CloudSemanticProtocol;
using Microsoft.Data.Sqlite;
using System.Data.Common;
using System.Diagnostics;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace ZaldaRen.DocumentEngine;

internal sealed partial class DocumentStore : IDisposable
{
    /// <summary>Loads the capability parts on the query-only read connection and serializes them in key order,
    /// reporting how long the filtering load took.</summary>
    private (string summary, double filterMilliseconds) ReadCapabilityPartsCost(bool correlated, string jobId)
    {
        using Guard _ = EnterRead();
        // The clock covers only the load; the elapsed time is read before serialization, so the
        // JSON work is not counted.
        Stopwatch filterClock = Stopwatch.StartNew();
        Dictionary<string, CapabilityPart> parts = LoadCapabilityParts(_readConnection, null, jobId, null, correlated);
        double filterMilliseconds = filterClock.Elapsed.TotalMilliseconds;
        // Sorting keys ordinally makes the output independent of dictionary enumeration order.
        // Each checked-field pair is written as a two-element array [first, second].
        return (JsonSerializer.Serialize(
            parts.OrderBy(pair => pair.Key, StringComparer.Ordinal).Select(pair => new
            {
                key = pair.Key,
                taughtTypes = pair.Value.TaughtTypes,
                taughtFields = pair.Value.TaughtFields,
                checkedFields = pair.Value.CheckedFields.Select(item => new object?[] { item.Item1, item.Item2 }),
                checkedTypes = pair.Value.CheckedTypes,
                tableAnswers = pair.Value.TableAnswers
            }), _json), filterMilliseconds);
    }

    internal static string ReadSender(CaseSenderReader reader, CaseDocument document, string read, Func<string, string> through)
    {
        (string decided, bool cleared) = reader.Decide(document, read);
        if (cleared) return "";
        return through(decided) ?? read;
    }

    /// <summary>
    /// NaN and infinities fail `IsFinite`, so 0.5 and 1 pass while NaN, -0.1 and 1.0001 do not.
    /// </summary>
    internal static bool IsUnitFraction(double value) => double.IsFinite(value) && value >= 0 && value <= 1;

    private Guard EnterDocumentCorrection() => Enter("SaveDocumentCorrection");

    /// <summary>The document as JSON with its read model and teaching flags removed, so two saves of the same
    /// content compare equal.</summary>
    private JsonElement ComparableDocumentJson(DocumentResult document)
    {
        // Resetting the confirmation and teaching flags and turning null `BoundaryReasons` into an
        // empty array keeps those from showing up as differences between two saves.
        DocumentResult comparable = WithoutReadModel(document) with
        {
            ConfirmedAsWhole = false,
            NeedsTeaching = false,
            FieldTeachingRequested = false,
            TableTeachingRequested = false,
            BoundaryTeachingRequested = false,
            Pages = [.. document.Pages.Select(page => page with { BoundaryReasons = page.BoundaryReasons ?? Array.Empty<string>() })]
        };
        using JsonDocument parsed = JsonDocument.Parse(JsonSerializer.SerializeToUtf8Bytes(comparable, _json));
        // `Clone` is needed because `parsed` is disposed when the method returns, and an element
        // that is not cloned would then be unusable.
        return parsed.RootElement.Clone();
    }

    /// <summary>Collects up to eight paths at which two JSON values differ.</summary>
    internal static void CollectJsonDifferences(JsonElement left, JsonElement right, string path, List<string> found)
    {
        // The cap is checked on entry, so deeper calls stop adding once eight paths are held.
        if (found.Count >= 8) return;
        if (left.ValueKind != right.ValueKind)
        {
            // An empty path means the root, which is reported as "document".
            found.Add(path.Length == 0 ? "document" : path);
            return;
        }
        switch (left.ValueKind)
        {
            case JsonValueKind.Object:
                // The union of names from both sides means a property present on only one side is
                // still visited.
                foreach (string name in left.EnumerateObject().Select(p => p.Name).Union(right.EnumerateObject().Select(p => p.Name)).ToList())
                {
                    bool inLeft = left.TryGetProperty(name, out JsonElement leftValue);
                    bool inRight = right.TryGetProperty(name, out JsonElement rightValue);
                    // The root path is "", so a property `total` present on one side only is
                    // reported as ".total".
                    if (inLeft != inRight) found.Add(path + "." + name);
                    else CollectJsonDifferences(leftValue, rightValue, path + "." + name, found);
                }
                break;
            case JsonValueKind.Array:
                if (left.GetArrayLength() != right.GetArrayLength())
                {
                    // Arrays of different length are reported once, e.g. ".pages[] length", and
                    // their items are not compared.
                    found.Add(path + "[] length");
                    return;
                }
                // Items are paired by position. The index is not written into the path, so every
                // item shares the same "[]" suffix.
                foreach ((JsonElement leftItem, JsonElement rightItem) in left.EnumerateArray().Zip(right.EnumerateArray()))
                    CollectJsonDifferences(leftItem, rightItem, path + "[]", found);
                break;
            case JsonValueKind.Number:
                // Comparing as double makes 1 and 1.0 equal, even though their raw text differs.
                if (left.GetDouble() != right.GetDouble()) found.Add(path);
                break;
            case JsonValueKind.String:
                if (left.GetString() != right.GetString()) found.Add(path);
                break;
            default:
                // True and false are distinct value kinds and are caught above, so this covers the
                // remaining kinds by raw text.
                if (left.GetRawText() != right.GetRawText()) found.Add(path);
                break;
        }
    }

    private static void AddPathReplacement(List<PathReplacement> found, string find, string replace, bool whole = false)
    {
        // Only the first replacement for a given `find` (case-insensitive) and `whole` flag is
        // kept. A later "C:\Data" after "c:\data" is ignored.
        if (!found.Any(item => item.Whole == whole && item.Find.Equals(find, StringComparison.OrdinalIgnoreCase)))
            found.Add(new PathReplacement(find, replace, whole));
    }

    internal static object TrimmedOrDbNull(string value, int maximumLength)
    {
        // Null, empty and whitespace-only values are stored as NULL. Longer text is cut, not
        // trimmed, so "abcdef" with a maximum of 4 gives "abcd".
        if (string.IsNullOrWhiteSpace(value)) return DBNull.Value;
        if (value.Length > maximumLength) return value.Substring(0, maximumLength);
        return value;
    }

    /// <summary>Records the capture for a key; a key seen with two different captures maps to null.</summary>
    internal static void MergeCapture(Dictionary<string, DocumentCapture?> map, string key, DocumentCapture capture)
    {
        // The first capture is stored and an equal (==) repeat keeps it; a different one stores
        // null. Once null, the key stays null, since a non-null capture never equals null.
        map[key] = !map.TryGetValue(key, out DocumentCapture? seen) ? capture : seen == capture ? seen : null;
    }

    /// <summary>
    /// Embedded quotes are doubled, so a"b becomes "a""b".
    /// </summary>
    internal static string QuoteCsv(string value) => "\"" + value.Replace("\"", "\"\"") + "\"";

    internal static string WrittenShapeOf(string text) => WrittenShape(text);

    /// <summary>
    /// Only '9' and 'A' characters survive, so "99-AA/9" gives "99AA9".
    /// </summary>
    internal static string ShapeMarks(string written) =>
        new string(written.Where(character => character == '9' || character == 'A').ToArray());

    private static PageResult? StoredTextPage(int number, IReadOnlyDictionary<int, AnchorPageView> pages)
    {
        // There is no page when the number is missing or its view has no lines. The stored text
        // and lines are kept, there are no words or barcodes, and the other constructor arguments
        // are fixed.
        if (!pages.TryGetValue(number, out var view) || view.Lines is not { Count: > 0 }) return null;
        return new PageResult(number, string.Empty, view.Text ?? string.Empty, 1, new OcrEngineInfo("stored", "", "", "", "", "cpu", true),
            0, 0, view.Lines, Array.Empty<OcrWord>(), Array.Empty<BarcodeResult>(), false, 0, null, 0, 0, 0, false, null, 0, 0, 0, 0,
            300, 300, null, 0, null, false, "standard", null, null, null, null, null, false, 0, null, null, null, null, false, null);
    }

    /// <summary>Every ordering of the items.</summary>
    internal static IEnumerable<string[]> Orderings(string[] items)
    {
        // Each item is taken as first in turn and prefixed to every ordering of the rest, giving
        // n! results: [a,b,c] yields 6. An empty or one-item array yields one ordering of itself,
        // and duplicate items give repeated orderings.
        if (items.Length > 1)
            return items.SelectMany((item, at) =>
                Orderings([.. items.Take(at), .. items.Skip(at + 1)]).Select(rest => rest.Prepend(item).ToArray()));
        return [items];
    }

    /// <summary>Whether the second box continues the first, either beside it on the same line or just below it.</summary>
    internal static bool ContinuesBox((double Left, double Top, double Right, double Bottom) first, (double Left, double Top, double Right, double Bottom) next)
    {
        double firstHeight = first.Bottom - first.Top;
        double nextHeight = next.Bottom - next.Top;
        double tallest = Math.Max(firstHeight, nextHeight);
        // When both boxes have zero or negative height, neither test is meaningful, so they never
        // continue.
        if (tallest <= 0) return false;
        // Side by side means the vertical overlap is at least half the shorter height and the next
        // box starts no more than half the tallest height left of the first's right edge. The gap
        // must also be at most six tallest heights. Example: (0,0,50,10) then (55,1,80,11) overlap
        // 9 ≥ 5, 55 ≥ 45 and gap 5 ≤ 60, so it continues.
        bool beside = Math.Min(first.Bottom, next.Bottom) - Math.Max(first.Top, next.Top) >= 0.5 * Math.Min(firstHeight, nextHeight)
            && next.Left >= first.Right - 0.5 * tallest
            && next.Left - first.Right <= 6 * tallest;
        // Below means the next top is at least half the first's height under the first top, the
        // gap is within three tallest heights, and the horizontal spans overlap.
        bool below = next.Top >= first.Top + 0.5 * firstHeight
            && next.Top - first.Bottom <= 3 * tallest
            && Math.Min(first.Right, next.Right) > Math.Max(first.Left, next.Left);
        return beside | below;
    }

    /// <summary>
    /// Lookup-return tables have no job column of their own, so they are scoped through rules
    /// belonging to the job. Both fragments expect the caller to bind `$job`.
    /// </summary>
    private static string JobScopeFilter(FieldKeyedTable table) =>
        table.Scope != FieldKeyScope.LookupReturn
            ? "job_id=$job"
            : "rule_id IN (SELECT rule_id FROM lookup_rules WHERE job_id=$job)";

    /// <summary>
    /// True when more than one field in the before state matches the moved-from name under
    /// `SameFieldName`.
    /// </summary>
    private static bool FromNameRepeats(FieldMove move) =>
        move.Before.Fields.Count(candidate => SameFieldName(candidate.Name, move.From)) > 1;

    internal static JsonObject? ParseJsonObject(string json)
    {
        try
        {
            // Null input, valid JSON that is not an object (an array or literal) and malformed
            // JSON all give null.
            return json is null ? null : JsonNode.Parse(json) as JsonObject;
        }
        catch (JsonException)
        {
            return null;
        }
    }

    /// <summary>
    /// At most three disagreements are spelled out. `count` is passed separately so the tail
    /// reports the full total: with count 5 it appends "; and 2 more".
    /// </summary>
    internal static string DescribeDisagreements(IEnumerable<(SearchExample, string)> against, int count) =>
        string.Join("; ", against.Take(3).Select(item =>
            $"{item.Item1.Original} ({item.Item1.Facts?.SourceName ?? "no file name"}: confirmed \"{item.Item1.Answer.Trim()}\", it gives \"{item.Item2}\")"))
        + (count > 3 ? $"; and {count - 3} more" : "");

    /// <summary>
    /// The source, or failing that the original, is cut at its first '#', so "scan.pdf#3" gives
    /// "scan.pdf".
    /// </summary>
    internal static string ExampleFileName(CaseFieldExample row) =>
        (row.Example.Source ?? row.Example.Original).Split('#')[0];

    /// <summary>The job's date order and time zone, read on a private read-only connection.</summary>
    private (DateOrder? dateOrder, string? timeZoneId) ReadStoredJobDateOrder(string jobId)
    {
        // The connection is read-only, uncached and unpooled, so it shares no cache or pooled
        // handle with the store's other connections. It is opened and disposed within this call.
        SqliteConnectionStringBuilder builder = new(_snapshotReadConnectionString)
        {
            Mode = SqliteOpenMode.ReadOnly,
            Cache = SqliteCacheMode.Private,
            Pooling = false
        };
        using SqliteConnection connection = new(builder.ConnectionString);
        connection.Open();
        using SqliteCommand command = connection.CreateCommand();
        command.CommandText = "SELECT definition_json FROM jobs WHERE job_id=$jobId;";
        command.Parameters.AddWithValue("$jobId", jobId);
        // A missing row, a non-string value or JSON that deserializes to null all give (null,
        // null). Deserialization exceptions are not caught here.
        if (command.ExecuteScalar() is not string json || JsonSerializer.Deserialize<JobDateOrderOnly>(json, _json) is not { } job)
            return (null, null);
        return (job.DateOrder, job.TimeZoneId);
    }

    /// <summary>A JSON array column read as a set of trimmed, lower-case strings.</summary>
    internal static IReadOnlySet<string>? ReadKindSet(DbDataReader reader, int column)
    {
        // A NULL column, malformed JSON and a non-array root give null, while an empty array gives
        // an empty set. For [" Invoice ", 3, ""] the number and the blank are skipped, giving
        // {"invoice"}.
        if (reader.IsDBNull(column)) return null;
        try
        {
            using JsonDocument parsed = JsonDocument.Parse(reader.GetString(column));
            return parsed.RootElement.ValueKind != JsonValueKind.Array
                ? null
                : parsed.RootElement.EnumerateArray()
                    .Where(item => item.ValueKind == JsonValueKind.String)
                    .Select(item => item.GetString())
                    .Where(item => !string.IsNullOrWhiteSpace(item))
                    .Select(item => item!.Trim().ToLowerInvariant())
                    .ToHashSet(StringComparer.Ordinal);
        }
        catch (JsonException)
        {
            return null;
        }
    }

    private static AbsorbOutcome? AbsorbRefused(string jobId, string because)
    {
        // Logs the reason to standard error and returns null, so a caller can decline with `return
        // AbsorbRefused(...)`.
        Console.Error.WriteLine("[layout-index] " + jobId + ": absorbing declined — " + because);
        return null;
    }

    /// <summary>The credited inherited entry, when it and this entry agree on one single kind.</summary>
    private static LayoutSnapshotEntry? SingleKindCredit(LayoutSnapshotEntry entry, IReadOnlyDictionary<string, LayoutSnapshotEntry> inheritedById)
    {
        // Without a credit, or when the credited id is not among the inherited entries, there is
        // nothing to credit.
        if (entry.Credits is not { } credited || !inheritedById.TryGetValue(credited, out var inherited)) return null;
        List<string> kinds = [.. inherited.Confirmed.Where(kind => !string.IsNullOrEmpty(kind))];
        // When the inherited entry confirms no kinds, this entry's own non-empty kinds must number
        // at least two and all be one kind, ignoring case.
        if (kinds.Count == 0)
        {
            List<string> own = [.. entry.Confirmed.Where(kind => !string.IsNullOrEmpty(kind))];
            if (own.Count < 2 || own.Distinct(StringComparer.OrdinalIgnoreCase).Count() != 1) return null;
            return inherited;
        }
        // Otherwise the inherited entry needs at least two non-empty kinds of one kind, and every
        // non-empty kind here must match it. Inherited ["Invoice","invoice"] with entry
        // ["INVOICE",""] succeeds, while entry ["Receipt"] gives null.
        if (kinds.Count < 2 || kinds.Distinct(StringComparer.OrdinalIgnoreCase).Count() != 1) return null;
        if (!entry.Confirmed.All(kind => string.IsNullOrEmpty(kind) || kind.Equals(kinds[0], StringComparison.OrdinalIgnoreCase))) return null;
        return inherited;
    }

    private static bool ShapeCutInForce(IEnumerable<ShapeCutVerdict> inForce, string typeName, string fieldName) =>
        inForce.Any(verdict => verdict.DocumentType.Equals(typeName, StringComparison.OrdinalIgnoreCase)
            && verdict.Field.Equals(fieldName, StringComparison.OrdinalIgnoreCase));

    private static Func<string, string>? ShapeCutFor(string layoutId, string fieldName, IReadOnlyDictionary<string, string> typeOf,
        IEnumerable<JobDocumentTypeDefinition> definitions, IEnumerable<ShapeCutVerdict> inForce)
    {
        // Null is returned when the layout has no type or the type has no such field (both matched
        // case-insensitively, first match taken). It is also null for an empty pattern or no
        // verdict in force.
        if (!typeOf.TryGetValue(layoutId, out string? typeName)) return null;
        JobFieldDefinition? definition = definitions
            .Where(type => type.Name.Equals(typeName, StringComparison.OrdinalIgnoreCase))
            .SelectMany(type => type.Fields)
            .FirstOrDefault(candidate => candidate.Name.Equals(fieldName, StringComparison.OrdinalIgnoreCase));
        if (definition is null) return null;
        string? pattern = definition.ValuePattern;
        if (pattern is not { Length: > 0 } || !ShapeCutInForce(inForce, typeName, fieldName)) return null;
        return value => DocumentPipeline.CutToExpectedShape(value, definition.Kind, pattern);
    }

    /// <summary>
    /// The assured score is rounded to two decimals; the other tally values pass through unchanged.
    /// </summary>
    internal static LayoutReaderHeldBackScore HeldBackScore(RuleTally t) =>
        new(t.Right, t.Wrong, t.Declined, t.Score, Math.Round(RuleSearch.AssuredScore(t), 2));

    private static string? LayoutTextProperty(JsonElement root, string name) =>
        root.TryGetProperty(name, out JsonElement value) && value.ValueKind == JsonValueKind.String ? value.GetString() : null;

    /// <summary>
    /// Zero stands in for a missing or non-numeric property, so it cannot be told apart from a
    /// stored zero.
    /// </summary>
    private static double LayoutNumberProperty(JsonElement root, string name) =>
        root.TryGetProperty(name, out JsonElement value) && value.ValueKind == JsonValueKind.Number ? value.GetDouble() : 0;

    /// <summary>
    /// Versions beginning with "imported-" (case-sensitive) are labelled "carried" and all others
    /// "learned".
    /// </summary>
    internal static LayoutReaderModelVersion ModelVersionOf(LayoutReaderModelRow row) =>
        new(row.Version, row.Version.StartsWith("imported-", StringComparison.Ordinal) ? "carried" : "learned", row.AdoptedAt,
            row.ModelSha256, row.TrainingDocuments, row.HeldBackDocuments, HeldBackScore(row.Before), HeldBackScore(row.After), row.Summary);

    private static string? TextProperty(JsonElement root, string name) =>
        root.TryGetProperty(name, out JsonElement value) && value.ValueKind == JsonValueKind.String ? value.GetString() : null;

    /// <summary>
    /// Numbers that are not whole, such as 2.5, or do not fit in an int give null.
    /// </summary>
    private static int? IntProperty(JsonElement root, string name) =>
        root.TryGetProperty(name, out JsonElement value) && value.ValueKind == JsonValueKind.Number && value.TryGetInt32(out int number) ? number : null;

    private static double? DoubleProperty(JsonElement root, string name) =>
        root.TryGetProperty(name, out JsonElement value) && value.ValueKind == JsonValueKind.Number ? value.GetDouble() : null;

    /// <summary>
    /// `!= true` makes a null `Copies` list count as not copied.
    /// </summary>
    internal static bool NotCopiedFrom(LayoutFingerprint.LearnedLayout layout, string documentId) =>
        layout.Copies?.Contains(documentId) != true;

    /// <summary>Two amounts agree when both are absent or they differ by at most two hundredths.</summary>
    internal static bool SameAmount(decimal? left, decimal? right)
    {
        // Both absent agree and one absent disagrees. The tolerance is inclusive, so 10.00 and
        // 10.02 agree while 10.00 and 10.03 do not.
        if (!left.HasValue && !right.HasValue) return true;
        if (left is decimal a && right is decimal b) return Math.Abs(a - b) <= 0.02m;
        return false;
    }

    private string SerializeUse((int, int, int) use, IReadOnlyList<(string, string, int)> evidence, LearningCapabilityReport capability) =>
        JsonSerializer.Serialize(new
        {
            use = new[] { use.Item1, use.Item2, use.Item3 },
            evidence = evidence.Select(item => new object[] { item.Item1, item.Item2, item.Item3 }),
            capability
        }, _json);

    /// <summary>
    /// The first call loads the names and stores them in the caller's variable, and later calls
    /// reuse them whatever transaction they pass.
    /// </summary>
    private LearnedTypeNames CachedLearnedTypeNames(ref LearnedTypeNames? names, string jobId, SqliteTransaction? transaction) =>
        names ??= LearnedTypeNamesOf(jobId, _connection, transaction, null);

    private static string? FieldTextProperty(JsonElement field, string name) =>
        field.TryGetProperty(name, out JsonElement value) && value.ValueKind == JsonValueKind.String ? value.GetString() : null;

    /// <summary>
    /// Any rung other than the two named ones, including unknown ones, is labelled fuzzy.
    /// </summary>
    internal static string MatchingLabel(string rung) => rung switch
    {
        "exact" => "Exact matching",
        "character-confusion" => "Character-confusion matching",
        _ => "Fuzzy matching"
    };

    /// <summary>Copies one job's entry from their table to ours, each under its own gate.</summary>
    private static void CopyEntry<TValue>(string jobId, Dictionary<string, TValue> theirs, Dictionary<string, TValue> ours,
        object? theirGate = null, object? ourGate = null)
    {
        // The read and the write happen under separate locks, never both held at once. Each gate
        // defaults to its dictionary, and a job missing from theirs leaves ours untouched.
        TValue value;
        lock (theirGate ?? theirs)
        {
            if (!theirs.TryGetValue(jobId, out value)) return;
        }
        lock (ourGate ?? ours)
        {
            ours[jobId] = value;
        }
    }

    internal static void CountConfidence(int[] histogram, double? confidence)
    {
        // A null confidence is not counted, and the histogram needs 101 slots. The 1e-9 nudge
        // makes 0.29, whose product is just under 29, land in slot 29. Values outside 0 to 1 clamp
        // to slot 0 or 100.
        if (confidence is double value)
            histogram[Math.Clamp((int)Math.Floor(value * 100 + 1e-9), 0, 100)]++;
    }

    /// <summary>
    /// A blank answer matches only a blank value. Otherwise the comparison is left to `SameExport`
    /// for the field's kind.
    /// </summary>
    internal static bool MatchesAnswer(string value, string answer, string kind) =>
        answer.Trim().Length != 0 ? AnswerComparison.SameExport(value, answer, kind) : string.IsNullOrWhiteSpace(value);
}
