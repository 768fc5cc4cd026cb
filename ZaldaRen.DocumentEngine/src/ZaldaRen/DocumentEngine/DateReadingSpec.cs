/*
 * Immutable record bundling date order entries, an output string and optional per-sender orders
 * for JSON serialization.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace ZaldaRen.DocumentEngine;

internal sealed record DateReadingSpec(
    IReadOnlyList<DateOrderEntry> Orders,
    string Output)
{
    /// <summary>
    /// When null, Senders is left out of the written JSON entirely.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public IReadOnlyList<SenderDateOrder>? Senders { get; init; }
}
