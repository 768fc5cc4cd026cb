namespace ZaldaRen.DocumentEngine;

/// <summary>
/// A named internal layout, learned without an administrator ever being
/// asked to classify it. <paramref name="DocumentType"/> is drawn from words
/// already on the pages — the forms simply carry their own name in small
/// print — and is null when no usable word was found.
/// </summary>
public sealed record DocumentLayout(
    string Id,
    string? DocumentType,
    int SampleCount,
    IReadOnlyList<string> SharedMarks,
    IReadOnlyList<string> RepresentativeDocuments);
