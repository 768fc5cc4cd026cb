using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;

namespace ZaldaRen.DocumentEngine;

/// <summary>The layout field reader – Microsoft DocQA decoded on the ORIGINAL page, whose printed meaning GLiNER cannot see once OCR has replaced it.</summary>
internal static class LayoutFieldReader
{
    internal const string PackId = "layout-field-reader";
    internal const string MissingPackStatus = "layout field reader not used: runtime pack layout-field-reader is not installed";

    /// <summary>
    /// Set once by the first report, so the missing-pack message is logged only once per process
    /// however many jobs ask.
    /// </summary>
    static int _missingReported;

    internal static void ReportMissingPack()
    {
        if (Interlocked.Exchange(ref _missingReported, 1) == 0)
        {
            EngineLog.Write($"Layout field reader is on, but its runtime pack {EngineLogTerm.Word(PackId)} is not installed; GLiNER reads every field until it is.");
        }
    }

    // Ships ON (EngineHostDefaults).
    internal const bool EnabledByDefault = true;
    internal const string EnabledVariable = "ZALDAREN_LAYOUT_FIELD_READER";

    /// <summary>
    /// Only the exact values "1" and "0" override; unset, empty or any other text falls back to the
    /// host default.
    /// </summary>
    internal static bool IsEnabled =>
        Environment.GetEnvironmentVariable(EnabledVariable) switch
        {
            "1" => true,
            "0" => false,
            _ => EngineHostDefaults.ReadsLayoutFields,
        };

    // Identifiers from the model's own publication metadata.
    internal const string Model = "dravobex/layoutlm-document-reader";
    /// <summary>
    /// Compared verbatim against what the reader reports in ValidateResult; a reader built from any
    /// other revision, export or file hash is rejected.
    /// </summary>
    internal const string Revision = "v1docqa-synthetic-17500-2026-10-16";
    internal const string Export = "onnx-opset17-dynamic-int8";
    internal const string ModelSha256 = "953827554f648fe32227aa0ed39c59b34f98de7ba4ebcd90661f2427c902d33d";
    internal const string ModelFileName = "model.int8.onnx";
    // One identity for the evidence log AND the step ledger's spend ledger.
    internal const string ReaderIdentity = Model + "@" + Revision + ":" + Export;

    // Names shown to the user and written to the audit trail. Readers upgrade silently, and this field's
    // provenance must say which one produced what the user is shown.
    internal const string EngineModel = "Selmetec Extract 3.1 (ONNX int8)";
    internal const string Source = "Selmetec Extract 3.1 · confirm this initial reading";
    internal const string SourceBefore31 = "LayoutLM document reader · confirm this initial reading";
    internal const string ProposalEvidence = "Selmetec Extract 3.1 proposal · not operator confirmed";

    // OCR's own maximum token width. Never widen it.
    internal const int MaxWordCharacters = 200;
    /// <summary>
    /// Pages past this count are not sent, so answers for them cannot come back and those fields
    /// fall back to other readers.
    /// </summary>
    internal const int MaxPages = 64;
    internal const int MaxFields = 128;
    internal const int MaxSpansPerField = 10;
    /// <summary>
    /// Probabilities within 0.001 of the best span in a group are treated as equal, so that group
    /// is ordered by page and first word instead.
    /// </summary>
    internal const double TieBand = 0.001;

    /// <summary>
    /// Digits only, such as 3/14/2024 or 03-14-24; month-name dates are found by
    /// FieldValueInterpreter instead.
    /// </summary>
    private static readonly Regex PrintedDate = new(@"\b\d{1,2}[/-]\d{1,2}[/-]\d{2,4}\b", RegexOptions.CultureInvariant);

    internal static string Question(FieldSchema field) => $"What is the {field.Name.Trim()}?";

