namespace ZaldaRen.DocumentEngine;

/// <summary>
/// The result of matching pages to the fingerprint library: the most
/// plausible layout, how sure the doorman is, or the refusal that says
/// there was no plausible one.
/// </summary>
/// <param name="LayoutId">The best-scoring layout (empty when nothing matched at all).</param>
/// <param name="DocumentType">The living document type that layout belongs to. Two billers may
/// each fill their own layout of the same kind of document, so "this is an invoice" is a type,
/// not a layout.</param>
/// <param name="Score">How sure the doorman is: the lower UREL of the smallest penalty it can
/// hide (evidence the layout is absent) as a share of the layout's mass.
/// 0.98 means "no contiguous id range of up to 0.98 of this layout's ink would fit within
/// tolerance" (high confidence), 0.20 means "a 20% range fit" (low confidence). Higher is
/// more sure, bounded [0, 1.0]. Only defined for a layout trained to the decision-grade minimum
/// (<see cref="FingerprintLibrary.MinimumReferencePages"/> or more); a layout trained from fewer
/// carries no usable score.</param>
/// <param name="Margin">The penalty-matter the best layout spends crossing this document that
/// the runner-up does not: its absence evidence plus, once another layout has what it also
/// spends, its own presence deviation beyond that. 0 when nothing
/// matched at all (no runner-up to be apart from). Read with <see cref="Score"/>:
/// score 0.60 with margin 0.45 is a different claim's bar than score 0.60 with margin 0.02.</param>
/// <param name="Refusal">Why no match was returned (the lane treats this as
/// “no known shape; here is its own id”); empty when a match was found.</param>
/// <param name="LayoutRulesMayApply">Whether the caller may let the leading layout's readily
/// replacement rules act on the page (learning generation 1): true only in the consulting
/// mode, only with a decisive margin over other matches, and only when the layout is
/// complete (every page of it already learned from another witness). Otherwise false and
/// the layout is reference only.</param>
public sealed record LayoutMatch(string LayoutId, string DocumentType, double Score, double Margin,
    string Refusal, bool LayoutRulesMayApply = false)
{
    /// <summary>
    /// The layout whose readily replacement rules the caller may apply to these pages, or
    /// nothing. Applying a layout's rules across a printed boundary is the payload of a
    /// corruption conviction, so the caller may never gate on the id alone.
    /// </summary>
    public string? RuleLayoutId => this.LayoutRulesMayApply ? this.LayoutId : null;
}
