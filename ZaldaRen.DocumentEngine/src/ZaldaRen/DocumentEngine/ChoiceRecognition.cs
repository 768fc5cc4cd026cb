using System.Text.Json;
using System.Text.Json.Nodes;

namespace ZaldaRen.DocumentEngine;

/// <summary>Every one-of-N column a document declared, and which mark it used.</summary>
/// <remarks>
/// Choice is not hard-coded by field name. The engine reads the form and decides, document by document,
/// which fields are printed as a column of options, and where each option's box sits on each layout.
/// </remarks>
internal static class ChoiceRecognition
{
    /// <summary>How many documents of one declared column are needed before a mark is trusted as layout.</summary>
    internal const int MinimumEvidence = 2;

    /// <summary>The majority, as a fraction.</summary>
    internal const double Share = 2.0 / 3.0;

    /// <summary>Measures what one document gave one field: the captions around its answer, their boxes, and the mark.</summary>
    /// <remarks>
    /// <c>null</c> when there is no page or no answer (nothing to learn from). The group, boxes and mark are
    /// only filled in when the answer's caption sits in a cluster of at least two captions.
    /// </remarks>
    public static ChoiceObservation? Observe(DocumentResult document, FieldResult field, ChoicePage? page, bool confirmed)
    {
        // Only null checks on the arguments throw. A missing page or a blank answer returns null
        // rather than a failure, because there is nothing to measure.
        ArgumentNullException.ThrowIfNull(document);
        ArgumentNullException.ThrowIfNull(field);
        if (page is null || string.IsNullOrWhiteSpace(field.Value)) return null;

        // Captions found near the answer's text. Indexes into `captions` below are also indexes
        // into `found`, since both keep the same order.
        var found = page.Near([field.Value]);
        var captions = found.Select(caption => caption.Caption).ToArray();
        // Yields the index of the single best-matching caption, or null when none wins outright.
        var answered = CaptionMatch.Best(field.Value, captions);

        // Interleaved two-options-in-a-row forms: no single caption wins, but several tie for the answer.
        // Those are taken only when they all belong to the same cluster.
        if (answered is null)
        {
            var shared = Shared(field.Value, captions);
            if (shared is { Count: >= 2 })
            {
                // Ties are only accepted when every tied caption sits in the first tied caption's
                // cluster. Ties spread across clusters leave the answer unplaced.
                var together = ChoiceClusters.GroupOf(found, found[shared[0]]);
                if (shared.All(index => together.Contains(found[index])))
                    answered = shared[0];
            }
        }

        IReadOnlyList<string>? captionGroup = null;
        IReadOnlyList<OptionBox>? captionBoxes = null;
        bool? captionOneMark = null;
        if (answered is { } index)
        {
            var group = ChoiceClusters.GroupOf(found, found[index]);
            // A lone caption is not a column of options, so group, boxes and mark stay null and
            // the observation counts as unnamed.
            if (group.Count >= 2)
            {
                // Each member's box is measured where its caption was found and restated on the page's
                // frame; the column counts as one-mark when the ink inside the boxes reads as a single tick.
                captionGroup = group.Select(member => member.Caption).ToArray();
                captionBoxes = group.Select(member => OptionBox.Of(
                    member.Caption, member.Box, page.Image.Width, page.Image.Height)).ToArray();
                // The verdict is taken over the ink of all member boxes together. The observation
                // records only whether it came out as "one-mark".
                captionOneMark = CheckboxMarks.Decide(
                    group.Select(member => CheckboxMarks.InkInside(page.Image, member.Box)).ToArray()).Verdict == "one-mark";
            }
        }

        // The layout id may be null. Such observations still vote on the column but never
        // contribute boxes (see Layouts).
        return new ChoiceObservation(document.Id, document.DocumentType, field.Name, document.RecognisedLayoutId,
            field.Value!, confirmed, captionGroup, captionBoxes, captionOneMark);
    }

    /// <summary>Decides every (document type, field) column from its documents.</summary>
    public static IReadOnlyList<ChoiceGroup> Decide(IEnumerable<ChoiceObservation> observations)
    {
        ArgumentNullException.ThrowIfNull(observations);
        var groups = new List<ChoiceGroup>();
        // Type and field are folded through CaptionMatch.Key, so spellings that fold alike merge
        // into one column.
        var columns = observations.GroupBy(observation => (Fold(observation.DocumentType), Fold(observation.Field)));
        foreach (var column in columns)
        {
            // One voice per document: `observations` can repeat a document, and only the column — never a
            // document — may speak. Confirmed wins.
            var voices = column
                .GroupBy(observation => observation.DocumentId)
                .Select(document => document.OrderByDescending(observation => observation.Confirmed).First())
                .ToArray();
            // DecideField may decline a column, and then nothing is added for it.
            var group = DecideField(voices);
            if (group is not null) groups.Add(group);
        }
        return groups;
    }

