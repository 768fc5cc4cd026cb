/*
 * Builds the JSON Schema that constrains a review answer, and sizes that answer. Format assembles
 * a closed object: a documentType enum drawn from the request's document types, a fields object
 * with one nullable, length-capped string per scalar field, an optional lineItems array, a
 * oneCompleteDocument boolean and, when the request opens on a form, an anotherOpeningPage entry.
 * RowBound caps the table length, and MaxTokens estimates answer tokens from the same scalar and
 * row counts.
 */
namespace ZaldaRen.DocumentEngine;

using System.Text.Json.Nodes;

// Answer sizing is endpoint sizing, not document taxonomy. Keep it adjacent to
// the constrained-output vocabulary it determines.
internal static class LeanReviewSchema
{
    internal const int MaxValueLength = 300;
    internal const int MaxDescriptionLength = 120;
    internal const int MaxRows = 150;
    internal const int MaxAnswerTokens = 6_000;

    /// <summary>
    /// The bound is at least 12 rows, grows with twice the reader's rows or 15 per page, and stops
    /// at 150; readerRows 3 and pages 2 give max(6, 30) = 30.
    /// </summary>
    internal static int RowBound(int readerRows, int pages) =>
        Math.Min(MaxRows, Math.Max(12, Math.Max(2 * readerRows, 15 * pages)));

    /// <summary>
    /// Tuple rows are priced at 36 tokens and keyed rows at 48, so 5 scalars with 30 tuple rows
    /// give 64 + 200 + 1080 = 1344, capped at 6000.
    /// </summary>
    internal static int MaxTokens(int scalars, bool table, int rows, bool tuple) =>
        Math.Min(MaxAnswerTokens, 64 + 40 * scalars + (table ? (tuple ? 36 : 48) * rows : 0));

    internal static JsonObject Format(
        ReviewRequest request,
        int rows,
        bool tuple)
    {
        var fields = ReviewQuestions.Scalars(request.Fields).ToArray();
        var scalarProperties = new JsonObject();

        foreach (var field in fields)
            scalarProperties[field.Name] = Text(MaxValueLength);

        var properties = new JsonObject
        {
            ["documentType"] = new JsonObject
            {
                ["type"] = "string",
                ["enum"] = new JsonArray(request.DocumentTypes
                    .Select(item => (JsonNode)JsonValue.Create(item.Name)!)
                    .ToArray()),
            },
            ["fields"] = Closed(scalarProperties),
        };

        if (ReviewQuestions.HasTable(request.Fields))
            properties["lineItems"] = Table(rows, tuple);

        properties["oneCompleteDocument"] = new JsonObject { ["type"] = "boolean" };

        if (request.OpensOnForm)
            properties["anotherOpeningPage"] = ReviewQuestions.AnotherOpeningPage();

        return Closed(properties);
    }

    internal static JsonObject Table(int rows, bool tuple) => new()
    {
        ["type"] = "array",
        ["maxItems"] = rows,
        ["items"] = tuple ? TupleRow() : KeyedRow(),
    };

    private static JsonObject KeyedRow() => Closed(new JsonObject
    {
        ["description"] = Text(MaxDescriptionLength),
        ["quantity"] = Number(),
        ["unitPrice"] = Number(),
        ["amount"] = Number(),
    });

    private static JsonObject TupleRow()
    {
        var item = new JsonObject { ["type"] = "array" };
        item["prefixItems"] = new JsonArray(
            Text(MaxDescriptionLength),
            Number(),
            Number(),
            Number());
        item["minItems"] = 4;
        item["maxItems"] = 4;
        // Together with prefixItems and exactly four items, false forbids any extra element, so
        // each row is [description, quantity, unitPrice, amount].
        item["items"] = false;
        return item;
    }

    private static JsonObject Text(int length) => new()
    {
        ["type"] = new JsonArray("string", "null"),
        ["maxLength"] = length,
    };

    private static JsonObject Number() => new()
    {
        ["type"] = new JsonArray("number", "null"),
    };

    internal static JsonObject Closed(JsonObject properties) => new()
    {
        ["type"] = "object",
        ["properties"] = properties,
        ["required"] = new JsonArray(properties
            .Select(pair => (JsonNode)JsonValue.Create(pair.Key)!)
            .ToArray()),
        ["additionalProperties"] = false,
    };
}