    /// <summary>OCR words on the original page, in the model's 0–1000 grid, plus how to map an answer back to source words.</summary>
    internal static (LayoutQaRequest Request, IReadOnlyDictionary<int, int[]> WordIndexes) BuildRequest(
        IReadOnlyList<PageResult> pages,
        IReadOnlyList<FieldSchema> fields)
    {
        var qaPages = new List<LayoutQaPage>();
        var wordIndexes = new Dictionary<int, int[]>();
        foreach (var page in pages)
        {
            if (qaPages.Count >= MaxPages)
            {
                break;
            }
            // A repeated page number is sent once, and the first occurrence wins, matching the
            // First() lookup in Select.
            if (wordIndexes.ContainsKey(page.Number))
            {
                continue;
            }
            (double extentX, double extentY) = PageSize(page);
            var words = new List<LayoutQaWord>();
            var indexes = new List<int>();
            // Indexes record each sent word's position in page.Words, because skipped words make
            // the model's word numbers differ from the source list.
            for (int i = 0; i < page.Words.Count; i++)
            {
                OcrWord word = page.Words[i];
                // No trustworthy page size → no coordinates at all, and the page is sent without words.
                if (extentX <= 0 || extentY <= 0 || string.IsNullOrWhiteSpace(word.Text) || word.Text.Length > MaxWordCharacters || word.Box.Width < 0 || word.Box.Height < 0)
                {
                    continue;
                }
                // Boxes become x0,y0,x1,y1 on the 0–1000 grid; on a 2000-pixel-wide page a word at
                // x=500, width 100 gives 250 and 300.
                words.Add(new LayoutQaWord(word.Text, new[] { Grid(word.Box.X, extentX), Grid(word.Box.Y, extentY), Grid(word.Box.X + word.Box.Width, extentX), Grid(word.Box.Y + word.Box.Height, extentY) }));
                indexes.Add(i);
            }
            qaPages.Add(new LayoutQaPage(page.Number, words));
            // Stored even when no words survive, so a span on such a page fails the length check
            // rather than the page lookup.
            wordIndexes[page.Number] = [.. indexes];
        }
        var qaFields = fields.Take(MaxFields).Select(f => new LayoutQaField(f.Name, Question(f))).ToArray();
        return (new LayoutQaRequest(qaPages, qaFields, null), wordIndexes);
    }

    private static (double X, double Y) PageSize(PageResult page)
    {
        if (page.PixelWidth > 0 && page.PixelHeight > 0)
        {
            return (page.PixelWidth, page.PixelHeight);
        }
        // Without pixel size the page is taken to end at its furthest word edge; no words gives
        // (0, 0), so nothing is sent.
        return page.Words.Count == 0 ? (0, 0) : (page.Words.Max(w => w.Box.X + w.Box.Width), page.Words.Max(w => w.Box.Y + w.Box.Height));
    }

    /// <summary>
    /// Truncates toward zero and clamps, so boxes past the extent or at negative positions still
    /// land in 0–1000.
    /// </summary>
    internal static int Grid(int value, double extent) => Math.Clamp((int)(1000d * value / extent), 0, 1000);

    // ── Contract validation ──────────────────────────────────────────────────

    internal static void ValidateResult(LayoutQaResult result, LayoutQaRequest request, int threads, string device = "cpu")
    {
        // The expected hash comes from the request's model when one is set, so a relocated model
        // is checked against its own file hash.
        if (result.Model != Model || result.Revision != Revision || result.Export != Export || result.ModelSha256 != (request.Model?.Sha256 ?? ModelSha256)
            || result.Device != device || result.Threads != threads || !double.IsFinite(result.LoadMilliseconds) || result.LoadMilliseconds < 0
            || !double.IsFinite(result.ExtractionMilliseconds) || result.ExtractionMilliseconds < 0 || result.Answers is null
            || !request.Fields.Select(f => f.Name).ToHashSet(StringComparer.Ordinal).SetEquals(result.Answers.Keys))
        {
            throw new InvalidDataException("The layout field reader returned a different reader or field set.");
        }
        var pageLengths = request.Pages.ToDictionary(p => p.Number, p => p.Words.Count);
        foreach (var spans in result.Answers.Values)
        {
            if (spans is null || spans.Count > MaxSpansPerField)
            {
                throw new InvalidDataException("Incomplete layout reader answer.");
            }
            // Word positions are checked against the words sent for that page, so they index the
            // page's word-index array safely.
            if (spans.Any(span => span is null || !pageLengths.TryGetValue(span.Page, out var length) || span.FirstWord < 0 || span.LastWord < span.FirstWord || span.LastWord >= length || !double.IsFinite(span.Probability) || span.Probability is < 0 or > 1))
            {
                throw new InvalidDataException("The layout field reader returned a span outside the words it was sent.");
            }
        }
    }

