namespace ZaldaRen.DocumentEngine;

/// <summary>
/// Canonicalisation result for one field.
/// </summary>
public sealed record FieldInterpretation(
    string? CanonicalValue,
    string? Status,
    string? Message = null);
