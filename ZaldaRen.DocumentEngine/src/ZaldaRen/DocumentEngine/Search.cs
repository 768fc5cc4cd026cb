using System.Collections.Generic;
using System.Linq;

namespace ZaldaRen.DocumentEngine;

/// <summary>One example of a document kind: the page it was read from and the answer
/// expected of it.</summary>
internal sealed record SearchExample(
    string Original,
    PageResult Page,
    string Answer,
    string? Layout = null)
{
    /// <summary>
    /// When Pages holds more than one page, PageFor("last") reads its final entry; with zero or one
    /// page every read falls back to Page.
    /// </summary>
    public IReadOnlyList<PageResult>? Pages { get; init; }
    public string? Model { get; init; }
    public string? Source { get; init; }
    public string? Delivered { get; init; }
    public string? Predicted { get; init; }
    public bool Fixed { get; init; }
    public bool Held { get; init; }
    public IReadOnlyDictionary<string, string>? Siblings { get; init; }
    public string? Keyed { get; init; }
    public DocumentFacts? Facts { get; init; }

    /// <summary>
    /// Held is passed through to RuleSearch.Same, so a held example may be compared differently
    /// from the others.
    /// </summary>
    /// <summary>Whether the example carries an answer a seed can be learned from.</summary>
    internal bool Selected => Answer.Trim().Length > 0;

    internal bool Answers(string value, string kind) =>
        RuleSearch.Same(value, Answer, kind, Held);

    /// <summary>
    /// An empty or whitespace-only Answer never counts as Right, even if the value matches it; such
    /// an example is Declined when Keyed is set and Wrong otherwise.
    /// </summary>
    internal RuleSearch.Verdict VerdictOn(string value, string kind) =>
        Answer.Trim().Length > 0 && Answers(value, kind) ? RuleSearch.Verdict.Right
        : Keyed is not null ? RuleSearch.Verdict.Declined
        : RuleSearch.Verdict.Wrong;

    /// <summary>The page a search rule's reads run on: the first page unless the rule names the
    /// last - for documents whose details sit on the end page, but may not always (Schedule B).</summary>
    internal PageResult PageFor(string which) =>
        which == "last" && Pages is { Count: > 1 } ? Pages[^1] : Page;

    /// <summary>Whether this document was read on more than one page. The search suggests
    /// page-sensitive transforms only where it has.</summary>
    internal bool HasLastPage => Pages is { Count: > 1 };

    /// <summary>Every page of the document - the ones originally passed, or just the page where
    /// the search was for one.</summary>
    internal IReadOnlyList<PageResult> AllPages =>
        Pages is { Count: > 0 } ? Pages : [Page];
}

/// <summary>A named rule the search tries on its own against all the examples, owning one
/// field on those it is not sure of.</summary>
internal sealed record SearchedRule(
    ScalarReadingRecipe Recipe,
    string Description,
    int Right, int Wrong, int Declined, int HeldOutRight = 0,
    string? Layout = null)
{
    /// <summary>
    /// The score depends only on Right and Wrong; Declined and HeldOutRight do not enter it.
    /// </summary>
    public int Score => RuleSearch.Score(Right, Wrong);

    // A rule's knowledge of which document it applies to, in one place: the recipe never
    // branches on a layout, and a single layout is the degenerate list.
    internal bool AppliesTo(string? layout)
    {
        // A null layout is matched as "unrecognised", so a rule can list that name in Layout,
        // Layouts or NotLayouts to target or skip documents with no known layout.
        var document = layout ?? "unrecognised";
        if (Layout is not null && Layout != document) return false;
        // Layout, Layouts and NotLayouts must all agree: a rule applies only where the single
        // layout matches, the list (if non-empty) contains it, and the exclusion list does not. An
        // empty list restricts nothing.
        if (Layouts is { Count: > 0 } only && !only.Contains(document, StringComparer.Ordinal))
            return false;
        return NotLayouts is not { Count: > 0 } except
            || !except.Contains(document, StringComparer.Ordinal);
    }

    public string? Page { get; init; }
    public IReadOnlyList<string>? Layouts { get; init; }
    /// <summary>Layouts this rule is skipped on.</summary>
    public IReadOnlyList<string>? NotLayouts { get; init; }
    // The instructions this rule is built from: stored alongside the recipe as the checkable
    // channel of the composite record.
    [System.Text.Json.Serialization.JsonIgnore(
        Condition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull)]
    public IReadOnlyList<NameMapEntry>? Names { get; init; }
    /// <summary>
    /// Each spec is left out of the JSON when null, so a rule built from only some kinds of
    /// specification serialises just those.
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore(
        Condition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull)]
    public LabelReadSpec? LabelRead { get; init; }
    [System.Text.Json.Serialization.JsonIgnore(
        Condition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull)]
    public DateReadingSpec? Dates { get; init; }
    [System.Text.Json.Serialization.JsonIgnore(
        Condition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull)]
    public ConventionSpec? Convention { get; init; }
    [System.Text.Json.Serialization.JsonIgnore(
        Condition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull)]
    public IdentityReadSpec? Identity { get; init; }
    [System.Text.Json.Serialization.JsonIgnore(
        Condition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull)]
    public BlankSpec? Blank { get; init; }
    [System.Text.Json.Serialization.JsonIgnore(
        Condition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull)]
    public DocumentFactSpec? Fact { get; init; }
}
