using System.Text.Json.Serialization;

namespace ZaldaRen.DocumentEngine;

/// <summary>One choice group's recognisable form, as document intelligence holds it. <paramref name="Options"/>
/// are options exactly as the document shows them; <paramref name="Layouts"/> maps every layout a document
/// arrived in to the boxes beside those options.</summary>
internal sealed record ChoiceGroup(
    string DocumentType,
    string Field,
    IReadOnlyList<string> Options,
    IReadOnlyList<LayoutBoxes> Layouts,
    int Evidence)
{
    /// <summary>The boxes this group holds for <paramref name="layoutId"/>; null when there is no layout id
    /// or the group has not seen the layout.</summary>
    public LayoutBoxes? On(string? layoutId) =>
        layoutId is null ? null : Layouts.FirstOrDefault(layout => layout.LayoutId == layoutId);
}

/// <summary>The evidence a choice group holds for one layout: its boxes as fractions of the page and the
/// number of distinct documents that have confirmed the layout.</summary>
internal sealed record LayoutBoxes(string LayoutId, IReadOnlyList<OptionBox> Boxes, int Confirmations);

/// <summary>A box as a fraction of the page it sits on: x over the page's width and y over its height from
/// the top left, size of the box's edge over the page's width, so a detection on a read at another
/// resolution lines up the same.</summary>
internal sealed record OptionBox(string Option, double X, double Y, double Size, bool Round = false, bool Typed = false)
{
    /// <summary>The box on a page read <paramref name="width"/> pixels wide and <paramref name="height"/>
    /// pixels tall: x and the edge over the page's width, y over its height.</summary>
    public static OptionBox Of(string option, MarkBox box, int width, int height) =>
        new(option, box.X / (double)width, box.Y / (double)height, box.Size / (double)width,
            box.Round, box.Typed);

    /// <summary>
    /// The edge is never shorter than 4 pixels, so a very small fraction still gives a usable box.
    /// For example, Size 0.002 on a 1000-pixel-wide page rounds to 2 pixels and is raised to 4.
    /// </summary>
    public MarkBox On(int width, int height) =>
        new((int)Math.Round(X * width), (int)Math.Round(Y * height),
            Math.Max(4, (int)Math.Round(Size * width)), Round, Typed);

    /// <summary>Typed indicators keep their shape on the evidence trail; plain boxes are not repeated
    /// there.</summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public bool Typed { get; init; } = Typed;
}

/// <summary>A choice group whose reading needs a reader: the field it fills, the page and reading it came
/// from, and the page image when there is one.</summary>
internal sealed record UnsureChoice(
    int FieldIndex,
    string DocumentType,
    PageResult Page,
    ChoiceReading Reading,
    string? ImagePath)
{
    /// <summary>The question ready to send a reader: the option boxes framed tight and each option paired
    /// with its own box.</summary>
    public ChoiceQuestion Question(string field)
    {
        // Boxes and Options are indexed together, so each option is paired with its own box. Min
        // and Max throw when Boxes is empty, so this method expects a reading with at least one
        // box.
        var boxes = Reading.Boxes;
        var left = boxes.Min(box => box.X);
        var top = boxes.Min(box => box.Y);

        // The frame runs from the smallest left and top edges to the largest right and bottom
        // edges. For example, boxes at (10,20,size 5) and (40,60,size 5) give a frame at (10,20)
        // that is 35 wide and 45 tall.
        return new(DocumentType, field,
            Reading.Options.Select((option, index) =>
                new ChoiceQuestionOption(option, new OcrBox(boxes[index].X, boxes[index].Y, boxes[index].Size, boxes[index].Size))).ToArray(),
            new OcrBox(left, top,
                boxes.Max(box => box.X + box.Size) - left,
                boxes.Max(box => box.Y + box.Size) - top),
            Page.Number,
            ImagePath);
    }
}

/// <summary>Reads every checkbox group on a document the engine just recognised.</summary>
internal static class ChoiceFieldStep
{
    public const string Source = "Checked box";

    /// <summary>The source of a document's choice fields that a reader confirmed: the normal source of a
    /// field a reader was asked and answered, kept apart from the rules' own so which of the two built a
    /// field stays visible on the field and in the results.</summary>
    public const string JudgedSource = "Checked box, judged";

