/*
 * Translates a restricted JSON Schema into a GBNF grammar whose root matches only JSON of that
 * shape, or returns null when any part falls outside the supported subset. Rule turns each schema
 * node into a grammar expression, recursing through arrays and objects. Add names composite
 * expressions in a shared rules list. From writes root first, then those named rules, then the
 * primitive rules they refer to. The grammar contains no whitespace rules, so it only accepts
 * compact JSON.
 */
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace ZaldaRen.DocumentEngine;

internal static class SetupCompactGrammar
{
  /// <summary>
  /// uint is a single digit, or 2 to 9 digits with no leading zero, so its largest value is
  /// 999999999. num allows up to 16 fraction and exponent digits. char is any character except
  /// quote, backslash, DEL and control characters, or else a JSON escape.
  /// </summary>
  const string Primitives = """
    char ::= [^"\\\x7F\x00-\x1F] | [\\] (["\\/bfnrt] | "u" [0-9a-fA-F]{4})
    uint ::= [0-9] | [1-9] [0-9]{1,8}
    int ::= "-"? uint
    num ::= int ("." [0-9]{1,16})? ([eE] [-+]? [0-9]{1,16})?

    """;

  internal static string? From(JsonObject schema)
  {
    var rules = new List<string>();
    var root = Rule(schema, rules);
    // A null root discards the whole grammar, even when some rules were already added.
    return root is null ? null
      : new StringBuilder().Append("root ::= ").Append(root).Append('\n')
        .AppendJoin("", rules.Select(rule => rule + "\n"))
        .Append(Primitives).ToString();
  }

  static string? Rule(JsonNode? node, List<string> rules)
  {
    // A non-object node, including null, is unsupported, and so is any node using references,
    // composition keywords, pattern or format.
    if (node is not JsonObject schema ||
      schema.ContainsKey("$ref") || schema.ContainsKey("anyOf") ||
      schema.ContainsKey("oneOf") || schema.ContainsKey("allOf") ||
      schema.ContainsKey("pattern") || schema.ContainsKey("format")) return null;
    // const and enum take precedence over type, and each value must match its exact serialized
    // JSON text; for example, enum [1, 2] gives ("1" | "2"). An empty enum is unsupported.
    if (schema["const"] is { } constant)
      return Literal(constant.ToJsonString());
    if (schema["enum"] is JsonArray values)
      return values.Count == 0 ? null : "(" + string.Join(" | ", values.Select(value =>
        Literal(value?.ToJsonString() ?? "null"))) + ")";
    return schema["type"] switch
    {
      JsonArray types => Union(types, schema, rules),
      JsonValue type when type.TryGetValue(out string? kind) => Typed(kind, schema, rules),
      _ => null,
    };
  }

  static string? Union(JsonArray types, JsonObject schema, List<string> rules)
  {
    var parts = types.Select(type => type is JsonValue value &&
      value.TryGetValue(out string? kind)
      ? Typed(kind, schema, rules)
      : null).ToList();
    // An unsupported or non-string type name makes the whole union unsupported, and so does an
    // empty type array. All members read their bounds from the same schema.
    return parts.Any(part => part is null) || parts.Count == 0 ? null
      : "(" + string.Join(" | ", parts) + ")";
  }

  static string? Typed(string type, JsonObject schema, List<string> rules) =>
    type switch
    {
      "string" => Add(StringRule(schema), rules),
      "integer" => schema["minimum"] is JsonValue minimum &&
        minimum.TryGetValue(out int value) && value >= 0 ? "uint" : "int",
      "number" => "num",
      "boolean" => "(\"true\" | \"false\")",
      "null" => "\"null\"",
      "array" => Add(ArrayRule(schema, rules), rules),
      "object" => Add(ObjectRule(schema, rules), rules),
      _ => null,
    };

  static string StringRule(JsonObject schema)
  {
    // Length counts grammar chars, so an escape such as \n counts as one. For example, minLength 2
    // and maxLength 5 give "\"" char{2,5} "\"".
    int minimum = Bound(schema, "minLength") ?? 0;
    return Bound(schema, "maxLength") is { } maximum
      ? $"\"\\\"\" char{{{minimum},{maximum}}} \"\\\"\""
      : $"\"\\\"\" char{{{minimum},}} \"\\\"\"";
  }

