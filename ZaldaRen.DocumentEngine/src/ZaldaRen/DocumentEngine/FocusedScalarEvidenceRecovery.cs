/*
 * Recovers line-level evidence for scalar fields whose values came from local document evidence
 * but are not yet tied to any OCR line. PlanReads finds each such field's printed label and builds
 * an answer strip beneath and beside it. Readings of a strip are merged into the page by
 * RetainRecoveryEvidence or ApplyBoxedReading, which append lines and re-index their words so that
 * word LineIndex values still point at the right line. ApplySupportedAnswer accepts an answer only
 * when it appears on exactly one confident line inside the strip. ApplyPublishedMaps can then
 * clear review when a layout map built from several examples returns the same value.
 */
using System.Text.RegularExpressions;

namespace ZaldaRen.DocumentEngine;

internal static class FocusedScalarEvidenceRecovery
{
    /// <summary>
    /// A null EvidenceLineIndexes counts as empty, because `?.Count &gt; 0` is false on null; the
    /// source is matched by prefix, so any local-evidence variant qualifies.
    /// </summary>
    internal static bool NeedsEvidence(FieldResult field)
        => !field.Verified && field.LookupEvidence == null && field.NeedsReview &&
           !string.IsNullOrWhiteSpace(field.Value) && field.ValidationStatus == "valid" &&
           field.Source.StartsWith("Local document evidence", StringComparison.Ordinal) &&
           !(field.EvidenceLineIndexes?.Count > 0);

    internal static IReadOnlyList<FieldResult> ApplyPublishedMaps(string layoutId, PageResult firstPage, DocumentTypeSchema schema,
        IReadOnlyList<FieldResult> fields, IReadOnlyList<LayoutFieldMap> maps)
    {
        return fields.Select(field =>
        {
            // This check needs the exact closer-reading source and evidence on the first page,
            // because the map is only answered against firstPage.
            if (field.Verified || field.LookupEvidence != null || !field.NeedsReview ||
                field.ValidationStatus != "valid" || field.Source != "Local document evidence · closer reading" ||
                field.EvidencePageNumber != firstPage.Number || field.EvidenceLineIndexes is not { Count: > 0 })
                return field;
            var fieldSchemas = schema.Fields.Where(f => f.Name == field.Name && f.ReadText && !f.ReadBarcode &&
                !f.Kind.Equals("line-items", StringComparison.OrdinalIgnoreCase)).ToArray();
            var fieldMaps = maps.Where(m => m.LayoutId == layoutId && m.FieldName.Equals(field.Name, StringComparison.OrdinalIgnoreCase)).ToArray();
            // Any ambiguity (zero or several text schemas, zero or several maps) or a map built
            // from fewer than two examples leaves the field untouched.
            if (fieldSchemas.Length != 1 || fieldMaps.Length != 1 || fieldMaps[0].BuiltFromExamples < 2) return field;
            var mapped = LayoutFieldMapper.Answer(fieldMaps[0], fieldSchemas[0], firstPage);
            // The map must agree on the exact value and must not itself need review; the field
            // then keeps its Value and takes the map's confidence, source and evidence lines.
            if (mapped == null || mapped.NeedsReview || mapped.Value != field.Value)
            {
                return field;
            }
            return field with
            {
                Confidence = mapped.Confidence,
                NeedsReview = false,
                Source = mapped.Source,
                ValidationStatus = mapped.ValidationStatus,
                ValidationMessage = mapped.ValidationMessage,
                CanonicalValue = mapped.CanonicalValue,
                EvidenceLineIndexes = mapped.EvidenceLineIndexes
            };
        }).ToArray();
    }

