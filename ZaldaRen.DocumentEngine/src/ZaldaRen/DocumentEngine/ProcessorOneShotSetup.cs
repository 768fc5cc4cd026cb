using System.Text;

namespace ZaldaRen.DocumentEngine;

/// <summary>
/// Builds the design evidence for a processor whose own reader wrote nothing. A short
/// reply still has to become one Base schema and three starter rules, and it has to become them
/// quickly: the layout design call that writes them declares a 30-second slot
/// (<c>decisions.service.pool-joinable-ai-calls</c>).
/// </summary>
/// <remarks>
/// The evidence is the most orienting text the pages already carry: their short printed lines in
/// reading order, with a table body reduced to its column headings, so the prompt stays within
/// one slot rather than reading whole pages.
/// </remarks>
internal static class ProcessorOneShotSetup
{
    /// <summary>
    /// The assessment's measurement switch. When on, a processor that cannot run the
    /// least complicated model forces the one-shot evidence mode everywhere the engine gates it -
    /// design, layout, discovery, tune labels - so the four observable failure modes at n=8 can be
    /// toggled against their control on the same corpus (<c>scripts/qa/processor-n8-matrix.sh</c>).
    /// </summary>
    internal const string Switch = "ZALDAREN_LAB_CPU_ONESHOT_SETUP";

    /// <summary>How many documents the narrow design ask samples.</summary>
    internal const int MaxSamples = 3;

    /// <summary>One background batch is 64 lines; non-empty lines in reading order.</summary>
    internal const int SurveyBatch = 64;

    /// <summary>How many non-empty lines a compact survey header keeps, in reading order.</summary>
    private const int SurveyLines = 6;

    /// <summary>
    /// The leading part of the text a compact survey line keeps: the value starts
    /// within the first words of a line for the way these invoices print, and the schema's own
    /// pattern - resident either way - carries the rest.
    /// </summary>
    private const int SurveyLineChars = 48;

    /// <summary>Character ceiling for a compact survey header.</summary>
    private const int SurveyChars = 180;

    /// <summary>Words a label line keeps before it is prose, not a title.</summary>
    private const int MaxLineWords = 10;

    /// <summary>Characters a label line keeps before it is prose, not a title.</summary>
    private const int MaxLineChars = 60;

    /// <summary>Character ceiling for one document's compact evidence.</summary>
    private const int MaxDocumentChars = 1600;

    /// <summary>Floor for the one-shot evidence to be trusted.</summary>
    internal const int MinCatalogLabels = 3;

    /// <summary>Worst-case sampled window while evidence is thin.</summary>
    internal const int MaxWideSamples = 5;

    /// <summary>Whether the processor-only measurement switch is on.</summary>
    internal static bool Enabled()
        => IsOn(Environment.GetEnvironmentVariable(Switch));

    /// <summary>The switch's value reading: on unless it is explicitly off.</summary>
    internal static bool IsOn(string? value)
    {
        // A null or unset value is not "off", so the switch reads as on. Only "0", "off" or
        // "false" turn it off, ignoring case and surrounding spaces.
        var raw = value?.Trim().ToLowerInvariant();
        var off = raw is "0" or "off" or "false";
        return !off;
    }

