/*
 * Static and instance helpers that the rest of DocumentStore calls for comparing and rewriting
 * JSON, estimating string memory, building keys, spotting line-item reading errors and writing
 * learning resets. Most are pure functions over their arguments. The instance members share the
 * store's JSON options (_json) and its SQLite connection. InsertTypeRemovalReset needs an open
 * transaction from its caller, which keeps control of commit and rollback. AddJunkAnswer and the
 * key-set helpers change collections owned by the caller: a seen set, an answer list, a
 * sparse-page counter and DedicatedTeachingState.KeysOf.
 */
using System.Globalization;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.Data.Sqlite;

namespace ZaldaRen.DocumentEngine;

/// <summary>SQLite memory for captured values and user corrections.</summary>
internal sealed partial class DocumentStore : IDisposable
{
    /// <summary>The source document key: the example's source, else one made from its original text.</summary>
    internal static string SourceKey(SearchExample example) => example.Source ?? "document:" + example.Original;

    /// <summary>
    /// Parses both texts, removes the named top-level members from each side, then compares the
    /// rest structurally. Member names match ignoring case, and only the root object is stripped,
    /// so a nested member with the same name still counts toward the comparison.
    /// </summary>
    internal static bool SameJsonIgnoring(string stored, string current, params string[] left)
    {
        JsonNode storedNode = JsonNode.Parse(stored)!;
        JsonNode currentNode = JsonNode.Parse(current)!;
        foreach (JsonNode node in new[]
                 {
                     storedNode,
                     currentNode
                 })
        {
            if (node is JsonObject obj)
            {
                // ToList takes a copy of the matching keys first, because removing members from
                // the object while enumerating it would throw.
                foreach (string key in obj.Select(member => member.Key).Where(key => left.Contains(key, StringComparer.OrdinalIgnoreCase)).ToList())
                {
                    obj.Remove(key);
                }
            }
        }

        // Non-object roots, such as arrays or scalars, are compared unchanged.
        return JsonNode.DeepEquals(storedNode, currentNode);
    }

    /// <summary>
    /// Runs the existing interpreter first, then applies the expected field's format where one is given.
    /// </summary>
    internal static FieldInterpretation InterpretWithExpected(FieldSchema expected, string kind, string value)
    {
        // The plain interpretation is the baseline; when no expected field is given it is returned
        // as is.
        var semantic = FieldValueInterpreter.Interpret(kind, value);
        return expected is null ? semantic : DocumentPipeline.ApplyExpectedFormat(semantic, value, expected);
    }

    /// <summary>
    /// Whether the value exports the same as the confirmed answer for the field's kind.
    /// </summary>
    private static bool SameAsConfirmed(string value, JobFieldDefinition field, string confirmed)
        =>
            AnswerComparison.SameExport(value, confirmed, field.Kind);

    /// <summary>
    /// Rough size estimate: a fixed 22 plus two bytes per UTF-16 char, so "abc" gives 28 and null
    /// gives 0.
    /// </summary>
    internal static long StringBytes(string text) => text is null ? 0 : 22 + 2L * text.Length;

    internal static long StringListBytes(IEnumerable<string> items)
    {
        if (items is null)
        {
            return 0;
        }

        // Each list starts at 100, and each item adds 24 on top of its string size. For example,
        // ["ab", null] gives 100 + (24 + 26) + (24 + 0) = 174. An empty list gives 100 and a null
        // list gives 0.
        long bytes = 100;
        foreach (string item in items)
        {
            bytes += 24 + StringBytes(item);
        }

        return bytes;
    }

    /// <summary>An optional string array member; null where it is absent or not an array.</summary>
    internal static string[]? OptionalStrings(JsonElement owner, string name) =>
        owner.TryGetProperty(name, out JsonElement localItems) && localItems.ValueKind == JsonValueKind.Array
            ? localItems.EnumerateArray().Where(v => v.ValueKind == JsonValueKind.String).Select(v => v.GetString()!).ToArray()
            : null;