  static string? ArrayRule(JsonObject schema, List<string> rules)
  {
    if (schema["prefixItems"] is JsonArray slots)
      return TupleRule(slots, schema, rules);
    int? maximum = Bound(schema, "maxItems");
    // maxItems 0 admits only the empty array, whatever items says.
    if (maximum == 0) return """
      "[" "]"
      """;
    if (Rule(schema["items"], rules) is not { } item) return null;
    // A multi-token item needs its own rule before repetition or it
    // expands into `[^,\]]...` and can mint tokens containing `,`.
    if (item.Contains(' ')) item = Add(item, rules)!;
    int minimum = Bound(schema, "minItems") ?? 0;
    // The first item sits outside the repetition, so both counts drop by one: minItems 2 and
    // maxItems 4 give item ("," item){1,3}. maxItems 1 drops the repetition, and minItems 0 makes
    // the whole body optional.
    string repetition = maximum is null
      ? $"{{{Math.Max(0, minimum - 1)},}}"
      : $"{{{Math.Max(0, minimum - 1)},{maximum.Value - 1}}}";
    string body = maximum == 1 ? item : $"{item} (\",\" {item}){repetition}";
    return minimum == 0 ? $"""
      "[" ({body})? "]"
      """ : $"""
      "[" {body} "]"
      """;
  }

  static string? TupleRule(JsonArray slots, JsonObject schema, List<string> rules)
  {
    // A tuple is accepted only when minItems and maxItems both equal the number of prefixItems, so
    // the array holds exactly those slots in order.
    if (slots.Count == 0 || Bound(schema, "maxItems") != slots.Count ||
      Bound(schema, "minItems") != slots.Count) return null;
    var parts = slots.Select(slot => Rule(slot, rules)).ToList();
    return parts.Any(part => part is null) ? null : $"""
      "[" {string.Join(""" "," """, parts!)} "]"
      """;
  }

  static string? ObjectRule(JsonObject schema, List<string> rules)
  {
    var properties = schema["properties"] as JsonObject ?? new JsonObject();
    var required = (schema["required"] as JsonArray)
      ?.Select(item => item?.GetValue<string>()).ToHashSet() ?? [];
    // Closed, canonical layout only: every declared property, in order,
    // all required. An optional member, extra key or reordering takes
    // the propose path rather than a grammar the schema half-describes.
    if (properties.Any(property => !required.Contains(property.Key)) ||
      required.Count != properties.Count) return null;
    var members = new List<string>();
    foreach (var (name, child) in properties)
    {
      if (Rule(child, rules) is not { } value) return null;
      // Each member is its serialized key and colon as one literal, such as "id":, followed by the
      // value's expression, with members joined by bare commas.
      members.Add(Literal(JsonSerializer.Serialize(name) + ":") + " " + value);
    }
    // An empty object is legal XGrammar syntax; GBNF rejects a sequence with
    // zero elements, so its literals are folded here instead of being emitted
    // as the illegal rule `... ::= `.
    return members.Count == 0 ? "\"{\" \"}\"" : $$"""
      "{" {{string.Join(""" "," """, members)}} "}"
      """;
  }

  static string? Add(string? body, List<string> rules)
  {
    if (body is null) return null;
    // Names are "r" plus the current count, so the first added rule is r0. Nested rules are added
    // before their parent, so each name is unique within one From call.
    string name = "r" + rules.Count;
    rules.Add(name + " ::= " + body);
    return name;
  }

  /// <summary>
  /// A value that is missing or can't be read as an int gives null, which callers treat as no
  /// bound.
  /// </summary>
  static int? Bound(JsonObject schema, string key) =>
    schema[key] is JsonValue value && value.TryGetValue(out int number) ? number : null;

  /// <summary>
  /// Escapes backslash, quote, newline and carriage return, so the quoted literal matches the text
  /// exactly.
  /// </summary>
  static string Literal(string text) => "\"" + text
    .Replace("\\", "\\\\").Replace("\"", "\\\"")
    .Replace("\n", "\\n").Replace("\r", "\\r") + "\"";
}