    /// <summary>
    /// A header compacted for bounded survey transport: its first non-empty lines,
    /// each clipped, within the survey ceiling.
    /// </summary>
    internal static string SurveyHeader(string header)
    {
        // Transport clips the compact block at six lines, 180 characters, and 48 characters
        // per source line.
        var parts = new StringBuilder();
        // Blank lines are skipped before counting. For example, "\n  Invoice\n\nNo 12\n" keeps
        // "Invoice" and "No 12", at most six lines.
        foreach (var line in header.Split('\n').Select(line => line.Trim()).Where(line => line.Length > 0).Take(SurveyLines))
        {
            // Each line is clipped to its first 48 characters.
            var kept = line.Length <= SurveyLineChars ? line : line[..SurveyLineChars];
            // The first line is always taken. A later line is stopped if it, plus its newline,
            // would push the block past 180 characters. For example, 48+1+48+1+48+1+48 = 195, so a
            // fourth 48-character line is dropped.
            if (parts.Length > 0 && parts.Length + 1 + kept.Length > SurveyChars) break;
            if (parts.Length > 0) parts.Append('\n');
            parts.Append(kept);
        }
        // A header with no non-empty lines falls back to its raw prefix of up to 180 characters,
        // so the result is never longer than the ceiling.
        return parts.Length > 0
            ? parts.ToString()
            : header[..Math.Min(header.Length, SurveyChars)];
    }

    /// <summary>
    /// The compact class-phase evidence for a one-shot taxonomy prompt: one entry per
    /// document, its short printed lines in reading order without repeats, a table body replaced
    /// by one line naming its columns, and nothing past the per-document ceiling.
    /// </summary>
    internal static IReadOnlyList<string> Evidence(IReadOnlyList<IReadOnlyList<PageResult>> documents)
    {
        // Recurring label lines are mined across all documents once and shared by every document's
        // compaction.
        var labels = SetupLabelMiner.RecurringLabelLines(documents);
        return [
            .. documents.Select(pages => Compact(pages, labels)),
        ];
    }

    private static string Compact(IReadOnlyList<PageResult> pages, IReadOnlySet<SetupFieldKinds.PrintedLine> labels)
    {
        var kept = new List<string>();
        var seen = new HashSet<string>(StringComparer.Ordinal);
        var length = 0;
        bool Keep(string text)
        {
            // The +1 is the joining newline. The first line that would overflow 1600 characters
            // ends the whole document, rather than letting a shorter later line slip in.
            if (length + text.Length + 1 > MaxDocumentChars) return false;
            // A repeat costs nothing and reports success, so compaction continues.
            if (!seen.Add(text)) return true;
            kept.Add(text);
            length += text.Length + 1;
            return true;
        }
        foreach (var page in pages)
        {
            var lines = SetupFieldKinds.PrintedLines(page);
            // Pages without printed lines fall back to their raw text, filtered by the same
            // short-line rule.
            if (lines.Count == 0)
            {
                foreach (var line in page.Text.Split('\n'))
                {
                    var kept_ = Short(line);
                    if (kept_ is not null && !Keep(kept_)) return string.Join("\n", kept);
                }
            }
            else
            {
                var body = SetupTableColumns.BodyAndHeadings(lines, labels, true);
                var header = SetupTableHeader.Row(lines, labels);
                // pending is true when the heading row has fewer than two cells, or once the
                // heading row has been emitted. The columns line is then written at most once per
                // page.
                var pending = header.Count < 2;
                foreach (var line in lines)
                {
                    if (body.Contains(line))
                    {
                        // The first table body line is replaced by the columns line. Every other
                        // body line is dropped.
                        if (!pending && !Keep("TABLE COLUMNS: " + string.Join(" | ", header))) return string.Join("\n", kept);
                        pending = true;
                        continue;
                    }
                    var kept_ = Short(line.Text);
                    if (kept_ is not null && !Keep(kept_)) return string.Join("\n", kept);
                }
                // If no body line was seen but a usable heading row exists, the columns line is
                // appended after the page's lines.
                if (!pending && !Keep("TABLE COLUMNS: " + string.Join(" | ", header))) return string.Join("\n", kept);
            }
        }
        return string.Join("\n", kept);
    }