    internal static PageResult RetainRecoveryEvidence(PageResult page, OcrPageResult reading, IReadOnlyList<FieldResult> fields, OcrBox? candidateRegion = null)
    {
        // Computed once, so fields are judged against the original list, not the lines added
        // during the loop.
        var missing = fields.Where(NeedsEvidence).ToArray();
        var lines = page.Lines.ToList();
        var words = page.Words.ToList();
        for (var index = 0; index < reading.Lines.Count; index++)
        {
            var line = reading.Lines[index];
            var geometryIsWithinPage = Inside(line, new OcrBox(0, 0, page.PixelWidth, page.PixelHeight));
            // A line is kept only if its confidence is in [0.9, 1] and it lies on the page. It
            // must also equal a missing field's value or label, or sit inside candidateRegion when
            // some field is missing. It is skipped if an already kept line has the same trimmed
            // text and overlaps it by more than half.
            if (!double.IsFinite(line.Confidence) || line.Confidence < 0.9 || line.Confidence > 1 ||
                !geometryIsWithinPage ||
                (!missing.Any(f => line.Text.Trim() == f.Value.Trim() || MatchesLabel(line.Text, Label(f.Name))) &&
                 (missing.Length == 0 || candidateRegion == null || !Inside(line, candidateRegion))) ||
                lines.Any(l => l.Text.Trim() == line.Text.Trim() && SameLocation(l, line))) continue;
            var destination = lines.Count;
            lines.Add(line);
            words.AddRange(reading.Words.Where(w => w.LineIndex == index).Select(w => w with { LineIndex = destination }));
        }
        // Text is rebuilt from all lines so it stays in step with Lines, and the OCR times are
        // summed.
        return page with { Lines = lines, Words = words, Text = string.Join("\n", lines.Select(l => l.Text)),
            OcrElapsedMilliseconds = page.OcrElapsedMilliseconds + reading.ElapsedMilliseconds };
    }

    internal static (PageResult Page, FieldResult? Field) ApplyBoxedReading(Plan plan, OcrPageResult reading, FieldSchema schema)
    {
        // Strips whitespace and accepts only digit runs joined by single hyphens: "12 34-56" gives
        // "123456", while "12--34" or "A12" give "".
        string Digits(string value)
        {
            var value_ = new string(value.Where(c => !char.IsWhiteSpace(c)).ToArray());
            return System.Text.RegularExpressions.Regex.IsMatch(value_, "^[0-9]+(?:-[0-9]+)*$")
                ? value_.Replace("-", "", StringComparison.Ordinal) : "";
        }
        // Only text or identifier fields that are still open qualify, and the reading must hold
        // exactly one line; otherwise the page comes back unchanged.
        if ((!schema.Kind.Equals("text", StringComparison.OrdinalIgnoreCase) &&
             !schema.Kind.Equals("identifier", StringComparison.OrdinalIgnoreCase))
            || plan.Field.Verified || plan.Field.LookupEvidence != null || !plan.Field.NeedsReview
            || (plan.Field.EvidenceLineIndexes is { Count: > 0 }) || reading.Lines.Count != 1) return (plan.Page, null);
        var line = reading.Lines[0];
        // Only the range is checked here; the 0.9 floor is applied later by ApplySupportedAnswer
        // or by the NeedsReview rule below.
        if (!Inside(line, plan.Region) || !double.IsFinite(line.Confidence) || line.Confidence < 0 || line.Confidence > 1)
            return (plan.Page, null);
        // offset is the line count before concatenation, which is the index the single read line
        // takes in the merged page.
        var offset = plan.Page.Lines.Count;
        var page = plan.Page with
        {
            Lines = plan.Page.Lines.Concat(reading.Lines).ToArray(),
            Words = plan.Page.Words.Concat(reading.Words.Where(w => w.LineIndex == 0).Select(w => w with { LineIndex = offset })).ToArray(),
            Text = string.Join("\n", plan.Page.Lines.Concat(reading.Lines).Select(l => l.Text)),
            OcrElapsedMilliseconds = plan.Page.OcrElapsedMilliseconds + reading.ElapsedMilliseconds
        };
        // If this text also appears on an existing page line, there are two matches and
        // ApplySupportedAnswer returns null, although the merged page is still returned.
        var recovered = ApplySupportedAnswer(plan with { Page = page }, line.Text, schema);
        var digits = Digits(line.Text);
        // With "1234-5678" read and "12345678" stored, both give "12345678". The stored value is
        // kept and anchored to the new line, replacing any answer from the step above.
        if (digits.Length >= 4 && digits == Digits(plan.Field.Value) &&
            DocumentPipeline.ApplyExpectedFormat(FieldValueInterpreter.Interpret(plan.Field.FieldKind ?? "text", plan.Field.Value), plan.Field.Value, schema).Status == "valid")
        {
            recovered = plan.Field with
            {
                EvidencePageNumber = page.Number,
                EvidenceLineIndexes = new[] { offset },
                Confidence = Math.Min(0.94, line.Confidence),
                NeedsReview = line.Confidence < 0.9 || !plan.ExactLabel,
                Source = "Local document evidence · closer reading"
            };
        }
        return (page, recovered);
    }

