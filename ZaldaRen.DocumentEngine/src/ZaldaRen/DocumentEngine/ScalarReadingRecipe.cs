namespace ZaldaRen.DocumentEngine;

/// <summary>
/// A closed, declarative description of one field's candidate evidence:
/// a finite set of parameter sites read against the document's own
/// measured layout, the region of each, and the wording that demarcates
/// one instance from the next.
/// </summary>
internal sealed record ScalarReadingRecipe(
    int Version,
    IReadOnlyList<ScalarRecipeBranch> Branches);

/// <summary>
/// One reading posture, with an optional guard source, required or
/// forbidden contents, and a marker to state absence.
/// </summary>
internal sealed record ScalarRecipeBranch(
    string Id,
    IReadOnlyList<ScalarRecipeSource> Sources,
    IReadOnlyList<string> Output,
    string Separator,
    string? GuardSource = null,
    string? Contains = null,
    string? DoesNotContain = null,
    string? AbsenceMarker = null);

/// <summary>
/// A parameter's evidence: the region in which it is stated, a nearby
/// wording that demarcates one instance from the next, and operations
/// applied to what is read.
/// </summary>
internal sealed record ScalarRecipeSource(
    string Id,
    string Selection,
    ScalarRecipeBox Region,
    string? Anchor,
    ScalarRecipeBox? AnchorRegion,
    IReadOnlyList<ScalarRecipeOperation>? Operations);

/// <summary>
/// The four edges of a region, read against the document's measured layout.
/// </summary>
internal sealed record ScalarRecipeBox(
    double Left,
    double Top,
    double Right,
    double Bottom);

/// <summary>
/// One step applied to what is read. Which of Text, End, Start and Length matter depends on Kind.
/// Fields left unset stay null or zero.
/// </summary>
internal sealed record ScalarRecipeOperation(
    string Kind,
    string? Text = null,
    string? End = null,
    int Start = 0,
    int Length = 0);
