using System.Text.Json.Serialization;

namespace ZaldaRen.DocumentEngine;

/// <summary>
/// A field's own answers from the key, kept as a list of their own type.
/// </summary>
internal sealed class ListedValues(IEnumerable<string> values) : List<string>(values);