    internal static FieldResult? ApplySupportedAnswer(Plan plan, string answer, FieldSchema? schema = null)
    {
        if (plan.Field.Verified || plan.Field.LookupEvidence != null || !plan.Field.NeedsReview || (plan.Field.EvidenceLineIndexes is { Count: > 0 }) || string.IsNullOrWhiteSpace(answer)) return null;
        var value = answer.Trim();
        // Recovery may take only the label's answer, never the label itself; a label
        // like “Signature:” is still the label.
        if (IsOwnLabel(value, plan.Field.Name)) return null;
        // Matching uses exact trimmed text over every line of the page, and the match must be
        // unique so the evidence index is unambiguous.
        var matches = plan.Page.Lines.Select((line, index) => (line, index))
            .Where(m => m.line.Text.Trim() == value).ToArray();
        if (matches.Length != 1 || !Inside(matches[0].line, plan.Region) || !double.IsFinite(matches[0].line.Confidence) || matches[0].line.Confidence < .9) return null;
        // A closer reading can only fill a scalar from an evidence-backed answer.
        var interpreted = FieldValueInterpreter.Interpret(plan.Field.FieldKind ?? "text", value);
        // Without a schema, only the field kind's interpretation decides validity.
        if (schema is not null) interpreted = DocumentPipeline.ApplyExpectedFormat(interpreted, value, schema);
        if (interpreted.Status != "valid") return null;
        // A different value is still filled in but stays in review with a warning; the same value
        // under an exact label clears review.
        return plan.Field with
        {
            Value = value,
            CanonicalValue = interpreted.CanonicalValue,
            ValidationStatus = interpreted.Status,
            ValidationMessage = value == plan.Field.Value.Trim() ? interpreted.Message
                : "Closer reading found a different value. Please check it.",
            Confidence = Math.Min(.94, matches[0].line.Confidence),
            NeedsReview = value != plan.Field.Value.Trim() || !plan.ExactLabel,
            EvidencePageNumber = plan.Page.Number,
            EvidenceLineIndexes = new[] { matches[0].index },
            Source = "Local document evidence · closer reading"
        };
    }

    /// <summary>
    /// Each page line is tried as an answer; Any stops at the first one that would be accepted.
    /// </summary>
    internal static bool AnyAnswerCanBeSupported(Plan plan, FieldSchema schema)
        => plan.Page.Lines.Any(line => ApplySupportedAnswer(plan, line.Text, schema) != null);

    private static bool IsOwnLabel(string text, string fieldName)
    {
        var name = Label(fieldName);
        var printed = Label(text);
        // Names shorter than two characters are never treated as the label; the one-error test
        // applies only to names of six or more.
        return name.Length >= 2 &&
               (MatchesLabel(text, name) || OneLabelCharacterError(printed, name));
    }

    internal static IReadOnlyList<Plan> PlanReads(IReadOnlyList<PageResult> pages, IReadOnlyList<FieldResult> fields)
    {
        var candidates = new List<Plan>();
        foreach (var field in fields.Where(NeedsEvidence))
        {
            var name = Label(field.Name);
            // Names that normalise to fewer than two characters, and the document type, are never
            // planned.
            if (name.Length < 2 || name == "documenttype") continue;
            // Exact label matches on any page win, and one-character-error matches are used only
            // when none exist; either way exactly one labelled line must remain.
            var labels = pages.SelectMany(p => p.Lines.Where(l => MatchesLabel(l.Text, name) && l.Polygon.Count >= 4).Select(l => (Page: p, Line: l)))
                .ToArray();
            var exactLabel = labels.Length != 0;
            if (!exactLabel)
                labels = pages.SelectMany(p => p.Lines.Where(l => OneLabelCharacterError(Label(l.Text), name) && l.Polygon.Count >= 4).Select(l => (Page: p, Line: l)))
                    .ToArray();
            if (labels.Length != 1) continue;
            var (page, line) = labels[0];
            if (page.PixelWidth <= 0 || page.PixelHeight <= 0 || string.IsNullOrEmpty(page.PreviewPath)) continue;
            var left = line.Polygon.Min(p => p.X);
            var top = line.Polygon.Min(p => p.Y);
            var bottom = line.Polygon.Max(p => p.Y);
            if (left < 0 || top < 0 || bottom >= page.PixelHeight || left >= page.PixelWidth) continue;
            // With label left 50, top 100, bottom 120 on a 2000-pixel-high page, rowHeight is 20
            // and the strip is (30, 80, width − 30, 200). Here height is min(1920, max(100, 200)).
            var rowHeight = Math.Max(4, bottom - top);
            var margin = Math.Max(0, top - rowHeight);
            var marginLeft = Math.Max(0, left - rowHeight);
            var height = Math.Min(page.PixelHeight - margin, Math.Max(rowHeight * 5, page.PixelHeight / 10));
            candidates.Add(new Plan(page, field, new OcrBox(marginLeft, margin, page.PixelWidth - marginLeft, height), exactLabel));
            // At most two plans are produced per call.
            if (candidates.Count == 2) break;
        }
        return candidates;
    }