    /// <summary>The marks common to every member, lowest average count first, longer marks first among equals.</summary>
    internal static List<string> CommonMarks(List<(string document, string value, Dictionary<string, int> marks)> members)
    {
        // Intersects mark keys, starting from the first member's set. Every survivor is present in
        // all members, so GetValueOrDefault never falls back to 0. Example: {A:2, B:1} and {A:4,
        // B:1, C:1} leave {A, B}, with averages A = 3 and B = 1, giving [B, A]. No members gives
        // an empty list.
        return members.Count == 0
            ? []
            : members.Skip(1).Aggregate<(string document, string value, Dictionary<string, int> marks), HashSet<string>>([
                    ..members[0].marks.Keys
                ], (acc, member) =>
                {
                    acc.IntersectWith(member.marks.Keys);
                    return acc;
                }).OrderBy(mark => members.Average(member => member.marks.GetValueOrDefault(mark)))
                .ThenByDescending(mark => mark.Length).ToList();
    }

    /// <summary>Whether a stored decision still holds this key back: never, dismissed until the saved support has been exceeded, or snoozed until its date has passed.</summary>
    private static bool Obsolete(string key, int support, IReadOnlyDictionary<string, (string, int, string)> decisions, DateTimeOffset now)
        =>
            decisions.TryGetValue(
                       key,
                       out (string state, int support, string until) record
                   ) && record.state switch {
                           "never" =>
                           true, "dismissed" =>
                           support <= record.support,
                           "snoozed" =>
                           record.until is null || !DateTimeOffset.TryParse(record.until, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out DateTimeOffset date) || date > now, _ =>
                               false
                       };

    /// <summary>
    /// Keeps only letters and digits, upper-cased invariantly, so "Invoice no." becomes
    /// "INVOICENO".
    /// </summary>
    internal static string CompactName(string name) => new(name.Where(char.IsLetterOrDigit).Select(char.ToUpperInvariant).ToArray());