    /// <summary>
    /// The taxonomy plan for a processor whose one reply was measured unusable. The
    /// labels the engine already recognised prose-free are the evidence; this only names columns
    /// for them, so the catalog does not repeat per document and there is no field-record
    /// transport to clip.
    /// </summary>
    internal static SetupDesignPlan? CatalogPlan(string type, SetupSchemaLibrary.Family family, IReadOnlyList<string> texts, IReadOnlyList<IReadOnlyList<PageResult>> documents)
    {
        var candidates = SetupLabelMiner.Mine(documents, type);
        // Fewer than three mined labels yields no plan, and the caller cannot rely on catalog
        // evidence.
        if (candidates.Count < MinCatalogLabels) return null;
        // A label that names a standard role takes its columns; one the type's own words name
        // extends the list; everything else is which one a document mentioned, and a template
        // choice (finding 18) rather than a catalog one.
        var ids = new List<string>();
        foreach (var candidate in candidates)
        {
            var role = SetupLabelGuards.OwnWordsRole(type, family, candidate.Label);
            // Each role id is taken only once. A second label naming the same role, or a rejected
            // one, falls to "field" when it has a value-like shape or range, and to "skip"
            // otherwise.
            ids.Add(role is not null
                && !ids.Contains(role.Id)
                && SetupLabelGuards.Judge(type, family, role, candidate.Label) != SetupLabelGuards.Verdict.Reject
                ? role.Id
                : candidate.Range || candidate.Shape is "money" or "code" or "integer" or "date" or "percentage" ? "field" : "skip");
        }
        var plan = SetupDesignPlan.FromPick(type, family, candidates, new SetupDesignAnswers.Pick(family.Id, ids, []), texts, documents);
        // An empty set is passed, so nothing is excluded by index.
        plan.Decide(new HashSet<int>());
        // With fewer than two columns, the columns are taken from the most common table heading
        // row across documents. Ties go to the longer row, and rows are compared after folding.
        if (plan.Columns.Count >= 2) return plan;
        var labels = SetupLabelMiner.RecurringLabelLines(documents);
        var group = documents
            .Select(pages => pages.Select(SetupFieldKinds.PrintedLines).Select(lines => SetupTableHeader.Row(lines, labels)).FirstOrDefault(row => row.Count >= 2))
            .OfType<IReadOnlyList<string>>()
            .ToList()
            .GroupBy(row => string.Join("|", row.Select(SetupPrintedLabels.Fold)), StringComparer.Ordinal)
            .OrderByDescending(group => group.Count())
            .ThenByDescending(group => group.First().Count)
            .FirstOrDefault();
        // When no document has a heading row with at least two cells, the plan keeps its columns
        // as decided.
        if (group is not null)
        {
            plan.Columns.Clear();
            plan.Columns.AddRange(group.First());
        }
        return plan;
    }

    /// <summary>
    /// The documents one design ASK is shown on this cpu run: the first three while
    /// they carry more than three recognised labels, the first five otherwise.
    /// The second value reports whether the ask that produced the reply ran wide.
    /// </summary>
    internal static IReadOnlyList<string> AskEvidence(IReadOnlyList<IReadOnlyList<PageResult>> documents, string type, out bool widened)
    {
        var narrow = documents.Take(MaxSamples).ToArray();
        // Widening needs more than three documents and at most three labels in the first three.
        // For example, 7 documents with 2 labels widens to the first five. Exactly three documents
        // never widens.
        widened = documents.Count > MaxSamples && SetupLabelMiner.Mine(narrow, type).Count <= MinCatalogLabels;
        return Evidence(widened ? [.. documents.Take(MaxWideSamples)] : narrow);
    }

    /// <summary>Compacts one candidate line, or drops it when it cannot carry a label.</summary>
    private static string? Short(string line)
    {
        var kept = line.Trim();
        // Lines made only of punctuation or spaces carry no label.
        if (!kept.Any(char.IsLetterOrDigit)) return null;
        // More than ten words is treated as prose and dropped entirely, not clipped.
        if (kept.Split(' ', StringSplitOptions.RemoveEmptyEntries).Length > MaxLineWords) return null;
        return kept.Length > MaxLineChars ? kept[..MaxLineChars] : kept;
    }
}
