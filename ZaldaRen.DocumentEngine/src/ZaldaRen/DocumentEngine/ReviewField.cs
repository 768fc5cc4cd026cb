/*
 * One field that a review reads, with its kind, optional guidance text, examples and position.
 */
namespace ZaldaRen.DocumentEngine;

internal sealed record ReviewField(
    string Name,
    string Kind,
    string? Description = null,
    string? FormatExample = null,
    string? ReadingInstruction = null,
    int Position = 0,
    IReadOnlyList<string>? Examples = null);