    /// <summary>The confidence a choice field stops at when no page gave a reading of its options, or when
    /// the chosen option asks for an entry. Below the review floor, so the reader sees the field either
    /// way.</summary>
    internal const double UnfoundCeiling = 0.5;

    /// <summary>The confidence a judged mark lands on when the chosen option asks for the learner's entry:
    /// review-visible by the same floor an unfound choice falls to.</summary>
    internal const double WriteInCeiling = 0.5;

    /// <summary>Reads each unverified field that a choice group of the document's type names, collecting
    /// readings that need review into <paramref name="unsure"/>. The document comes back unchanged when no
    /// field was read.</summary>
    public static DocumentResult Apply(DocumentResult document, IReadOnlyList<ChoiceGroup> groups, Func<PageResult, ChoicePage?> open, ICollection<UnsureChoice>? unsure = null)
    {
        ArgumentNullException.ThrowIfNull(document);
        ArgumentNullException.ThrowIfNull(groups);

        // Document types and field names are compared through CaptionMatch.Key on both sides, so a
        // group matches a document regardless of any difference that Key removes.
        var type = CaptionMatch.Key(document.DocumentType);
        var applicable = groups.Where(group => CaptionMatch.Key(group.DocumentType) == type).ToArray();
        if (applicable.Length == 0)
        {
            return document;
        }

        var fields = document.Fields.ToList();
        var changed = false;
        for (var i = 0; i < fields.Count; i++)
        {
            var field = fields[i];
            var group = applicable.FirstOrDefault(candidate => CaptionMatch.Key(candidate.Field) == CaptionMatch.Key(field.Name));
            // Fields a person has already verified are never read again, so a human decision is
            // never overwritten by the automatic reading.
            if (group is null || field.Verified)
            {
                continue;
            }

            fields[i] = ReadField(document, field, i, group, open, unsure);
            changed = true;
        }

        // The same document instance comes back when no field was read, which lets a caller tell
        // by reference whether anything changed.
        return changed ? document with { Fields = fields } : document;
    }

    private static FieldResult ReadField(DocumentResult document, FieldResult field, int fieldIndex, ChoiceGroup group, Func<PageResult, ChoicePage?> open, ICollection<UnsureChoice>? unsure)
    {
        // Pages are tried starting with the field's current evidence page, then the rest in page
        // order; the first page that yields a reading decides the field, so later pages are never
        // read once one succeeds.
        foreach (var page in document.Pages.OrderBy(page => page.Number != field.EvidencePageNumber).ThenBy(page => page.Number))
        {
            var read = open(page);
            if (read is null)
            {
                continue;
            }

            var reading = ChoiceReader.Read(group, read, document.RecognisedLayoutId);
            if (reading is null)
            {
                continue;
            }

            var answer = Answer(field, page.Number, reading);
            // An option that asks for an entry is capped and held for review but never added to
            // the unsure list, because a reader picking a box would not supply the written entry.
            if (reading.Marks.Marked is { } entryAt && AsksForEntry(page, reading.Lines[entryAt], reading.Options))
            {
                return answer with { Confidence = Math.Min(answer.Confidence, UnfoundCeiling), NeedsReview = true };
            }

            if (answer.NeedsReview && unsure is not null)
            {
                unsure.Add(new UnsureChoice(fieldIndex, document.DocumentType, page, reading, read.ImagePath));
            }

            return answer;
        }

        // No page gave a reading of the options: the field keeps its value but is held for review, never a
        // silently wrong value.
        return field with { Confidence = Math.Min(field.Confidence, UnfoundCeiling), NeedsReview = true };
    }

