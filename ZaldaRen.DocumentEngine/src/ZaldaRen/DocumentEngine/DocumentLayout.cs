namespace ZaldaRen.DocumentEngine;

/// <summary>
/// One document layout in the syntax catalogue — its document type, how many documents
/// appear per capture, the marks that identify it and example captures.
/// </summary>
public sealed record DocumentLayout( string Id, string DocumentType, int Documents,
    IReadOnlyList<string> Marks, IReadOnlyList<string> Examples );