    // ── Use stays conditional ────────────────────────────────────────────────

    internal sealed record Selection(string Field, string? Value, double Probability, int? Page);

    /// <summary>A proposal, confirmed by nothing. Accepted only when the VERBATIM words read as a member of the
    /// field's own kind; a read in the field's expected format is preferred over the first such read.</summary>
    internal static IReadOnlyList<Selection> Select(
        IReadOnlyList<PageResult> pages,
        IReadOnlyList<FieldSchema> fields,
        LayoutQaResult result,
        IReadOnlyDictionary<int, int[]> wordIndexes)
    {
        // Duplicate page numbers resolve to the first page, the same one BuildRequest sent.
        var byNumber = pages.GroupBy(p => p.Number).ToDictionary(g => g.Key, g => g.First());
        return fields.Select(field =>
        {
            var candidates = result.Answers.GetValueOrDefault(field.Name) ?? [];
            Selection? unconfirmed = null;
            foreach (var span in InReadingOrder(candidates))
            {
                if (!byNumber.TryGetValue(span.Page, out PageResult? page) || !wordIndexes.TryGetValue(span.Page, out int[]? indexes))
                {
                    continue;
                }
                // The range end is exclusive, hence LastWord + 1, so a one-word span yields one
                // index.
                string? value = Verbatim(page, indexes[span.FirstWord..(span.LastWord + 1)]);
                if (value is null)
                {
                    continue;
                }
                // Date completion runs before narrowing, so a month-name date the span cut short
                // can be widened from its line first.
                value = Narrow(WholeDate(value, field.Kind, page, indexes[span.FirstWord], indexes[span.LastWord]), field.Kind);
                // Export-quantized confidences can tie; document order is then the only defensible tie-break.
                if (!FastScalarSelector.OfKind(field, value))
                {
                    continue;
                }
                // Rounded to four places so equal reads report the same confidence.
                var selection = new Selection(field.Name, value, Math.Round(span.Probability, 4), page.Number);
                if (DocumentPipeline.MatchesExpectedFormat(value, field))
                {
                    return selection;
                }
                unconfirmed ??= selection;
            }
            // No acceptable span yields a null value with probability 0 and no page, not a missing
            // entry.
            return unconfirmed ?? new Selection(field.Name, null, 0, null);
        }).ToArray();
    }

    // Probability descending; spans within the tie band by page, then first word: deterministic for any input order.
    internal static IEnumerable<LayoutQaSpan> InReadingOrder(IEnumerable<LayoutQaSpan> spans)
    {
        var ordered = spans.OrderByDescending(s => s.Probability).ThenBy(s => s.Page).ThenBy(s => s.FirstWord).ToList();
        var group = new List<LayoutQaSpan>();
        foreach (LayoutQaSpan span in ordered)
        {
            // Groups are anchored on their first, highest span; a chain of small drops only stays
            // together while within 0.001 of that anchor.
            if (group.Count > 0 && group[0].Probability - span.Probability > TieBand)
            {
                foreach (LayoutQaSpan inOrder in group.OrderBy(s => s.Page).ThenBy(s => s.FirstWord))
                {
                    yield return inOrder;
                }
                group.Clear();
            }
            group.Add(span);
        }
        foreach (LayoutQaSpan inOrder in group.OrderBy(s => s.Page).ThenBy(s => s.FirstWord))
        {
            yield return inOrder;
        }
    }

    // The answer is the SOURCE TEXT of the selected words, contiguous and in order — never regenerated, rounded,
    // normalized, or generated. An overlap is not repaired (repair would be regeneration) and no words fuse.
    internal static string? Verbatim(PageResult page, IReadOnlyList<int> wordIndexes) =>
        Verbatim(page, wordIndexes, WordOffsets(page));