    /// <summary>
    /// Decides the columns of this sample, keeping the inherited columns wherever this sample says nothing
    /// that speaks against them.
    /// </summary>
    /// <param name="observations">This sample's column voices.</param>
    /// <param name="inherited">The columns already decided earlier.</param>
    public static IReadOnlyList<ChoiceGroup> Decide(IEnumerable<ChoiceObservation> observations, IReadOnlyList<ChoiceGroup> inherited)
    {
        ArgumentNullException.ThrowIfNull(inherited);
        // Materialized because the list is read twice: once by Decide and again per inherited
        // column below.
        var voices = observations.ToList();
        var decided = Decide(voices).ToList();
        foreach (var old in inherited)
        {
            var key = (Fold(old.DocumentType), Fold(old.Field));
            var at = decided.FindIndex(group => (Fold(group.DocumentType), Fold(group.Field)) == key);
            if (at >= 0)
            {
                // Evidence only ever accumulates: this sample's layouts win wherever it decided one, and the
                // inherited layouts still stand wherever this sample named none.
                var local = decided[at];
                // This sample's layouts come first. An inherited layout is appended only when this
                // sample has no entry for that layout id.
                decided[at] = local with
                {
                    Layouts = local.Layouts.Concat(old.Layouts.Where(layout => local.On(layout.LayoutId) is null)).ToArray()
                };
                continue;
            }

            // The same one-voice-per-document rule as Decide applies, with a confirmed observation
            // preferred over an unconfirmed one.
            var such = voices.Where(observation => (Fold(observation.DocumentType), Fold(observation.Field)) == key)
                .GroupBy(observation => observation.DocumentId)
                .Select(document => document.OrderByDescending(observation => observation.Confirmed).First())
                .ToArray();
            // The names are inverted relative to meaning: `vocal` counts confirmed answers with no
            // group, which are the ones that speak against the column.
            var vocal = such.Count(voice => voice.Confirmed && voice.Group is null);  // confirmed answers with no option group
            var silent = such.Count(voice => voice.Confirmed && voice.Group is not null); // confirmed answers with one

            // The inherited column stays unless confirmed answers off the option group outnumber those on it.
            if (vocal == 0 || vocal < silent) decided.Add(old);
        }
        return decided;
    }

    /// <summary>Decides one column, or declines: a single confirmed answer proves nothing about geometry.</summary>
    private static ChoiceGroup? DecideField(IReadOnlyList<ChoiceObservation> voices)
    {
        // Voices without a group still count in `voices.Count`, so they dilute the majority check.
        var named = voices.Where(voice => voice.Group is not null).ToArray();
        var complete = voices.Count(voice => voice.Confirmed && voice.Group is null);
        // A null OneMark is not counted against the column; only an explicit false is.
        var oneMark = named.Count(voice => voice.OneMark != false);
        // Example with 3 voices: 2 named pass the evidence check (2 >= 2) and the share check (2
        // >= 2/3 of 3). The last test declines when confirmed group-less answers are at least as
        // many as confirmed named ones, and always declines when at least one is present.
        if (named.Length < MinimumEvidence
            || named.Length < Share * voices.Count
            || oneMark < Share * named.Length
            || complete >= Math.Max(1, named.Count(voice => voice.Confirmed)))
            return null;

        // The common set: the captions more than half of the groups share (matched tolerantly), each
        // written the way it was most often printed.
        var options = named.SelectMany(voice => voice.Group!.Select(CaptionMatch.Key)).Distinct()
            .Where(option => named.Count(voice => voice.Group!.Select(CaptionMatch.Key).Contains(option)) * 2 > named.Length)
            .Select(option => named.SelectMany(voice => voice.Group!).Where(caption => CaptionMatch.Key(caption) == option)
                .GroupBy(caption => caption, StringComparer.Ordinal).OrderByDescending(printed => printed.Count()).First().Key)
            .ToArray();
        // The same 0.6 threshold as Shared applies. Two thirds of the named answers must match one
        // of the common options.
        var confirmed = named.Count(voice => options.Any(option => CaptionMatch.Score(voice.Answer, option) >= 0.6));
        if (options.Length < 2 || confirmed < Share * named.Length) return null;

        // Type and field are taken as the first named voice spelled them. The evidence count is
        // the number of named voices.
        return new ChoiceGroup(named[0].DocumentType, named[0].Field, options, Layouts(named, options), named.Length);
    }

    /// <summary>
    /// Each layout's own mark placement, for every layout whose confirmed voices put the column on the picture.
    /// </summary>
    private static IReadOnlyList<LayoutBoxes> Layouts(IReadOnlyList<ChoiceObservation> named, IReadOnlyList<string> options)
        => named.Where(voice => voice.Confirmed && voice.LayoutId is not null && voice.Boxes is not null)
            .GroupBy(voice => voice.LayoutId!)
            .Select(layout => new LayoutBoxes(layout.Key, OnOptions(layout.Last().Boxes!, options), layout.Count()))
            .Where(layout => layout.Boxes.Count >= 2)
            .ToArray();

    /// <summary>One layout's print, re-read for the commonly named options.</summary>
    private static IReadOnlyList<OptionBox> OnOptions(IReadOnlyList<OptionBox> boxes, IReadOnlyList<string> options)
        => options.Select(option => (option, printed: CaptionMatch.Best(option, boxes.Select(box => box.Option).ToArray())))
            .Where(item => item.printed is not null)
            .Select(item => boxes[item.printed!.Value] with { Option = item.option })
            .ToArray();

    private static string Fold(string text) => CaptionMatch.Key(text);

    /// <summary>
    /// The indexes of the captions that tie for the best score against an answer, when at least two
    /// captions match it at all.
    /// </summary>
    private static List<int>? Shared(string answer, IReadOnlyList<string> captions)
    {
        // Captions scoring below 0.6 do not count as matching at all.
        var scored = captions.Select((caption, index) => (score: CaptionMatch.Score(answer, caption), index))
            .Where(item => item.score >= 0.6).ToList();
        if (scored.Count < 2) return null;
        var top = scored.Max(item => item.score);
        // The 1e-9 tolerance treats floating-point near-equal scores as ties.
        return scored.Where(item => item.score >= top - 1e-9).Select(item => item.index).ToList();
    }
}