    /// <summary>True when a caption line of the chosen option, or the line just after them unless it starts
    /// with another option's caption, asks the learner to enter something.</summary>
    internal static bool AsksForEntry(
        PageResult page,
        IReadOnlyList<int> captionLines,
        IReadOnlyList<string> options)
    {
        if (captionLines.Count == 0)
        {
            return false;
        }

        // Options whose key comes out empty are dropped, since an empty caption would make every
        // line look as if it started with an option.
        var captions = options.Select(CaptionMatch.Key).Where(key => key.Length > 0).ToArray();
        // The line after the last caption line is also checked, since an instruction to enter
        // something often sits just below the option's caption; Distinct keeps a line from being
        // tested twice.
        foreach (var line in captionLines.Append(captionLines.Max() + 1).Distinct())
        {
            if (line < 0 || line >= page.Lines.Count)
            {
                continue;
            }

            // Padding with spaces lets whole-word tests such as " enter " match at the start or
            // end of the line without matching inside a longer word.
            var key = " " + CaptionMatch.Key(page.Lines[line].Text) + " ";
            // Caption lines are always tested, but the extra following line counts only when it
            // does not begin with another option's caption, so the next option's own text cannot
            // mark this one as asking for an entry.
            if (captionLines.Contains(line) || !captions.Any(option => key.StartsWith(" " + option + " ", StringComparison.Ordinal)))
            {
                if (key.Contains(" enter ", StringComparison.Ordinal))
                {
                    return true;
                }
            }
        }

        return false;
    }

    /// <summary>The field once a reader has judged a question's boxes to mark <paramref name="option"/>: the
    /// option's box and caption lines become its evidence. Null when the option is not among the choice's:
    /// a judgement that names anything else found nothing to judge.</summary>
    internal static FieldResult? Judged(FieldResult answer, UnsureChoice choice, string? option)
    {
        ArgumentNullException.ThrowIfNull(answer);
        ArgumentNullException.ThrowIfNull(choice);

        var reading = choice.Reading;
        var marked = -1;
        // Options are matched ordinally and the first equal option wins, so a judgement has to
        // name an option exactly as the document shows it; a null option leaves marked at -1 and
        // the method returns null.
        for (var index = 0; option is not null && index < reading.Options.Count && marked < 0; index++)
        {
            if (string.Equals(reading.Options[index], option, StringComparison.Ordinal))
            {
                marked = index;
            }
        }

        if (marked < 0)
        {
            return null;
        }

        var box = reading.Boxes[marked];

        // Whether the learner is asked to write beside the chosen option.
        var entry = AsksForEntry(choice.Page, reading.Lines[marked], reading.Options);

        // A confirmed mark clears the 0.85 review floor unless its option asks for an entry.
        return answer with
        {
            Value = reading.Options[marked],
            CanonicalValue = reading.Options[marked],
            ValidationStatus = "valid",
            ValidationMessage = null,
            Confidence = entry ? ChoiceFieldStep.WriteInCeiling : 0.85,
            NeedsReview = entry,
            Source = JudgedSource,
            EvidencePageNumber = choice.Page.Number,
            EvidenceLineIndexes = reading.Lines[marked],
            MarkEvidence = new OcrBox(box.X, box.Y, box.Size, box.Size)
        };
    }

    internal static FieldResult Answer(FieldResult field, int pageNumber, ChoiceReading reading)
    {
        // When nothing is marked, the value becomes an empty string and CanonicalValue becomes
        // null, and the status is "empty" whatever the confidence.
        var value = reading.Option ?? "";
        var marked = reading.Marks.Marked ?? -1;
        var box = marked >= 0 ? reading.Boxes[marked] : null;
        var confidence = reading.Marks.Confidence;
        return field with
        {
            Value = value,
            CanonicalValue = value.Length == 0 ? null : value,
            ValidationStatus = value.Length == 0 ? "empty" : confidence >= CheckboxMarks.Sure ? "valid" : "warning",
            ValidationMessage = null,
            Confidence = confidence,
            NeedsReview = confidence < CheckboxMarks.Sure,
            Source = Source,
            EvidencePageNumber = pageNumber,
            EvidenceLineIndexes = marked < 0 ? Array.Empty<int>() : reading.Lines[marked],
            MarkEvidence = box is null ? null : new OcrBox(box.X, box.Y, box.Size, box.Size),
            ReaderCheck = field.ReaderCheck ?? field.Value,
            ReaderEvidence = null,
            ConfidenceBasis = null,
            PeerEvidence = null,
            LearnedScalarRouteUse = null,
            InstructionRead = null
        };
    }
}
