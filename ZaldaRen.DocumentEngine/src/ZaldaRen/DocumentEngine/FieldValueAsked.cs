/*
 * Immutable pair of a kind and a value, compared by value.
 */
using System.Text.Json.Serialization;

namespace ZaldaRen.DocumentEngine;

public sealed record FieldValueAsked(string Kind, string Value);
