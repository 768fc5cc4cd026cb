namespace ZaldaRen.DocumentEngine;

// A suggested split of one document: how many documents it would make, the pages the
// later ones start on, and whether a kept-whole note already stands on its first page.
public sealed record SourceSplitSuggestion(int Documents, IReadOnlyList<int> StartPages, bool KeptByLesson);

// How the input was found: "Separation" is the boundary decision, "Kind" the media class,
// "Arrival" whether it changed during the read.
public sealed record FileSource(string? Separation = null, string? Kind = null, bool? Arrival = null);
