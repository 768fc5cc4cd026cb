using System.Text.Json;
using System.Text.Json.Nodes;

namespace ZaldaRen.DocumentEngine;

/// <summary>
/// Makes each row of a repeating-row table cost its cells once, by telling the model rows may be written as
/// positional arrays.
/// </summary>
/// <remarks>
/// <c>{"category":"A","details":…,"gross_amount":5000000,"withheld":475000}</c>
/// is the same fact as <c>["A","…",5000000,475000]</c>. The compact format changes how large one array
/// item is, nothing else; <see cref="Expand"/> turns the rows back into objects.
/// </remarks>
internal static class CompactTableRows
{
    /// <summary>The switch: (unset) / <c>1</c> = compact, <c>0</c> = the named-cell contract.</summary>
    internal const string Switch = "ZALDAREN_LAB_COMPACT_TABLE_ROWS";

    /// <summary>
    /// Switch: (unset) / anything but <c>0</c> = named fields written on one JSON line; <c>0</c> = off.
    /// </summary>
    internal const string OneLineFieldsSwitch = "ZALDAREN_LAB_ONE_LINE_FIELDS";

    /// <summary>One-line-mode sentence for prompts.</summary>
    internal const string OneLine = " Write the JSON on one line with no indentation.";
    /// <summary>
    /// When unset this is an empty string, which makes both On and NamedOnOneLine true.
    /// </summary>
    private static string Mode => Environment.GetEnvironmentVariable(Switch)?.Trim() ?? "";

    /// <summary>Off only when the switch says so: unset and every other value mean "on".</summary>
    internal static bool On => Mode != "0";

    /// <summary>Everything but the repeating table's rows on one line, unless the switch is <c>1</c>.</summary>
    internal static bool NamedOnOneLine => Mode != "1";

    /// <summary>Named fields on one line too (see <see cref="OneLineFieldsSwitch"/>).</summary>
    internal static bool OneLineFields => Environment.GetEnvironmentVariable(OneLineFieldsSwitch)?.Trim() != "0";

    /// <summary>The prompt's line telling the model each row is positional (columns in declared order).</summary>
    internal static string PromptLine(IReadOnlyList<string> columns)
        => $" Write each row as an array of its cells in this order: [{string.Join(", ", columns)}].{OneLine}";

    /// <summary>
    /// Flattens the items of <paramref name="format"/>'s array <paramref name="arrayProperty"/> into
    /// positional arrays, when its items are objects with named cells. Returns <c>false</c> for any other
    /// shape, leaving the format untouched.
    /// </summary>
    internal static bool TryCompact(JsonElement format, string arrayProperty, out JsonElement compact, out IReadOnlyList<string> columns)
    {
        // The outs are preset so that every false return leaves `compact` as the unchanged input
        // and `columns` empty.
        compact = format;
        columns = Array.Empty<string>();
        // The schema is edited on a parsed copy, because JsonElement is read-only and the caller's
        // format must stay intact.
        var root = JsonNode.Parse(format.GetRawText());
        // The caller names the array being narrowed, so each array is narrowed on its own.
        if (root?["schema"]?["properties"]?[arrayProperty] is not JsonObject array
            || array["items"] is not JsonObject items
            || items["properties"] is not JsonObject cells || cells.Count == 0)
            return false;

        // Column order is the schema's property order. Expand must receive these same columns, or
        // cells land under the wrong names.
        var names = cells.Select(cell => cell.Key).ToArray();
        // Each item becomes a fixed-length tuple. Every position reuses a clone of its cell's
        // schema, and minItems equal to maxItems forbids short or long rows.
        array["items"] = new JsonObject
        {
            ["type"] = "array",
            ["prefixItems"] = new JsonArray(names.Select(name => cells[name]!.DeepClone()).ToArray()),
            ["minItems"] = names.Length,
            ["maxItems"] = names.Length,
        };
        // Re-serialized so the caller gets a JsonElement that is independent of the mutable tree.
        compact = JsonSerializer.SerializeToElement(root);
        columns = names;
        return true;
    }

    /// <summary>Re-expands a model's positional rows into the objects the rest of the engine reads.</summary>
    /// <remarks>
    /// Lenient: anything that is not a JSON object with the named array is left alone, and items that are
    /// not arrays pass through unchanged.
    /// </remarks>
    internal static string Expand(string content, string arrayProperty, IReadOnlyList<string> columns)
    {
        // Blank output is passed through unchanged.
        if (string.IsNullOrWhiteSpace(content)) return content;
        JsonObject root;
        try
        {
            // A JSON array or scalar at the root is returned verbatim rather than rejected.
            if (JsonNode.Parse(content) is not JsonObject parsed) return content;
            root = parsed;
        }
        catch (JsonException)
        {
            // Output cut off mid-array: complete the array items that were written and read those; when
            // that cannot be done, the content is left as it was.
            if (SemanticAnswerCodec.CompleteArrayItems(content, arrayProperty) is not { } repaired) return content;
            if (JsonNode.Parse(repaired) is not JsonObject parsed) return content;
            root = parsed;
        }

        // A missing or non-array table leaves the content untouched, including any repair that was
        // made.
        if (root[arrayProperty] is not JsonArray rows) return content;
        var expanded = new JsonArray();
        foreach (var row in rows)
        {
            // Nodes already have a parent, so they are cloned before being re-added. Rows already
            // written as objects are kept as they are.
            if (row is not JsonArray cells) { expanded.Add(row?.DeepClone()); continue; }
            var obj = new JsonObject();
            // Cells beyond the declared columns are dropped. Missing trailing cells become
            // explicit nulls, so every object has every column.
            for (var station = 0; station < columns.Count; station++)
                obj[columns[station]] = station < cells.Count ? cells[station]?.DeepClone() : null; // ragged row: null what is missing
            expanded.Add(obj);
        }
        root[arrayProperty] = expanded;
        // Serialized without indentation, so any original formatting is lost.
        return root.ToJsonString();
    }
}
