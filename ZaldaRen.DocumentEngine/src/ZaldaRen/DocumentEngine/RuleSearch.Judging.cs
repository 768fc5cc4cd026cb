
/*
 * Judges one reading hypothesis (a candidate) against an example's typed answer, and proposes
 * candidates for an example. JudgeRead declines if the candidate does not fit the example's
 * layout, or if it needs a last page the example lacks. Otherwise Read takes the raw text from the
 * first source the candidate carries: document fact, blank rule, identity read, label read or
 * scalar recipe. Write then rewrites that text through names, dates and convention. An optional
 * AnswerForm can decline or snap the written value before the example gives its verdict.
 * ClassifyError labels a wrong answer, and Propose yields candidates for the example's page, then
 * the last page, then those set aside as normalising.
 */
namespace ZaldaRen.DocumentEngine;


internal static partial class RuleSearch
{
    /// <summary>
    /// The `Page` a candidate names when it reads the document's last page.
    /// </summary>
    internal const string LastPage = "last";

    // ---------------- Reading ----------------

    private static ScalarRecipeResult LabelReadResult(LabelReadSpec spec, IReadOnlyList<PageResult> pages, PageResult page)
    {
        // A null reading becomes a result with no value, no source and the reason
        // "no-learned-label". A found value is reported on "main" with no spans or traces.
        string? value = LabelRead.Execute(spec, pages);
        return value is not null
            ? new(value, "main", Array.Empty<ScalarRecipeSpan>(), Array.Empty<ScalarRecipeTrace>(), null)
            : new(null, null, Array.Empty<ScalarRecipeSpan>(), Array.Empty<ScalarRecipeTrace>(), "no-learned-label");
    }

    /// <summary>
    /// Same judgement as JudgeRead, with the raw reading dropped.
    /// </summary>
    internal static (Verdict Verdict, string Wrote) Judge(Candidate candidate, SearchExample example, string kind, AnswerForm? form = null)
    {
        var verdict = JudgeRead(candidate, example, kind, form);
        return (verdict.Verdict, verdict.Wrote);
    }

    // Runs one hypothesis on one page and judges it against the typed answer.
    internal static (Verdict Verdict, string Wrote, string Raw) JudgeRead(Candidate candidate, SearchExample example, string kind, AnswerForm? form = null)
    {
        if (!candidate.AppliesTo(example.Layout))
            return (Verdict.Declined, null!, null!);
        // A last-page candidate declines on an example without a last page rather than silently
        // reading the first page.
        if (candidate.Page == LastPage && !example.HasLastPage)
            return (Verdict.Declined, null!, null!);
        // The spans Read returns are discarded here; only the raw text is judged.
        var (raw, _) = Read(candidate.Recipe, candidate.LabelRead, candidate.Identity, candidate.Blank, candidate.Page, example.AllPages, example.Layout, example, candidate.Fact, example.Facts, kind);
        // Nothing readable, or nothing resolvable — a decline, rather than a false
        // claim that the page is blank.
        if (raw is null)
            return (Verdict.Declined, null!, null!);
        // An empty raw reading comes only from a blank rule that applies. It is Right only when
        // the trimmed answer is empty too.
        if (raw.Length == 0)
            return (example.Answer.Trim().Length == 0 ? Verdict.Right : Verdict.Wrong, "", "");
        // The hypothesis under test is the whole reading: the located evidence and the
        // conventions learned with it.
        var wrote = Write(raw, candidate.Names, candidate.Dates, candidate.Convention, example.AllPages, example, kind);
        if (form is not null)
        {
            // A misfit declines but still hands back the raw reading, so callers can see what was
            // read.
            if (!form.Fits(wrote, kind))
                return (Verdict.Declined, null!, raw);
            wrote = form.Snap(wrote);
        }
        return (example.VerdictOn(wrote, kind), wrote, raw);
    }

