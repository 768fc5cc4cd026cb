/*
 * Validates scalar reading recipes and runs them against one OCR page to produce a single text
 * answer that can be traced back to the page. A recipe has up to four branches. Each branch
 * selects text from page regions, optionally placed relative to a unique anchor line, then applies
 * a chain of string operations and joins its output sources. Every character carries an origin
 * (line index, offset), so the answer and every trace step can be reported as spans over the OCR
 * lines. Execute validates first, runs every branch, and answers only when exactly one branch is
 * accepted. Evidence and PromptEvidence give a normalised, hashed view of the page geometry, and
 * static regex and page-bounds caches are shared across calls.
 */
using System.Globalization;
using System.Collections.Concurrent;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using System.Security.Cryptography;

namespace ZaldaRen.DocumentEngine;

/// <summary>Executes adjudicated scalar recipes strictly on bounded, model-free OCR evidence.</summary>
internal static class ScalarRecipeExecutor
{
    internal const int Version = 2;
    internal const int RepairVersion = 3;
    /// <summary>
    /// Caps the length of both the find and the replacement strings of a replace operation.
    /// </summary>
    private const int MaximumReplace = 8;
    /// <summary>
    /// Character limit for any Text built here, and the upper bound on operation Start and Length.
    /// </summary>
    private const int MaximumText = 16 * 1024;
    /// <summary>
    /// When a regex cache reaches this size it is emptied completely rather than trimmed.
    /// </summary>
    private const int RegexCacheLimit = 8192;
    /// <summary>
    /// Minimum recipe version that accepts the shape and keep operations.
    /// </summary>
    internal const int NormaliseVersion = 4;
    /// <summary>
    /// Slot characters in a shape pattern: DigitSlot takes one digit and LetterSlot takes one
    /// letter; every other pattern character is copied literally.
    /// </summary>
    internal const char DigitSlot = '#';
    internal const char LetterSlot = '@';
    private const int MaximumShape = 64;
    /// <summary>
    /// Checks the recipe's structure and limits without touching any page, and throws
    /// InvalidDataException with a short code on the first violation. Execute calls it first, so a
    /// recipe that fails here produces no branch results.
    /// </summary>
    internal static void Validate(ScalarReadingRecipe recipe)
    {
        if (recipe.Version is < 1 or > 4 || recipe.Branches == null || recipe.Branches.Count is < 1 or > 4)
            throw new InvalidDataException("unsupported-recipe"); var ids = new HashSet<string>(StringComparer.Ordinal);
        foreach (var branch in recipe.Branches)
        {
            // The separator may be empty or up to four characters, each being whitespace, comma,
            // hyphen, period or slash.
            if (branch == null || !Name(branch.Id) || !ids.Add(branch.Id) || branch.Sources == null || branch.Sources.Count is < 1 or > 4 ||
                branch.Output == null || branch.Output.Count is < 1 or > 4 || branch.Separator == null || branch.Separator.Length > 4 ||
                branch.Separator.Any(c => !char.IsWhiteSpace(c) && c is not ',' and not '-' and not '.' and not '/')) throw new InvalidDataException("invalid-branch");
            // Source ids only need to be unique within their own branch.
            var sources = new HashSet<string>(StringComparer.Ordinal);
            foreach (var source in branch.Sources)
            {
                if (source == null || !Name(source.Id) || !sources.Add(source.Id) || source.Selection is not ("block" or "rows" or "anchor-tail") || source.Operations == null || source.Operations.Count > 12) throw new InvalidDataException("invalid-source");
                // With an anchor, Region holds offsets from the anchor line's top-left corner, so
                // coordinates from -1 to 1 are allowed. Without an anchor it is an absolute page
                // fraction from 0 to 1.
                Box(source.Region, source.Anchor != null);
                if (source.Anchor != null)
                {
                    if (string.IsNullOrWhiteSpace(source.Anchor) || source.Anchor.Length > 160 || source.AnchorRegion == null) throw new InvalidDataException("invalid-anchor");
                    Box(source.AnchorRegion, false);
                }
                else if (source.AnchorRegion != null || source.Selection == "anchor-tail") throw new InvalidDataException("missing-anchor");
                foreach (var operation in source.Operations)
                {
                    if (operation == null || operation.Text?.Length > 512 || operation.End?.Length > 160 || operation.Start < 0 || operation.Length < 0 || operation.Start > MaximumText || operation.Length > MaximumText) throw new InvalidDataException("invalid-operation");
                    switch (operation.Kind)
                    {
                        // Capture compiles the pattern, turning pattern errors into
                        // invalid-capture-pattern, and the pattern must define a group named
                        // value.
                        case "capture": if (!Capture(operation.Text).GetGroupNames().Contains("value", StringComparer.Ordinal)) throw new InvalidDataException("missing-value-capture"); break;
                        case "between" or "before" or "after": if (string.IsNullOrEmpty(operation.Text) || operation.Kind == "between" && string.IsNullOrEmpty(operation.End)) throw new InvalidDataException("missing-delimiter"); break;
                        // Replace needs version 3 or later, and Start is used as a flag: 1 means
                        // the match must sit beside a digit.
                        case "replace": if (recipe.Version < 3 || string.IsNullOrEmpty(operation.Text) || operation.Text.Length > MaximumReplace || string.IsNullOrEmpty(operation.End) || operation.End.Length > MaximumReplace || operation.Start is not (0 or 1) || operation.Length != 0) throw new InvalidDataException("invalid-replace"); break;
                        case "reformat": if (recipe.Version < 3 || operation.Text is not ("date" or "money" or "magnitude") || operation.End != null || operation.Start != 0 || operation.Length != 0) throw new InvalidDataException("invalid-reformat"); break;
                        case "shape" or "keep": ValidateNormalise(recipe.Version, operation); break;
                        // These kinds need no checks here; token ranges are checked against the
                        // actual text in Transform.
                        case "tokens" or "slice" or "trim" or "trim-left" or "trim-right": break;
                        default: throw new InvalidDataException("unsupported-operation");
                    }
                }
            }
            // Output may only name sources of this branch, and none of them twice.
            if (branch.Output.Any(id => !sources.Contains(id)) || branch.Output.Distinct().Count() != branch.Output.Count) throw new InvalidDataException("invalid-output");
            if (branch.AbsenceMarker != null)
            {
                // An absence-marker branch must be a single source with no operations, a single
                // output and an empty separator, so the joined text is exactly the selected OCR
                // text.
                if (recipe.Version < 2 || string.IsNullOrWhiteSpace(branch.AbsenceMarker) || branch.AbsenceMarker.Length > 160 || branch.Sources.Count != 1 || branch.Output.Count != 1 || branch.Sources[0].Operations.Count != 0 || branch.Separator != "") throw new InvalidDataException("invalid-absence-marker");
            }
            // Contains and DoesNotContain require a GuardSource, and a GuardSource must be one of
            // the branch's sources with at least one non-blank condition.
            if (branch.GuardSource == null) { if (branch.Contains != null || branch.DoesNotContain != null) throw new InvalidDataException("missing-guard-source"); }
            else if (!sources.Contains(branch.GuardSource) || string.IsNullOrWhiteSpace(branch.Contains) && string.IsNullOrWhiteSpace(branch.DoesNotContain) || branch.Contains?.Length > 160 || branch.DoesNotContain?.Length > 160) throw new InvalidDataException("invalid-guard");
        }
    }
    /// <summary>
    /// Runs every branch independently. A branch that throws InvalidDataException is recorded as a
    /// decline and skipped. Other listed exceptions, such as a regex timeout, abort the whole run
    /// through the outer catch. The result carries the value and its spans only when exactly one
    /// branch was accepted, and it always carries the trace.
    /// </summary>
    internal static ScalarRecipeResult Execute(ScalarReadingRecipe recipe, PageResult page)
    {
        var trace = new List<ScalarRecipeTrace>();
        try
        {
            Validate(recipe);
            if (page.PixelWidth <= 0 || page.PixelHeight <= 0 || page.Lines.Count > 4096) throw new InvalidDataException("missing-or-excessive-page-geometry");
            var accepted = new List<(string Branch, Text Text, IReadOnlyList<ScalarRecipeSpan> AbsenceSpans)>();
            foreach (var branch in recipe.Branches)
            {
                // Holds the id of the source currently being extracted, so a decline trace names
                // the source that failed.
                string active = "";
                try
                {
                    var selected = new Dictionary<string, Text>(StringComparer.Ordinal);
                    var support = new List<ScalarRecipeSpan>();
                    // Local helper that records which source is active and forwards Select's
                    // region diagnostics into the trace.
                    Text Extract(ScalarRecipeSource source) { active = source.Id; return Select(source, page, (step, region, lines) => trace.Add(new ScalarRecipeTrace(branch.Id, source.Id, step, "") { SelectionRegion = region, MatchingLines = lines })); }
                    if (branch.GuardSource != null)
                    {
                        // The guard is tested on the raw selection, before any operations. The
                        // same source is selected again in the loop below, where its operations
                        // are applied.
                        var guard = Extract(branch.Sources.Single(s => s.Id == branch.GuardSource));
                        trace.Add(Trace(branch.Id, branch.GuardSource, "guard", guard));
                        // Both tests ignore case; for example, Contains "total" passes on a guard
                        // reading "TOTAL DUE".
                        if (branch.Contains != null && !guard.Value.Contains(branch.Contains, StringComparison.OrdinalIgnoreCase) || branch.DoesNotContain != null && guard.Value.Contains(branch.DoesNotContain, StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("guard-not-matched");
                        support.AddRange(Spans(guard.Origins)); support.AddRange(guard.Support);
                    }
                    foreach (var source in branch.Sources)
                    {
                        var t = Extract(source);
                        trace.Add(Trace(branch.Id, source.Id, "select", t));
                        foreach (var operation in source.Operations) { t = Transform(t, operation); trace.Add(Trace(branch.Id, source.Id, operation.Kind, t)); }
                        selected.Add(source.Id, t);
                    }
                    // Each output component must be non-blank and must keep at least one real
                    // origin. A value made only of shape literals or separators has none and is
                    // declined.
                    if (branch.Output.Any(id => string.IsNullOrWhiteSpace(selected[id].Value) || !selected[id].Origins.Any(origin => origin != null))) throw new InvalidDataException("empty-output-component");
                    var joined = Join(branch.Output.Select(id => selected[id]), branch.Separator);
                    if (string.IsNullOrWhiteSpace(joined.Value)) throw new InvalidDataException("empty-output");
                    if (branch.AbsenceMarker != null)
                    {
                        // The joined text must equal the marker after trimming, ignoring case. The
                        // answer value then becomes empty, and the matched text is reported as
                        // AbsenceSpans.
                        if (!string.Equals(joined.Value.Trim(), branch.AbsenceMarker.Trim(), StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("absence-marker-not-matched");
                        var absenceSpans = Spans(joined.Origins);
                        trace.Add(Trace(branch.Id, branch.Output[0], "absence-marker", joined));
                        accepted.Add((branch.Id, new Text("", Array.Empty<Origin>()) { Support = joined.Support.Concat(support).Distinct().ToArray() }, absenceSpans));
                    }
                    else accepted.Add((branch.Id, joined with { Support = joined.Support.Concat(support).Distinct().ToArray() }, Array.Empty<ScalarRecipeSpan>()));
                }
                catch (InvalidDataException exception) { trace.Add(new ScalarRecipeTrace(branch.Id, active, "decline", "", exception.Message)); }
            }
            // Zero accepted branches gives no-applicable-answer, and two or more give
            // ambiguous-branches.
            if (accepted.Count != 1) return new ScalarRecipeResult(null, null, Array.Empty<ScalarRecipeSpan>(), trace, accepted.Count == 0 ? "no-applicable-answer" : "ambiguous-branches");
            var answer = accepted[0];
            return new ScalarRecipeResult(answer.Text.Value, answer.Branch, Spans(answer.Text.Origins), trace, null) { ContextSpans = answer.Text.Support, AbsenceSpans = answer.AbsenceSpans, Disposition = answer.AbsenceSpans.Count > 0 ? "source-backed-absence" : "source-text" };
        }
        catch (Exception exception) when (exception is InvalidDataException or ArgumentException or NotSupportedException or RegexMatchTimeoutException) { return new ScalarRecipeResult(null, null, Array.Empty<ScalarRecipeSpan>(), trace, "invalid-recipe-or-source: " + exception.Message); }
    }
    private static ScalarRecipeTrace Trace(string branch, string source, string step, Text text) => new(branch, source, step, text.Value) { Spans = Spans(text.Origins), ContextSpans = text.Support };
    /// <summary>
    /// Merges per-character origins into spans, growing the last span while the next origin is on
    /// the same line and directly follows it. Origins (3,5),(3,6),(4,0) give spans (3,5,2) and
    /// (4,0,1). Null origins are skipped without breaking a run, so (3,5), null, (3,6) still yields
    /// (3,5,2).
    /// </summary>
    private static IReadOnlyList<ScalarRecipeSpan> Spans(IReadOnlyList<Origin> origins)
    {
        var result = new List<ScalarRecipeSpan>();
        foreach (var origin in origins)
        {
            if (origin is null) continue;
            if (result.Count > 0 && result[^1].LineIndex == origin.Line && result[^1].Start + result[^1].Length == origin.Offset) result[^1] = result[^1] with { Length = result[^1].Length + 1 }; else result.Add(new(origin.Line, origin.Offset, 1));
        }
        return result;
    }
    /// <summary>
    /// Rejects pages without dimensions, with more than 4096 lines or with more than 60000
    /// characters in total. It divides each polygon point by the page width or height to get
    /// fractions, then hashes a JSON form of the version, dimensions and lines with SHA-256 as a
    /// hex snapshot id. Any change to the serialised shape or property names changes the hash.
    /// </summary>
    internal static ScalarRecipePageEvidence Evidence(PageResult page)
    {
        if (page.PixelWidth <= 0 || page.PixelHeight <= 0 || page.Lines.Count > 4096 || page.Lines.Sum(line => checked((long)line.Text.Length)) > 60000)
            throw new InvalidDataException("Recipe OCR geometry exceeds its training budget or lacks dimensions.");
        var lines = page.Lines.Select((line, index) => new ScalarRecipeLineEvidence(index, line.Text,
            line.Polygon.Select(p => new ScalarRecipePosition((double)p.X / page.PixelWidth, (double)p.Y / page.PixelHeight)).ToArray())).ToArray();
        var hash = Convert.ToHexString(SHA256.HashData(System.Text.Json.JsonSerializer.SerializeToUtf8Bytes(new { version = 2, width = page.PixelWidth, height = page.PixelHeight, lines })));
        return new(hash, page.PixelWidth, page.PixelHeight, lines);
    }
    /// <summary>
    /// Each line's box is rounded outward to six decimals: floor for left and top, ceiling for
    /// right and bottom. The box therefore still contains the polygon; for example, a left of
    /// 0.1234567 becomes 0.123456. A line without points gets an empty box.
    /// </summary>
    internal static object PromptEvidence(PageResult page)
    {
        var evidence = Evidence(page);
        return new
        {
            snapshotSHA256 = evidence.Snapshot,
            pageWidth = evidence.Width,
            pageHeight = evidence.Height,
            geometry = "normalized [left,top,right,bottom]; empty box means unavailable geometry",
            lines = evidence.Lines.Select(line => new { index = line.Index, text = line.Text, box = line.Polygon.Count == 0 ? Array.Empty<double>() : new[] { Math.Floor(line.Polygon.Min(p => p.X) * 1000000) / 1000000, Math.Floor(line.Polygon.Min(p => p.Y) * 1000000) / 1000000, Math.Ceiling(line.Polygon.Max(p => p.X) * 1000000) / 1000000, Math.Ceiling(line.Polygon.Max(p => p.Y) * 1000000) / 1000000 } })
        };
    }
    /// <summary>
    /// Returns one Text for a source, with each character's origin and any anchor span as support.
    /// Every page line gets a box, taken from the cache or rebuilt by Bounds. A line whose geometry
    /// cannot be built therefore throws here, and the branch declines.
    /// </summary>
    private static Text Select(ScalarRecipeSource source, PageResult page, Action<string, ScalarRecipeBox, IReadOnlyList<int>> trace)
    {
        var pageBounds = PageBounds(page); var pageRegion = source.Region; var support = new List<ScalarRecipeSpan>();
        (int Index, OcrLine Line, ScalarRecipeBox Box)[] SelectedLines(ScalarRecipeBox region) => page.Lines.Select((line, index) => (Index: index, Line: line, Box: pageBounds[index] ?? Bounds(line, page))).Where(item => Inside(item.Box, region)).ToArray();
        if (source.Anchor != null)
        {
            // The anchor line must lie wholly inside AnchorRegion and contain the anchor text
            // ignoring case, and exactly one line may qualify.
            var anchors = SelectedLines(source.AnchorRegion!).Where(a => a.Line.Text.Contains(source.Anchor, StringComparison.OrdinalIgnoreCase)).ToArray();
            trace("anchor-region", source.AnchorRegion!, anchors.Select(a => a.Index).Take(64).ToArray());
            if (anchors.Length != 1) throw new InvalidDataException("missing-or-ambiguous-anchor");
            // The anchor must also occur exactly once within that line; its position is kept as
            // support.
            var anchor = anchors[0]; var offset = Unique(anchor.Line.Text, source.Anchor); support.Add(new(anchor.Index, offset, source.Anchor.Length));
            // anchor-tail returns everything after the anchor on the same line.
            if (source.Selection == "anchor-tail") return Literal(anchor.Line.Text, anchor.Index).Slice(offset + source.Anchor.Length, anchor.Line.Text.Length - offset - source.Anchor.Length) with { Support = support };
            // Shifts the relative region by the anchor box's top-left corner. Region
            // (-0.1,0,0.3,0.05) with the anchor at left 0.5 and top 0.2 becomes
            // (0.4,0.2,0.8,0.25). The result must then be a valid absolute region.
            pageRegion = new(pageRegion.Left + anchor.Box.Left, pageRegion.Top + anchor.Box.Top, pageRegion.Right + anchor.Box.Left, pageRegion.Bottom + anchor.Box.Top); trace("resolved-anchor-offsets", pageRegion, new[] { anchor.Index }); Box(pageRegion, false);
        }
        // rows groups lines into visual rows and reads each row left to right. block orders lines
        // by top, then left, then index.
        var lines = source.Selection == "rows" ? InRows(SelectedLines(pageRegion)) : SelectedLines(pageRegion).OrderBy(item => item.Box.Top).ThenBy(item => item.Box.Left).ThenBy(item => item.Index).ToArray();
        trace("block-region", pageRegion, lines.Select(l => l.Index).Take(64).ToArray());
        if (lines.Length is < 1 or > 64) throw new InvalidDataException("missing-or-excessive-block");
        // Lines are joined with newline characters, which get null origins.
        return Join(lines.Select(item => Literal(item.Line.Text, item.Index)), "\n") with { Support = support };
    }
    /// <summary>
    /// Places a line in the current row when its vertical overlap with that row's first line is at
    /// least half the smaller of the two heights. For example, a row starting at 0.10–0.12 accepts
    /// a line at 0.11–0.13, because the overlap of 0.01 is at least half the height of 0.02. Lines
    /// are then read row by row, left to right.
    /// </summary>
    private static (int Index, OcrLine Line, ScalarRecipeBox Box)[] InRows((int Index, OcrLine Line, ScalarRecipeBox Box)[] lines)
    {
        var rows = new List<List<(int Index, OcrLine Line, ScalarRecipeBox Box)>>();
        foreach (var current in lines.OrderBy(item => item.Box.Top).ThenBy(item => item.Box.Left).ThenBy(item => item.Index))
        {
            var previous = rows.Count == 0 ? default : rows[^1][0];
            var overlap = rows.Count == 0 ? 0 : Math.Min(previous.Box.Bottom, current.Box.Bottom) - Math.Max(previous.Box.Top, current.Box.Top);
            var height = rows.Count == 0 ? 0 : Math.Min(previous.Box.Bottom - previous.Box.Top, current.Box.Bottom - current.Box.Top);
            if (rows.Count > 0 && overlap >= height / 2) rows[^1].Add(current); else rows.Add(new() { current });
        }
        return rows.SelectMany(row => row.OrderBy(item => item.Box.Left).ThenBy(item => item.Index)).ToArray();
    }
    /// <summary>
    /// Applies one operation and returns a slice or a rebuilt Text, keeping Origins aligned
    /// one-to-one with Value.
    /// </summary>
    private static Text Transform(Text text, ScalarRecipeOperation operation)
    {
        // trim uses the characters of operation.Text as its trim set, or whitespace when Text is
        // null.
        bool Trim(char m) => operation.Text is null ? char.IsWhiteSpace(m) : operation.Text.Contains(m);
        switch (operation.Kind)
        {
            case "capture":
            {
                // Capture rejects patterns the non-backtracking engine cannot build, while the
                // match itself runs through the Matching cache under a 50 ms timeout.
                var pattern = Capture(operation.Text); var matches = Matching(operation.Text).Matches(text.Value);
                // Requires exactly one match whose value group captured once and is non-empty.
                if (matches.Count != 1 || !matches[0].Groups["value"].Success || matches[0].Groups["value"].Captures.Count != 1 || matches[0].Groups["value"].Length == 0) throw new InvalidDataException("missing-or-ambiguous-capture");
                var value = matches[0].Groups["value"]; return text.Slice(value.Index, value.Length);
            }
            case "slice": return text.Slice(operation.Start, operation.Length);
            case "replace": return Replace(text, operation.Text!, operation.End!, operation.Start == 1);
            case "reformat": return Reformat(text, operation.Text!);
            case "keep": return Keep(text, operation.Text!);
            case "shape": return Shape(text, operation.Text!);
            case "tokens":
            {
                // Tokens are runs of non-whitespace. Start is the zero-based first token and
                // Length the token count. With "A12 B34 C56", Start 1 and Length 2 give "B34 C56",
                // keeping the whitespace between them.
                var tokens = Regex.Matches(text.Value, @"\S+", RegexOptions.NonBacktracking, TimeSpan.FromMilliseconds(50));
                if (operation.Length < 1 || operation.Start > tokens.Count - operation.Length) throw new InvalidDataException("invalid-token-slice");
                var first = tokens[operation.Start]; var final = tokens[operation.Start + operation.Length - 1];
                return text.Slice(first.Index, final.Index + final.Length - first.Index);
            }
            case "before":
            {
                // before, after and between each need their marker exactly once in the whole text,
                // ignoring case.
                var index = Unique(text.Value, operation.Text!); return text.Slice(0, index);
            }
            case "after":
            {
                var index = Unique(text.Value, operation.Text!) + operation.Text!.Length; return text.Slice(index, text.Value.Length - index);
            }
            case "between":
            {
                // The end marker is located in the whole text. If it falls before the start
                // marker's end, the negative length makes Slice throw.
                var start = Unique(text.Value, operation.Text!) + operation.Text!.Length; var end = Unique(text.Value, operation.End!); return text.Slice(start, end - start);
            }
            default:
            {
                int start = 0, end = text.Value.Length;
                if (operation.Kind is "trim" or "trim-left") while (start < end && Trim(text.Value[start])) start++;
                if (operation.Kind is "trim" or "trim-right") while (end > start && Trim(text.Value[end - 1])) end--;
                return text.Slice(start, end - start);
            }
        }
    }
    /// <summary>
    /// Shared across calls and threads, keyed by the pattern text.
    /// </summary>
    private static readonly ConcurrentDictionary<string, Regex> Matchers = new(StringComparer.Ordinal);
    private static Regex Matching(string pattern)
    {
        if (Matchers.TryGetValue(pattern, out var cached)) return cached;
        if (Matchers.Count >= RegexCacheLimit) Matchers.Clear();
        return Matchers[pattern] = new(pattern, RegexOptions.CultureInvariant, TimeSpan.FromMilliseconds(50));
    }
    /// <summary>
    /// Scans left to right for non-overlapping ordinal matches. With besideDigit, a match counts
    /// only when a digit directly precedes or follows it; for example, O to 0 turns "1O5" into
    /// "105" but leaves "OK" alone. Replacement character j takes the origin of matched character
    /// j, and extra characters reuse the last matched character's origin. When nothing matched, the
    /// input is returned unchanged.
    /// </summary>
    private static Text Replace(Text text, string find, string with, bool besideDigit)
    {
        var value = new System.Text.StringBuilder(); var origins = new List<Origin>(); var count = 0;
        for (int i = 0; i < text.Value.Length;)
        {
            bool matched = string.CompareOrdinal(text.Value, i, find, 0, find.Length) == 0;
            if (matched && besideDigit) matched = (i > 0 && char.IsDigit(text.Value[i - 1])) || (i + find.Length < text.Value.Length && char.IsDigit(text.Value[i + find.Length]));
            if (!matched) { value.Append(text.Value[i]); origins.Add(text.Origins[i]); i++; continue; }
            for (int j = 0; j < with.Length; j++) { value.Append(with[j]); origins.Add(text.Origins[i + Math.Min(j, find.Length - 1)]); }
            i += find.Length; count++;
        }
        if (count == 0) return text; if (value.Length > MaximumText) throw new InvalidDataException("text-limit");
        return new(value.ToString(), origins) { Support = text.Support };
    }
    /// <summary>
    /// date is read as a date, while money and magnitude are read as currency. Only a valid,
    /// non-blank canonical value is accepted, and magnitude then drops the sign through a decimal
    /// parse. New characters map proportionally onto old origins, using index i*n/len. With 10
    /// origins and a 5-character result, the indexes are 0, 2, 4, 6 and 8.
    /// </summary>
    private static Text Reformat(Text text, string how)
    {
        var interpreted = FieldValueInterpreter.Interpret(how == "date" ? "date" : "currency", text.Value.Trim());
        if (interpreted.Status != "valid" || string.IsNullOrWhiteSpace(interpreted.CanonicalValue)) throw new InvalidDataException("reformat-not-applicable");
        var value = interpreted.CanonicalValue!;
        if (how == "magnitude") { if (!decimal.TryParse(value, NumberStyles.Number, CultureInfo.InvariantCulture, out var n)) throw new InvalidDataException("reformat-not-applicable"); value = decimal.Abs(n).ToString(CultureInfo.InvariantCulture); }
        // Empty input is rejected because the proportional origin mapping needs at least one
        // origin.
        if (value.Length > MaximumText || text.Value.Length == 0) throw new InvalidDataException("text-limit");
        var origins = new Origin[value.Length];
        for (int i = 0; i < value.Length; i++) origins[i] = text.Origins[Math.Min(text.Origins.Count - 1, i * text.Origins.Count / value.Length)];
        return new(value, origins) { Support = text.Support };
    }
    /// <summary>
    /// Cache of patterns already compiled with the non-backtracking engine, shared with Validate.
    /// </summary>
    private static readonly ConcurrentDictionary<string, Regex> Validated = new(StringComparer.Ordinal);
    private static Regex Capture(string? pattern)
    {
        if (pattern is null) throw new InvalidDataException("missing-pattern");
        if (Validated.TryGetValue(pattern, out var cached)) return cached;
        try
        {
            var r = new Regex(pattern, RegexOptions.CultureInvariant | RegexOptions.NonBacktracking, TimeSpan.FromMilliseconds(50)); if (Validated.Count >= RegexCacheLimit) Validated.Clear(); return Validated[pattern] = r;
        }
        catch (Exception exception) when (exception is ArgumentException or NotSupportedException) { throw new InvalidDataException("invalid-capture-pattern"); }
    }
    /// <summary>
    /// Returns the position of the only case-insensitive occurrence. The second search starts one
    /// character later, so overlapping repeats also count: "aa" in "aaa" is ambiguous.
    /// </summary>
    private static int Unique(string text, string marker)
    {
        var first = text.IndexOf(marker, StringComparison.OrdinalIgnoreCase);
        if (first < 0 || text.IndexOf(marker, first + 1, StringComparison.OrdinalIgnoreCase) >= 0) throw new InvalidDataException("missing-or-ambiguous-marker");
        return first;
    }
    /// <summary>
    /// Ids are 1 to 48 ASCII letters, digits, hyphens or underscores.
    /// </summary>
    private static bool Name(string? value) => value is { Length: > 0 and <= 48 } && value.All(c => char.IsAsciiLetterOrDigit(c) || c is '-' or '_');
    /// <summary>
    /// True when index falls inside a surrogate pair, which Slice uses to avoid cutting one
    /// character in two.
    /// </summary>
    private static bool SplitsScalar(string text, int index) => index > 0 && index < text.Length && char.IsHighSurrogate(text[index - 1]) && char.IsLowSurrogate(text[index]);
    /// <summary>
    /// Coordinates must be finite, from 0 to 1, or from -1 to 1 when relative, with left before
    /// right and top before bottom.
    /// </summary>
    private static void Box(ScalarRecipeBox? box, bool relative)
    {
        if (box == null || new[] { box.Left, box.Top, box.Right, box.Bottom }.Any(n => !double.IsFinite(n) || n < (relative ? -1 : 0) || n > 1) || box.Left >= box.Right || box.Top >= box.Bottom) throw new InvalidDataException("invalid-region");
    }
    /// <summary>
    /// Needs at least three polygon points, and turns their extremes into a page-fraction box that
    /// must be a valid absolute region.
    /// </summary>
    private static ScalarRecipeBox Bounds(OcrLine line, PageResult page)
    {
        if (line.Polygon.Count < 3) throw new InvalidDataException("missing-line-geometry");
        var box = new ScalarRecipeBox(line.Polygon.Min(p => p.X) / (double)page.PixelWidth, line.Polygon.Min(p => p.Y) / (double)page.PixelHeight, line.Polygon.Max(p => p.X) / (double)page.PixelWidth, line.Polygon.Max(p => p.Y) / (double)page.PixelHeight); Box(box, false); return box;
    }
    /// <summary>
    /// Per page instance, boxes are computed on first use and reused afterwards; lines whose
    /// geometry fails are stored as null. Entries last only as long as the page object does.
    /// </summary>
    private static readonly ConditionalWeakTable<PageResult, ScalarRecipeBox?[]> BoundsCache = new();
    private static ScalarRecipeBox?[] PageBounds(PageResult page) => BoundsCache.GetValue(page, key => key.Lines.Select(line => { try { return Bounds(line, key); } catch (InvalidDataException) { return null; } }).ToArray());
    /// <summary>
    /// A line is selected only when its whole box lies within the region, with edges counted as
    /// inside.
    /// </summary>
    private static bool Inside(ScalarRecipeBox box, ScalarRecipeBox region) => box.Left >= region.Left && box.Right <= region.Right && box.Top >= region.Top && box.Bottom <= region.Bottom;
    /// <summary>
    /// Character i of line text gets origin (line, i).
    /// </summary>
    private static Text Literal(string value, int line)
    {
        if (value.Length > MaximumText) throw new InvalidDataException("text-limit");
        return new(value, Enumerable.Range(0, value.Length).Select(i => new Origin(line, i)).ToArray());
    }
    /// <summary>
    /// Separator characters get null origins. Part support is merged and deduplicated.
    /// </summary>
    private static Text Join(IEnumerable<Text> parts, string separator)
    {
        var textParts = parts.ToArray(); if (textParts.Sum(part => part.Value.Length + (long)separator.Length) > MaximumText) throw new InvalidDataException("text-limit");
        var origins = new List<Origin>();
        for (int i = 0; i < textParts.Length; i++) { if (i > 0) origins.AddRange(Enumerable.Repeat<Origin?>(null, separator.Length)); origins.AddRange(textParts[i].Origins); }
        return new(string.Join(separator, textParts.Select(p => p.Value)), origins) { Support = textParts.SelectMany(p => p.Support).Distinct().ToArray() };
    }
    /// <summary>
    /// Value with one origin per character. A null origin marks a character inserted here rather
    /// than read from the page.
    /// </summary>
    private sealed record Text(string Value, IReadOnlyList<Origin> Origins)
    {
        internal IReadOnlyList<ScalarRecipeSpan> Support { get; init; } = Array.Empty<ScalarRecipeSpan>();
        /// <summary>
        /// Rejects ranges outside the value and cuts through a surrogate pair, and carries support
        /// over to the slice.
        /// </summary>
        internal Text Slice(int start, int length) { if (start < 0 || length < 0 || start > Value.Length - length || SplitsScalar(Value, start) || SplitsScalar(Value, start + length)) throw new InvalidDataException("invalid-slice"); return new(Value.Substring(start, length), Origins.Skip(start).Take(length).ToArray()) { Support = Support }; }
    }
    /// <summary>
    /// Index into page.Lines and character offset within that line's text.
    /// </summary>
    private sealed record Origin(int Line, int Offset);
    internal static IReadOnlyList<string> KeepClassNames => KeepClasses;
    private static readonly string[] KeepClasses = { "digits", "letters", "alphanumerics", "non-space" };
    /// <summary>
    /// keep and shape need version 4 or later, with End null and Start and Length zero.
    /// </summary>
    private static void ValidateNormalise(int version, ScalarRecipeOperation operation)
    {
        if (version < NormaliseVersion || operation.End != null || operation.Start != 0 || operation.Length != 0)
            throw new InvalidDataException("invalid-" + operation.Kind);
        if (operation.Kind == "keep" && !KeepClasses.Contains(operation.Text, StringComparer.Ordinal)) throw new InvalidDataException("invalid-keep");
        if (operation.Kind == "shape" && !IsShape(operation.Text)) throw new InvalidDataException("invalid-shape");
    }
    /// <summary>
    /// A shape is 1 to 64 characters containing at least one slot. Its other characters must be
    /// literals that are not letters, digits, control characters or surrogates, as in "###-@@".
    /// </summary>
    internal static bool IsShape(string? pattern) => pattern is { Length: > 0 and <= MaximumShape } &&
        pattern.Any(c => c is DigitSlot or LetterSlot) && pattern.All(c => c is DigitSlot or LetterSlot || !(char.IsLetterOrDigit(c) || char.IsControl(c) || char.IsSurrogate(c)));
    /// <summary>
    /// non-space falls to the default arm and keeps every non-whitespace character.
    /// </summary>
    internal static bool Keeps(string what, char c) => what switch
    {
        "digits" => char.IsDigit(c), "letters" => char.IsLetter(c), "alphanumerics" => char.IsLetterOrDigit(c), _ => !char.IsWhiteSpace(c)
    };
    /// <summary>
    /// Keeps only characters of the chosen class along with their origins. An empty result declines
    /// the branch.
    /// </summary>
    private static Text Keep(Text text, string what)
    {
        var value = new System.Text.StringBuilder(); var origins = new List<Origin>();
        for (int i = 0; i < text.Value.Length; i++) if (Keeps(what, text.Value[i])) { value.Append(text.Value[i]); origins.Add(text.Origins[i]); }
        if (value.Length == 0) throw new InvalidDataException("nothing-kept");
        return new(value.ToString(), origins) { Support = text.Support };
    }
    /// <summary>
    /// The text length must equal the number of slots, and each character must fit its slot.
    /// Pattern "###-##" turns "12345" into "123-45", and the literal hyphen gets a null origin.
    /// </summary>
    private static Text Shape(Text text, string pattern)
    {
        var expected = pattern.Count(c => c is DigitSlot or LetterSlot);
        if (text.Value.Length != expected) throw new InvalidDataException("shape-not-applicable");
        var value = new System.Text.StringBuilder(pattern.Length); var origins = new List<Origin?>(pattern.Length); var i = 0;
        foreach (var slot in pattern)
        {
            if (slot is not (DigitSlot or LetterSlot)) { value.Append(slot); origins.Add(null); continue; }
            char c = text.Value[i];
            if (slot == DigitSlot ? !char.IsDigit(c) : !char.IsLetter(c)) throw new InvalidDataException("shape-not-applicable");
            value.Append(c);
            origins.Add(text.Origins[i++]);
        }
        return new(value.ToString(), origins) { Support = text.Support };
    }
}