    internal static string? Verbatim(PageResult page, IReadOnlyList<int> wordIndexes, (int Start, int End)?[] offsets)
    {
        if (wordIndexes.Count == 0)
        {
            return null;
        }
        var lines = new List<(int Line, int Start, int End)>();
        foreach (int index in wordIndexes)
        {
            // Any word lacking a found offset in its line text discards the whole answer instead
            // of leaving a gap.
            if (index < 0 || index >= offsets.Length || offsets[index] is not { } range)
            {
                return null;
            }
            int line = page.Words[index].LineIndex;
            if (lines.Count > 0 && lines[^1].Line == line)
            {
                // Words on one line must advance; a word starting before the previous one ends
                // makes the answer null.
                if (range.Start < lines[^1].End)
                {
                    return null;
                }
                // Joining by the line's own text keeps the original spacing between the words.
                lines[^1] = lines[^1] with { End = range.End };
            }
            else if (lines.Any(p => p.Line == line))
            {
                return null;
            }
            else
            {
                lines.Add((line, range.Start, range.End));
            }
        }
        // Each line contributes its substring from first word start to last word end; lines are
        // joined with newlines.
        string value = string.Join("\n", lines.Select(p => { string text = page.Lines[p.Line].Text; return text[p.Start..p.End]; }));
        return string.IsNullOrWhiteSpace(value) ? null : value;
    }

    internal static (int Start, int End)?[] WordOffsets(PageResult page)
    {
        var offsets = new (int Start, int End)?[page.Words.Count];
        var lineCursor = new Dictionary<int, int>();
        for (int i = 0; i < page.Words.Count; i++)
        {
            OcrWord word = page.Words[i];
            if (word.LineIndex < 0 || word.LineIndex >= page.Lines.Count || string.IsNullOrEmpty(word.Text))
            {
                continue;
            }
            string text = page.Lines[word.LineIndex].Text ?? "";
            // Each search starts after the previous match on that line, so a repeated word such as
            // "1" maps to its own occurrence.
            int position = lineCursor.GetValueOrDefault(word.LineIndex);
            int start = text.IndexOf(word.Text, position, StringComparison.Ordinal);
            if (start < 0)
            {
                continue;
            }
            offsets[i] = (start, start + word.Text.Length);
            lineCursor[word.LineIndex] = start + word.Text.Length;
        }
        return offsets;
    }

    // proposed <= supported: never outer whitespace or loose punctuation, still an honest verbatim answer.
    internal static string Narrow(string value, string? kind)
    {
        // A value the interpreter already accepts for this kind is returned unchanged.
        if (kind is null || FieldValueInterpreter.Interpret(kind, value).Status == "valid")
        {
            return value;
        }
        if (kind.Equals("date", StringComparison.OrdinalIgnoreCase))
        {
            var numeric = PrintedDate.Matches(value);
            // Exactly one numeric date is cut out; zero or several leave the choice to the
            // month-name search.
            if (numeric.Count == 1)
            {
                return numeric[0].Value;
            }
            // The selected words can carry pre-date prose of their own; a proposal that spans one would fail
            // here and be discarded whole. FieldValueInterpreter extends over a month name and is verbatim.
            IReadOnlyList<(int Start, int End)> named = FieldValueInterpreter.MonthNameDatesIn(value);
            // With several candidates or none, the value is returned whole and is left for the
            // kind check in Select to judge.
            return numeric.Count == 0 && named.Count == 1 ? value[named[0].Start..named[0].End] : value;
        }
        var token = FastScalarSelector.ToPrintedAmount(new FastScalarCandidate(value, 0, value.Length, 0), kind);
        return FastScalarSelector.WithPrintedSign(token, value, kind).Text;
    }

    // Whole-date completion from printed identity the model did not say: an intermediate token-list has lost those glyphs.
    private static string WholeDate(string value, string? kind, PageResult page, int firstWord, int lastWord)
    {
        // Only single-line date answers are widened; multi-line ones are left as read.
        if (kind is null || !kind.Equals("date", StringComparison.OrdinalIgnoreCase) || value.Contains('\n') || firstWord < 0 || lastWord >= page.Words.Count)
        {
            return value;
        }
        int line = page.Words[firstWord].LineIndex;
        if (line != page.Words[lastWord].LineIndex || line < 0 || line >= page.Lines.Count)
        {
            return value;
        }
        string text = page.Lines[line].Text ?? "";
        int start = text.IndexOf(value, StringComparison.Ordinal);
        // The value must occur exactly once on the line, otherwise its position is ambiguous and
        // it is left unchanged.
        if (start < 0 || text.IndexOf(value, start + 1, StringComparison.Ordinal) >= 0)
        {
            return value;
        }
        return FieldValueInterpreter.WholeMonthNameDate(text, start, start + value.Length) is var (first, end) ? text[first..end] : value;
    }
}
