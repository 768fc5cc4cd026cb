/*
 * A document type that a review answer may name, with an optional description.
 */
namespace ZaldaRen.DocumentEngine;

internal sealed record ReviewDocumentType(string Name, string? Description = null, int Position = 0);
