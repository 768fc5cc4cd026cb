/*
 * Immutable record carrying a Since string, with prior reason and cause defaulting to null.
 */
using System.Text.Json.Serialization;

namespace ZaldaRen.DocumentEngine;

public sealed record DocumentHostHold(
    string Since,
    string? PriorReason = null,
    string? PriorCause = null);