    /// <summary>How a candidate reads one page.</summary>
    private static (string? Raw, IReadOnlyList<ScalarRecipeSpan> Spans) Read(
        ScalarReadingRecipe recipe, LabelReadSpec? labelRead, IdentityReadSpec? identity, BlankSpec? blank, string which,
        IReadOnlyList<PageResult> pages, string layout, SearchExample leaveOut, DocumentFactSpec? fact = null, DocumentFacts? facts = null, string kind = "text")
    {
        // Fact, blank and identity each return at once, so a candidate carrying more than one uses
        // only the first in this order.
        if (fact is not null)
        {
            // A document fact answers with the same value on every page.
            string? value = DocumentFactRule.Execute(fact, facts, kind);
            return (value is { Length: > 0 } ? value : null, Array.Empty<ScalarRecipeSpan>());
        }
        if (blank is not null)
            return (BlankRule.Applies(blank, pages, layout, leaveOut) ? "" : null, Array.Empty<ScalarRecipeSpan>());
        if (identity is not null)
        {
            string? single = IdentityRead.Execute(identity, pages, leaveOut);
            return (single is { Length: > 0 } ? single : null, Array.Empty<ScalarRecipeSpan>());
        }
        // With three pages and "last", pages[2] is read, and a label read sees only that page.
        // With a single page, pages[0] serves as both first and last.
        var page = which == LastPage && pages.Count > 1 ? pages[^1] : pages[0];
        var result = labelRead is not null
            ? LabelReadResult(labelRead, which == LastPage ? new[] { page } : pages, page)
            : ScalarRecipeExecutor.Execute(recipe, page);
        // Whitespace-only output counts as unreadable (null), so the candidate declines instead of
        // claiming a blank.
        if (!result.Answered || string.IsNullOrWhiteSpace(result.Value))
            return (null, Array.Empty<ScalarRecipeSpan>());
        return (result.Value.Trim(), result.Spans);
    }

    // Names first, then dates, then convention.
    private static string Write(string raw, IReadOnlyList<NameMapEntry>? names, DateReadingSpec? dates, ConventionSpec? convention, IReadOnlyList<PageResult> pages, SearchExample leaveOut, string kind)
    {
        // The convention step compares against raw after dates have run. A change by either names
        // or dates therefore skips it. A date reading returning null keeps the prior text.
        string wrote = NameMap.Apply(names, raw, leaveOut, kind);
        // A declared date reading, where the kind takes one.
        if (dates is not null && DateReading.Applies(kind))
            wrote = DateReading.Apply(dates, wrote, pages, leaveOut) ?? wrote;
        // A learned value convention, only where the names left the reading unchanged.
        if (convention is not null && ValueConvention.Applies(kind) && wrote == raw)
            wrote = ValueConvention.Apply(convention, wrote, leaveOut);
        return wrote;
    }

    internal static (string Reason, int? Predicted, int? Answer) ClassifyError(string got, SearchExample example, string kind, string? which = null)
    {
        string answer = example.Answer.Trim();
        got = got.Trim();
        // Any reading of a blank answer is wrong merely by being present.
        if (answer.Length == 0)
            return ("answered a confirmed blank", null, null);
        if (got.Length == answer.Length && Repairs(got, answer, kind).Any())
            return ("look-alike characters", null, null);
        // Containment ignores case; got "12" against answer "123" is truncated.
        if (answer.Length > got.Length && answer.Contains(got, StringComparison.OrdinalIgnoreCase))
            return ("truncated", null, null);
        if (got.Length > answer.Length && got.Contains(answer, StringComparison.OrdinalIgnoreCase))
            return ("extra characters", null, null);
        var pageToUse = example.PageFor(which);
        int? predicted = null, answerLine = null;
        // Records the first line containing got and the first line where Locate finds the answer,
        // on the page chosen by which.
        for (int i = 0; i < pageToUse.Lines.Count; i++)
        {
            string line = pageToUse.Lines[i].Text;
            if (predicted is null && got.Length > 0 && line.Contains(got, StringComparison.OrdinalIgnoreCase))
                predicted = i;
            if (answerLine is null && Locate(line, answer, kind) is not null)
                answerLine = i;
        }
        // Both found on one line means the neighbouring value was taken. If either is missing,
        // "other" carries whatever index was found.
        if (predicted is { } p && answerLine is { } a)
            return (p == a ? "adjacent value grabbed" : "wrong line", p, a);
        return ("other", predicted, answerLine);
    }


    internal static IEnumerable<Candidate> Propose(SearchExample example, string kind, IReadOnlySet<string>? shapes = null)
    {
        // Candidates set aside as normalising are offered last, after every page's own proposals.
        var normalising = shapes is null ? null : new List<Candidate>();
        // The example's own page is proposed with a null page name.
        foreach (var candidate in Candidates(example.Page, null!, example, kind, normalising, shapes))
            yield return candidate;
        if (example.HasLastPage)
        {
            foreach (var candidate in Candidates(example.Pages[^1], LastPage, example, kind, normalising, shapes))
                yield return candidate;
        }

        // Without shapes there is no normalising list, so nothing is yielded here.
        foreach (var candidate in normalising ?? [])
            yield return candidate;
    }
}
