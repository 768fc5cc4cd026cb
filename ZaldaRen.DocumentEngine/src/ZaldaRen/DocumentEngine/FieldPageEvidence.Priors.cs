using System.Text.RegularExpressions;

namespace ZaldaRen.DocumentEngine;

/// <summary>
/// Learns which pages of a document carry one field's value (<see cref="FieldPagePrior"/>): the
/// words the value's page prints more often than the others, the labels printed before the value
/// on its line, and whether it is the first, the last or any page that shows them. The learned
/// order is measured on held-back long documents against reading head and tail first.
/// </summary>
internal static partial class FieldPageEvidence
{
    /// <summary>Documents longer than this are the long ones the page order is for.</summary>
    private const int LongDocumentPages = 4;

    private const int MaximumWords = 8;

    [GeneratedRegex(@"\p{L}{4,}", RegexOptions.CultureInvariant)]
    private static partial Regex Word();

    private static string Key(string text) => new(text.ToUpperInvariant().Where(char.IsLetterOrDigit).ToArray());

    private static HashSet<string> WordsOn(PageResult page) =>
        Word().Matches(page.Text ?? "").Select(match => match.Value.ToLowerInvariant()).ToHashSet(StringComparer.Ordinal);

    /// <summary>The page whose text holds the value: the cited one when it is among the pages, else the first holding it.</summary>
    private static int ValuePage(IReadOnlyList<PageResult> pages, string value, int? citedPage)
    {
        if (citedPage is { } cited)
        {
            for (var index = 0; index < pages.Count; index++)
                if (pages[index].Number == cited) return index;
        }
        var key = Key(value);
        if (key.Length == 0) return -1;
        for (var index = 0; index < pages.Count; index++)
            if (Key(pages[index].Text ?? "").Contains(key, StringComparison.Ordinal)) return index;
        return -1;
    }

    /// <summary>The text before the value on the line that prints it, as a label.</summary>
    private static string? LabelBefore(PageResult page, string value)
    {
        foreach (var line in page.Lines)
        {
            var at = (line.Text ?? "").IndexOf(value.Trim(), StringComparison.OrdinalIgnoreCase);
            if (at <= 0) continue;
            var label = line.Text![..at].Trim().TrimEnd(':', '#', '-', '.').Trim();
            if (label.Length >= 2 && label.Any(char.IsLetter)) return label;
        }
        return null;
    }

    private static string Shape(string value, string kind) =>
        DateReading.Applies(kind) || DateReading.Confirmed(value) is not null ? "date"
        : value.Contains('@') ? "email"
        : value.TrimStart().StartsWith('$') || Regex.IsMatch(value, @"\d[.,]\d{2}$") ? "currency"
        : value.Trim().All(character => char.IsDigit(character) || character is ',' or '.' or '-' or ' ') ? "numeric"
        : "text";

    private static int ScoreOf(PageResult page, FieldPagePrior prior)
    {
        var text = page.Text ?? "";
        var words = WordsOn(page);
        return 2 * prior.Labels.Count(label => text.Contains(label, StringComparison.OrdinalIgnoreCase))
            + prior.Words.Count(words.Contains);
    }

    /// <summary>The indexes of the pages the prior points at: every page showing its evidence, or the first or last of them.</summary>
    private static List<int> Indexes(IReadOnlyList<PageResult> pages, FieldPagePrior prior)
    {
        var showing = Enumerable.Range(0, pages.Count).Where(index => ScoreOf(pages[index], prior) > 0).ToList();
        return prior.Occurrence switch
        {
            "first" => showing.Take(1).ToList(),
            "last" => showing.TakeLast(1).ToList(),
            _ => showing
        };
    }

    internal static IReadOnlyList<PageResult> PagesOfKind(IReadOnlyList<PageResult> pages, FieldPagePrior prior) =>
        [.. Indexes(pages, prior).Select(index => pages[index])];

    /// <summary>The pages the priors point at, the best supported first.</summary>
    internal static IReadOnlyList<int> Order(IReadOnlyList<PageResult> pages, IEnumerable<FieldPagePrior> priors)
    {
        var scores = new Dictionary<int, int>();
        foreach (var prior in priors)
            foreach (var index in Indexes(pages, prior))
                scores[index] = scores.GetValueOrDefault(index) + ScoreOf(pages[index], prior);
        return [.. scores.OrderByDescending(pair => pair.Value).ThenBy(pair => pair.Key).Select(pair => pair.Key)];
    }

