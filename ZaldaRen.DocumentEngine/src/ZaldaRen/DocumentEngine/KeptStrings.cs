using System.Collections.Concurrent;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace ZaldaRen.DocumentEngine;

/// <summary>
/// A process-wide pool of short strings that repeat across many artifacts.
/// </summary>
/// <remarks>
/// Deserialising each occurrence of a repeated string separately allocates a separate string, so the same text ends
/// up stored once per document. Sharing them cuts duplicate strings while preserving the exact text.
/// </remarks>
internal static class KeptStrings
{
    private static readonly ConcurrentDictionary<string, string> Pool = new(StringComparer.Ordinal);

    /// <summary>
    /// Longer strings are passed through unchanged by <see cref="Intern"/>.
    /// </summary>
    internal const int MaximumLength = 96;
    internal const int Capacity = 1_000_000;

    /// <summary>
    /// The canonical instance, or <paramref name="value"/> itself when the pool is full.
    /// </summary>
    internal static string Intern(string value)
    {
        if (value.Length > MaximumLength)
            return value;
        // The lookup first lets a full pool still return instances already held.
        return Pool.TryGetValue(value, out var existing)
            ? existing
            : Pool.Count < Capacity ? Pool.GetOrAdd(value, value) : value;
    }

    /// <summary>Like <see cref="Intern"/>, but keeps null null.</summary>
    internal static string? InternOrNull(string? value) => value is null ? null : Intern(value);

    /// <summary>Like <see cref="Intern"/>, but without the length limit.</summary>
    internal static string Share(string value) =>
        Pool.TryGetValue(value, out var existing)
            ? existing
            : Pool.Count < Capacity ? Pool.GetOrAdd(value, value) : value;

    /// <summary>
    /// Interns deserialised strings up to <see cref="MaximumLength"/>; applied per property.
    /// </summary>
    internal static readonly JsonConverter<string> Converter = new InterningConverter();

    private sealed class InterningConverter : JsonConverter<string>
    {
        /// <summary>
        /// With HandleNull false the serializer handles JSON null itself, so Read sees only
        /// non-null tokens.
        /// </summary>
        public override bool HandleNull => false;

        public override string? Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
        {
            // Allocates the string before pooling; the pool saves retained memory, not parsing
            // allocations.
            var value = reader.GetString();
            return value is null ? null : Intern(value);
        }

        /// <summary>
        /// Writing needs no pooling; the text is emitted unchanged.
        /// </summary>
        public override void Write(Utf8JsonWriter writer, string value, JsonSerializerOptions options) =>
            writer.WriteStringValue(value);
    }
}