    /// <summary>
    /// A null separator array splits on any whitespace, and RemoveEmptyEntries drops the runs
    /// between separators. So "  a \t b\n" becomes "a b".
    /// </summary>
    internal static string CollapseWhitespace(string text) => string.Join(' ', text.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries));

    /// <summary>A line whose corrected unit price and amount are the read quantity and unit price: the columns were read one place off.</summary>
    private static bool IsShiftedOneColumn((LineItemCorrectionRow read, LineItemCorrectionRow corrected) row)
        =>
            row.read.ReadQuantity is { } q && row.read.ReadUnitPrice is { } p && row.corrected.FixedUnitPrice == q && row.corrected.FixedAmount == p;

    /// <summary>A quantity swallowed into the amount: amount / unit price is integral when they disagree.</summary>
    private static bool IsQuantityInAmount((LineItemCorrectionRow read, LineItemCorrectionRow corrected) row)
    {
        // All three read values are required, and a zero unit price is rejected before it can be
        // used as a divisor.
        if (!(row.read.ReadQuantity is { } quantity
              && row.read.ReadUnitPrice is { } unitPrice
              && row.read.ReadAmount is { } amount
              && unitPrice != 0))
        {
            return false;
        }

        // If the read quantity times the unit price already matches the amount within 0.02, the
        // line is consistent and nothing was swallowed.
        if (Math.Abs(quantity * unitPrice - amount) <= 0.02m)
        {
            return false;
        }

        // Example: quantity 1, price 2.50, amount 30.00. Then 1 × 2.50 ≠ 30, and 30 / 2.50 = 12
        // exactly. The result is true only if the corrected quantity is 12. The whole >= 1 check
        // rules out amounts below the unit price.
        decimal product = amount / unitPrice;
        decimal whole = Math.Round(product);
        return whole >= 1 && Math.Abs(product - whole) <= 0.01m
            && row.corrected.FixedQuantity == whole;
    }

    /// <summary>
    /// Get-or-create: a missing document gets a new empty list stored under it, so items added to
    /// the returned list stay in the dictionary.
    /// </summary>
    internal static List<T> ListFor<T>(Dictionary<string, List<T>> by, string document) => by.TryGetValue(document, out var found) ? found : by[document] = [];

    private void NoteDifference(string name, object kept, object original, List<string> differences)
    {
        // Both values are serialized with the same options, so the comparison is on their JSON
        // form rather than on reference or Equals.
        if (JsonSerializer.Serialize(kept, _json) != JsonSerializer.Serialize(original, _json))
        {
            differences.Add(name);
        }
    }

    /// <summary>
    /// Enters the store's guard under the undo-suggestion operation name.
    /// </summary>
    private Guard EnterUndoJobSuggestion() => Enter("UndoJobSuggestion");

    private static JsonElement? FindMember(string name, JsonElement row)
    {
        // The row must be a JSON object, or EnumerateObject throws. The first member whose name
        // matches ignoring case wins.
        foreach (JsonProperty member in row.EnumerateObject())
        {
            if (member.Name.Equals(name, StringComparison.OrdinalIgnoreCase))
            {
                return member.Value;
            }
        }

        return null;
    }

    /// <summary>A row member's number as invariant text; its raw text where it does not fit a decimal.</summary>
    private static string? MemberDecimalText(string name, JsonElement row)
    {
        // An absent member and a non-number (for example the string "12") both give null.
        if (!(FindMember(name, row) is { ValueKind: JsonValueKind.Number } value))
        {
            return null;
        }

        // A decimal keeps its scale, so 1.50 gives "1.50". A number too large for decimal, such as
        // 1e400, keeps its raw JSON text.
        return value.TryGetDecimal(out decimal number) ? number.ToString(CultureInfo.InvariantCulture) : value.GetRawText();
    }

    /// <summary>
    /// Enters the store's guard under the apply-suggestion operation name.
    /// </summary>
    private Guard EnterApplyJobSuggestion() => Enter("ApplyJobSuggestion");

    /// <summary>A nullable decimal column stored as invariant text.</summary>
    internal static decimal? ReadDecimal(SqliteDataReader reader, int column)
        => reader.IsDBNull(column) ? null : decimal.Parse(reader.GetString(column), CultureInfo.InvariantCulture);

    /// <summary>
    /// A document with no pages gets int.MaxValue, which compares greater than any real page
    /// number.
    /// </summary>
    internal static int FirstPageNumber(DocumentResult document)
        => document.Pages.Count == 0
            ? int.MaxValue
            : document.Pages.Min(@page => @page.Number);

    /// <summary>Records a type-removal learning reset for the type or one of its fields and returns its id.</summary>
    private string InsertTypeRemovalReset(string scope, JobFieldDefinition? field, SqliteTransaction transaction,
        JobDefinition job, JobDocumentTypeDefinition type, string now)
    {
        // The "N" format gives 32 hex digits with no hyphens.
        string id = Guid.NewGuid().ToString("N");
        using (SqliteCommand command = _connection.CreateCommand())
        {
            // Microsoft.Data.Sqlite requires the command to carry the connection's active
            // transaction. The row then commits or rolls back with the caller's other writes.
            command.Transaction = transaction;
            command.CommandText = @"INSERT INTO learning_resets(reset_id,job_id,type_id,scope,field_id,created_at,scope_name,origin)
VALUES($reset,$job,$type,$scope,$field,$at,$name,'type-removal');";
            command.Parameters.AddWithValue("$reset", id);
            command.Parameters.AddWithValue("$job", job.Id);
            command.Parameters.AddWithValue("$type", type.Id);
            command.Parameters.AddWithValue("$scope", scope);
            // A C# null cannot be bound as a parameter value, so DBNull marks a type-wide reset
            // with no field.
            command.Parameters.AddWithValue("$field", @field?.Id ?? (object)DBNull.Value);
            command.Parameters.AddWithValue("$at", now);
            // The display name is the type name alone, or for example "Invoice: Total" for a field
            // reset.
            command.Parameters.AddWithValue("$name", @field is null ? type.Name : type.Name + ": " + @field.Name);
            command.ExecuteNonQuery();
        }

        return id;
    }

    /// <summary>A plan's key: its evidence key and schema key.</summary>
    internal static string PlanKey(DedicatedFieldPlan candidate) => candidate.EvidenceKey + ":" + candidate.SchemaKey;

    /// <summary>
    /// Holds when every counter is non-negative, every answer names both a document and a field,
    /// and no document-field pair appears twice.
    /// </summary>
    internal static bool IsConsistentMeasurement(BarcodeReplayMeasurement measurement)
        =>
            measurement.UnconfirmedFields >= 0 &&
            measurement.UnmeasuredTables >= 0 &&
            measurement.NewWarningsOnCorrectValues >= 0 &&
            measurement.Answers.All(
                answer =>
                    !string.IsNullOrWhiteSpace(answer.DocumentId) &&
                    !string.IsNullOrWhiteSpace(answer.FieldId)
            ) &&
            measurement.Answers.Select(
                              answer =>
                                  (
                                      answer.DocumentId,
                                      answer.FieldId
                                  )
                          ).Distinct().Count() ==
            measurement.Answers.Count;

    /// <summary>Adds a key to the document's key set.</summary>
    private static void AddDocumentKey(DedicatedTeachingState state, string document, (string type, string field) key)
    {
        if (!state.KeysOf.TryGetValue(document, out HashSet<(string, string)>? keys))
        {
            // The set is created on the first key for a document.
            state.KeysOf[document] = keys = [];
        }

        keys.Add(key);
    }

    private static void RemoveDocumentKey(DedicatedTeachingState state, string document, (string type, string field) key)
    {
        if (!state.KeysOf.TryGetValue(document, out HashSet<(string, string)>? keys))
        {
            return;
        }

        keys.Remove(key);
        // An emptied set is dropped, so KeysOf only holds documents that still have at least one
        // key.
        if (keys.Count == 0)
        {
            state.KeysOf.Remove(document);
        }
    }

    /// <summary>Serializes a value with the store's JSON options.</summary>
    private string ToJson(object value) => JsonSerializer.Serialize(value, _json);

    /// <summary>The key form of a type and field pair ("type|field").</summary>
    internal static string PairKey((string typeId, string fieldId) key) => key.typeId + "|" + key.fieldId;

    /// <summary>Every non-empty document set in key order, with its stable key form and its documents sorted.</summary>
    internal static IEnumerable<object>
        DocumentSetsByKey(IReadOnlyDictionary<(string typeId, string fieldId), HashSet<string>> sets)
        => sets.Where(pair => pair.Value.Count > 0)
            .OrderBy(pair => PairKey(pair.Key), StringComparer.Ordinal)
            .Select(
                pair => new {
                                Key = PairKey(pair.Key),
                                Documents = pair.Value.Order(StringComparer.Ordinal)
                            }
            );

    /// <summary>
    /// Applies the same checks as IsConsistentMeasurement: non-negative counters, non-blank
    /// document and field ids, and unique pairs.
    /// </summary>
    internal static bool IsConsistentReplay(BarcodeReplayMeasurement measurement)
        =>
            measurement.UnconfirmedFields >= 0 &&
            measurement.UnmeasuredTables >= 0 &&
            measurement.NewWarningsOnCorrectValues >= 0 &&
            measurement.Answers.All(
                answer =>
                    !string.IsNullOrWhiteSpace(answer.DocumentId) &&
                    !string.IsNullOrWhiteSpace(answer.FieldId)
            ) &&
            measurement.Answers.Select(
                              answer =>
                                  (
                                      answer.DocumentId,
                                      answer.FieldId
                                  )
                          ).Distinct().Count() ==
            measurement.Answers.Count;

    /// <summary>The saved type and field names matching the given names, ignoring case, if both are stored.</summary>
    private static (string type, string field)? FindSavedTypeField(string typeName, string fieldName, JobDefinition saved)
    {
        JobDocumentTypeDefinition? type = saved.DocumentTypes.FirstOrDefault(
            item => item.Name.Equals(
                        typeName, StringComparison.OrdinalIgnoreCase
                    )
        );
        JobFieldDefinition? field = type?.Fields.FirstOrDefault(
            item => item.Name.Equals(
                        fieldName, StringComparison.OrdinalIgnoreCase
                    )
        );
        // Returns the names in their stored casing, and null unless both the type and its field
        // are found.
        return type is not null && field is not null ? (type.Name, field.Name) : null;
    }

    /// <summary>
    /// Walks the JSON tree and rewrites layout names in place. A "layout" string becomes the first
    /// name rewrite returns, and stays unchanged when rewrite returns none. The "layouts" and
    /// "notLayouts" arrays are rebuilt from every replacement. Every other member is visited
    /// recursively.
    /// </summary>
    private static void VisitRuleLayouts(JsonNode? node, Func<string, string, IReadOnlyList<string>> rewrite)
    {
        if (node is JsonObject obj)
        {
            // ToList copies the members first, because assigning obj[name] while enumerating the
            // object would fail.
            foreach ((string name, JsonNode? value) in obj.ToList())
            {
                if (name == "layout" && value is JsonValue scalar && scalar.TryGetValue(out string? layout))
                {
                    obj[name] = rewrite(name, layout!) is { Count: >= 1 } replacements ? replacements[0] : layout;
                    continue;
                }

                if ((name == "layouts" || name == "notLayouts") && value is JsonArray list)
                {
                    var rewritten = new JsonArray();
                    // Duplicates are removed with ordinal matching, keeping first-seen order.
                    // Example: A → [X] and B → [X, Y] turn ["A", "B"] into ["X", "Y"]. A name that
                    // rewrites to nothing is dropped from the list.
                    HashSet<string> seen = new(StringComparer.Ordinal);
                    foreach (JsonNode? item in list)
                    {
                        if (item?.GetValue<string>() is not { } layoutName)
                        {
                            continue;
                        }

                        foreach (string replacement in rewrite(name, layoutName))
                        {
                            if (seen.Add(replacement))
                            {
                                rewritten.Add(replacement);
                            }
                        }
                    }

                    // The old array is replaced whole, so a list whose names all rewrite to
                    // nothing becomes an empty array.
                    obj[name] = rewritten;
                    continue;
                }

                VisitRuleLayouts(value, rewrite);
            }
        }
        else
        {
            // Scalars end the walk; arrays are descended item by item.
            if (!(node is JsonArray array))
            {
                return;
            }

            foreach (JsonNode? item in array)
            {
                VisitRuleLayouts(item, rewrite);
            }
        }
    }

    /// <summary>A stable key for a set of terms, sorted ignoring case.</summary>
    internal static string TermsKey(IEnumerable<string> terms)
        =>
            string.Join("\u001F", terms.Order(StringComparer.OrdinalIgnoreCase));

    /// <summary>
    /// Adds one sample per document per batch, with a fingerprint for each saved page.
    /// </summary>
    private void AddJunkAnswer(
        string batchId, string documentId, bool junk, string kind, DateTimeOffset at, string pagesJson,
        HashSet<string> seen, List<JunkAnswer> answers, ref int sparse, bool fromAi = false)
    {
        // A document already seen in this batch is one sample, not two.
        if (!seen.Add(batchId + "/" + documentId) || string.IsNullOrWhiteSpace(pagesJson))
        {
            // The batch/document key is recorded before the empty-pages check, so a later call for
            // the same document is ignored even if this one added nothing.
            return;
        }

        // A JSON null deserializes to an empty list, which the next check skips.
        List<PageResult> saved = JsonSerializer.Deserialize<List<PageResult>>(pagesJson, _json) ?? [];
        if (saved.Count == 0)
        {
            return;
        }

        var fingerprints = saved.Select(LayoutFingerprint.Marks).ToList();
        // Pages whose fingerprint has fewer than 8 marks are added to the caller's running count,
        // which accumulates across calls through ref.
        sparse += fingerprints.Count(page => page.Count < 8);
        answers.Add(new JunkAnswer(batchId, documentId, junk, kind, at, saved, fingerprints, fromAi));
    }
}