    /// <summary>What the value's pages show, from (pages, value, value page) triples; null when nothing sets them apart.</summary>
    private static FieldPagePrior? LearnFrom(IReadOnlyList<(IReadOnlyList<PageResult> Pages, string Value, int Page)> found, string kind)
    {
        if (found.Count < 2)
            return null;
        var onValuePage = new Dictionary<string, int>(StringComparer.Ordinal);
        var elsewhere = new Dictionary<string, int>(StringComparer.Ordinal);
        var labels = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        foreach (var (pages, value, page) in found)
        {
            var own = WordsOn(pages[page]);
            foreach (var word in own)
                onValuePage[word] = onValuePage.GetValueOrDefault(word) + 1;
            foreach (var word in pages.Where((_, index) => index != page).SelectMany(WordsOn).Distinct().Where(word => !own.Contains(word)))
                elsewhere[word] = elsewhere.GetValueOrDefault(word) + 1;
            if (LabelBefore(pages[page], value) is { } label)
                labels[label] = labels.GetValueOrDefault(label) + 1;
        }
        var words = onValuePage
            .Where(pair => pair.Value * 2 >= found.Count && pair.Value >= 2 && pair.Value > 2 * elsewhere.GetValueOrDefault(pair.Key))
            .OrderByDescending(pair => pair.Value - elsewhere.GetValueOrDefault(pair.Key)).ThenBy(pair => pair.Key, StringComparer.Ordinal)
            .Take(MaximumWords).Select(pair => pair.Key).ToList();
        var kept = labels.Where(pair => pair.Value >= 2).OrderByDescending(pair => pair.Value).Select(pair => pair.Key).ToList();
        if (words.Count == 0 && kept.Count == 0)
            return null;
        var prior = new FieldPagePrior
        {
            Words = words,
            Labels = kept,
            Shapes = [.. found.Select(item => Shape(item.Value, kind)).Distinct().Order(StringComparer.Ordinal)],
            Examples = found.Count
        };
        // The value's page is the first (or last) page showing the evidence on four in five documents.
        int first = 0, last = 0;
        foreach (var (pages, _, page) in found)
        {
            var showing = Indexes(pages, prior);
            if (showing.Count > 0 && showing[0] == page) first++;
            if (showing.Count > 0 && showing[^1] == page) last++;
        }
        var occurrence = first * 5 >= found.Count * 4 ? "first" : last * 5 >= found.Count * 4 ? "last" : "any";
        return prior with { Occurrence = occurrence };
    }

    /// <summary>The pages a field's values read on, learned from every (pages, value) pair given.</summary>
    internal static FieldPagePrior? LearnKind(IReadOnlyList<(IReadOnlyList<PageResult> Pages, string Value)> examples, string kind) =>
        LearnFrom([.. examples
            .Select(example => (example.Pages, example.Value, Page: ValuePage(example.Pages, example.Value, null)))
            .Where(example => example.Page >= 0)], kind);

    /// <summary>
    /// Learns on the train slice and measures on the held-back long documents: the evidence
    /// order's first pages against head and tail's, within the pages one ask reads.
    /// </summary>
    internal static FieldPagePrior? Learn(IReadOnlyList<FieldPageExample> examples, string kind, string learnedAt)
    {
        var located = examples
            .Select(example => (Example: example, Page: ValuePage(example.Pages, example.Answer, example.CitedPage)))
            .Where(item => item.Page >= 0)
            .ToList();
        var prior = LearnFrom([.. located.Where(item => item.Example.Slice == LearningSlice.Train)
            .Select(item => (item.Example.Pages, item.Example.Answer, item.Page))], kind);
        if (prior is null)
            return null;
        int heldBack = 0, putRight = 0, turnedWrong = 0, bothRead = 0;
        foreach (var (example, page) in located.Where(item => item.Example.Slice != LearningSlice.Train
                     && item.Example.Pages.Count > LongDocumentPages))
        {
            heldBack++;
            var count = example.Pages.Count;
            var byEvidence = AskOrder(count, Order(example.Pages, [prior])).Take(ExtractionBudget.MaxScalarPages).Contains(page);
            var byHeadAndTail = AskOrder(count, []).Take(ExtractionBudget.MaxScalarPages).Contains(page);
            if (byEvidence && !byHeadAndTail) putRight++;
            else if (!byEvidence && byHeadAndTail) turnedWrong++;
            else if (byEvidence) bothRead++;
        }
        return Counted(prior, examples, learnedAt) with
        {
            HeldBack = heldBack, PutRight = putRight, TurnedWrong = turnedWrong, BothRead = bothRead
        };
    }

    /// <summary>The row for a field where nothing set its pages apart: its counts alone, never adopted.</summary>
    internal static FieldPagePrior NothingLearned(IReadOnlyList<FieldPageExample> examples, string kind, string learnedAt) =>
        Counted(new FieldPagePrior
        {
            Examples = examples.Count(example => example.Slice == LearningSlice.Train
                && ValuePage(example.Pages, example.Answer, example.CitedPage) >= 0),
            Shapes = [.. examples.Select(example => Shape(example.Answer, kind)).Distinct().Order(StringComparer.Ordinal)]
        }, examples, learnedAt);

    private static FieldPagePrior Counted(FieldPagePrior prior, IReadOnlyList<FieldPageExample> examples, string learnedAt) =>
        prior with
        {
            Answers = examples.Count,
            Cited = examples.Count(example => example.CitedPage is not null),
            LearnedAt = learnedAt
        };
}