    /// <summary>
    /// The strings must have equal length and differ in exactly one position; "invoicedate" against
    /// "invoicedata" matches.
    /// </summary>
    private static bool OneLabelCharacterError(string printed, string name)
        => name.Length >= 6 && printed.Length == name.Length &&
           printed.Zip(name).Count(pair => pair.First != pair.Second) == 1;

    private static string Label(string text)
    {
        // A trailing acronym is dropped only if it equals the word initials: "Purchase Order (PO)"
        // becomes "Purchase Order", but "Order (PO)" is kept as written.
        var match = Regex.Match(text.Trim(), @"^(?<label>.+?)\s*\((?<initials>[A-Z]{2,8})\)$");
        if (match.Success)
        {
            var initials = string.Concat(Regex.Matches(match.Groups["label"].Value, @"[\p{L}\p{Nd}]+")
                .Select(static word => char.ToUpperInvariant(word.Value[0])));
            if (initials == match.Groups["initials"].Value) text = match.Groups["label"].Value;
        }
        // FormD splits accented letters so that combining marks fall outside the word pattern and
        // vanish when the words are joined: "Réf." gives "ref".
        var words = Regex.Matches(text.Normalize(System.Text.NormalizationForm.FormD), @"[\p{L}\p{Nd}]+")
            .Select(static m => m.Value.ToLowerInvariant()).ToArray();
        // "PO No." becomes "ponumber"; a lone "No" stays "no".
        if (words.Length > 1 && words[^1] == "no") words[^1] = "number";
        return string.Concat(words);
    }

    private static bool MatchesLabel(string printed, string name)
    {
        var label = Label(printed);
        if (label == name) return true;
        return name switch
        {
            "vendor" => label is "vendorshipfrom",
            "duedate" => label is "due",
            "tax" => label is "esttax" or "estimatedtax",
            "ponumber" => label is "pono",
            "reportnumber" => label is "reportno",
            _ => false
        };
    }
    private static OcrBox Box(OcrLine line) => new(line.Polygon.Min(p => p.X), line.Polygon.Min(p => p.Y),
        line.Polygon.Max(p => p.X) - line.Polygon.Min(p => p.X), line.Polygon.Max(p => p.Y) - line.Polygon.Min(p => p.Y));

    /// <summary>
    /// Two 100×20 boxes offset horizontally by 30 overlap by 70×20 = 1400, which is more than half
    /// of 2000, so they count as one observation.
    /// </summary>
    private static bool SameLocation(OcrLine first, OcrLine second)
    {
        if (first.Polygon.Count < 4 || second.Polygon.Count < 4) return false;
        var a = Box(first); var b = Box(second);
        var width = Math.Max(0, Math.Min(a.X + a.Width, b.X + b.Width) - Math.Max(a.X, b.X));
        var height = Math.Max(0, Math.Min(a.Y + a.Height, b.Y + b.Height) - Math.Max(a.Y, b.Y));
        // Identical text at unrelated positions is a legitimate repeated value,
        // not the same observation appearing in an overlapping offset crop.
        return (double)width * height > .5 * Math.Max((double)a.Width * a.Height, (double)b.Width * b.Height);
    }

    /// <summary>
    /// The sums are widened to long so that large coordinates cannot overflow the right and bottom
    /// edge checks.
    /// </summary>
    private static bool Inside(OcrLine line, OcrBox region)
    {
        // A boxed retry may search one labelled field's answer strip, but only
        // observations that lie entirely within that strip can become evidence.
        if (line.Polygon.Count < 4) return false;
        var box = Box(line);
        return box.Width > 0 && box.Height > 0 && box.X >= region.X && box.Y >= region.Y
            && (long)box.X + box.Width <= (long)region.X + region.Width
            && (long)box.Y + box.Height <= (long)region.Y + region.Height;
    }

    /// <summary>
    /// ExactLabel is false when the label was found only through a one-character mismatch, which
    /// keeps any recovered field in review.
    /// </summary>
    internal sealed record Plan(PageResult Page, FieldResult Field, OcrBox Region, bool ExactLabel = true);
}
