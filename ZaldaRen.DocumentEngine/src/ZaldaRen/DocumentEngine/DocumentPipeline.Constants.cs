/*
 * Holds the static tables, limits and small helpers that the rest of DocumentPipeline draws on:
 * keyword and money patterns, invoice label definitions, command name lists and OCR wait limits.
 * The helpers are pure functions with no shared state, apart from the grounding page cache, the
 * instance OCR release calls and the boundary outcome record. They cover field-kind voting, slug
 * building, learning replay checks, text tokenising, line geometry and timing. The two field-kind
 * methods work as a pair: CountDiscoveredFieldKinds tallies the votes and
 * SelectDiscoveredFieldKind picks the winner.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Globalization;
using System.Net.Http.Json;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading.Channels;
using ZaldaRen.CloudSemanticProtocol;
using Microsoft.Data.Sqlite;
using SkiaSharp;

namespace ZaldaRen.DocumentEngine;

internal sealed partial class DocumentPipeline : IDisposable
{
    /// <summary>
    /// Skips blank values and counts each remaining field under its trimmed, lower-cased kind, with
    /// a blank kind counted as "text". It also keeps the earliest observation per kind. For
    /// example, kinds "Date", "date " and "" give date=2 and text=1. With nothing counted it
    /// returns one "text" vote with count 0 and observation int.MaxValue, so
    /// SelectDiscoveredFieldKind never receives an empty list, where Max would throw.
    /// </summary>
    private static IReadOnlyList<BootstrapFieldKindVote> CountDiscoveredFieldKinds(
        IEnumerable<(FieldResult Result, int Observation)> fields)
    {
        var counted = fields
            .Where(item => !string.IsNullOrWhiteSpace(item.Result.Value))
            .Select(item => new
            {
                Kind = string.IsNullOrWhiteSpace(item.Result.FieldKind)
                    ? "text"
                    : item.Result.FieldKind.Trim().ToLowerInvariant(),
                item.Observation
            })
            .GroupBy(item => item.Kind, StringComparer.Ordinal)
            .Select(group => new BootstrapFieldKindVote(
                group.Key,
                Count: group.Count(),
                FirstObservation: group.Min(item => item.Observation)))
            .ToList();
        return counted.Count > 0
            ? counted
            : [new BootstrapFieldKindVote("text", 0, int.MaxValue)];
    }

    /// <summary>
    /// Takes the highest count and breaks ties by the earliest observation. For example, date (2,
    /// first seen 3) and currency (2, first seen 1) yield currency. OrderBy is stable, so equal
    /// observations keep their list order.
    /// </summary>
    private static string SelectDiscoveredFieldKind(
        IReadOnlyList<BootstrapFieldKindVote> votes)
    {
        var maximum = votes.Max(vote => vote.Count);
        return votes
            .Where(vote => vote.Count == maximum)
            .ToList()
            .OrderBy(vote => vote.FirstObservation)
            .First().Kind;
    }

    /// <summary>
    /// Lower-cases the text, turns each run of anything outside a-z and 0-9 into one hyphen, trims
    /// edge hyphens and caps the result at 80 characters. For example, "  Invoice #42 (Copy) "
    /// becomes "invoice-42-copy". Non-ASCII letters are dropped, and input with nothing left
    /// becomes "document".
    /// </summary>
    private static string Slug(string value)
    {
        var slug = Regex.Replace(value.Trim().ToLowerInvariant(), "[^a-z0-9]+", "-").Trim('-');
        return string.IsNullOrWhiteSpace(slug)
            ? "document"
            : slug[..Math.Min(slug.Length, 80)];
    }

    /// <summary>
    /// Applies only when selectedOnly is set. A null context fails the check, because
    /// context?.Origin is then null and not LearningReplay. A null or empty source list fails it
    /// too, and so does any source with zero frames.
    /// </summary>
    internal static void ValidateLearningFrameSelection(
        bool selectedOnly,
        IReadOnlyList<ReviewedReprocessSource>? sources,
        SemanticWorkContext? context)
    {
        if (!selectedOnly) return;
        if (context?.Origin != SemanticExecutionOrigin.LearningReplay
            || sources is not { Count: > 0 }
            || sources.Any(source => source.Frames.Count == 0))
            throw new ArgumentException(
                "Exact-frame learning requires explicit replay ownership and original frame selections.");
    }
    internal static readonly TimeSpan CardReleaseDrainLimit = TimeSpan.FromSeconds(90);
    /// <summary>
    /// The names are plain command strings. Each entry of HelperServedCommands below also appears
    /// here.
    /// </summary>
    public static readonly string[] AdvertisedCommands =
    [
        "health", "wait-ocr-ready", "workstation-health", "retry-speed-boost", "prepare-performance-test", "latest-batch",
        "search-pages", "boundary-examples", "document-type-examples", "field-value-examples",
        "learning-scorecard", "learning-progress", "suggest-document-type",
        "apply-confirmed-type-examples", "interpret-field", "interpret-fields", "save-correction",
        "analyze-boundaries", "analyze-page-stream", "extract-prepared-document",
        "recognize-page", "classify-prepared-document", "prepare-pages", "continue-bootstrap",
        "set-helpers", "process"
    ];
    public static readonly string[] HelperServedCommands =
    [
        "recognize-page",
        "analyze-page-stream",
        "extract-prepared-document"
    ];
    internal static readonly TimeSpan OcrWarmupWaitLimit = TimeSpan.FromMinutes(5);
    /// <summary>
    /// Comparison ignores case, and each entry carries its leading dot, so the values checked
    /// against it must include the dot.
    /// </summary>
    internal static readonly HashSet<string> ImageExtensions = new(StringComparer.OrdinalIgnoreCase)
    { ".png", ".jpg", ".jpeg", ".tif", ".tiff", ".bmp", ".gif" };
    private static readonly FocusedRecoveryAdmissionGate FocusedRecoveryAdmission = new(readmitsWhenChildIsGone: false);
    private static readonly TimeSpan ReaderStartAnswerWait = TimeSpan.FromSeconds(30);
    /// <summary>
    /// Allows two page timeouts plus 30 seconds. For example, a 60 s page timeout gives 150 s.
    /// </summary>
    internal static readonly TimeSpan PhasePoolDrainLimit = OcrContract.PageTimeout * 2 + TimeSpan.FromSeconds(30);
    /// <summary>
    /// Settable at run time. Its default is copied from PhasePoolDrainLimit when the type
    /// initialises.
    /// </summary>
    internal static TimeSpan PhasePoolRetirementLimit { get; set; } = PhasePoolDrainLimit;

    /// <summary>
    /// A marker for a page that no engine read. Every field is "none" and no engine stands
    /// initialized behind it, so it cannot be taken for a real read.
    /// </summary>
    internal static readonly OcrEngineInfo NothingReadThisPage = new(
        "none", "none", "none", "none", "none", "none", Initialized: false);
    private static readonly int[] PageImageRestMilliseconds = [100, 250, 500];

    private static readonly ConcurrentDictionary<string, bool> ReportedOrientationCauses =
        new(StringComparer.Ordinal);

    /// <summary>
    /// Read once when the type initialises, so a later change to the variable has no effect. Only
    /// the exact value "1" turns tracing on, and "true" does not.
    /// </summary>
    private static readonly bool UnderstandingTraceEnabled =
        Environment.GetEnvironmentVariable("ZALDAREN_UNDERSTANDING_TRACE") == "1";

    /// <summary>
    /// The comparer is ordinal, so matching is case-sensitive. Because every entry is lower case,
    /// tokens must be lower-cased before lookup.
    /// </summary>
    private static readonly HashSet<string> RepresentativeStopWords = new(new[]
    {
        "and", "are", "but", "for", "from", "has", "have", "into", "not", "of",
        "on", "or", "that", "the", "this", "to", "was", "were", "with",
        "page", "date", "name", "number", "amount", "total"
    }, StringComparer.Ordinal);

    /// <summary>
    /// None of these patterns ignore case, so the text must already be lower case. "form w ?9"
    /// matches "form w9" and "form w 9" but not "form w-9".
    /// </summary>
    private static readonly (string Type, Regex Pattern)[] RepresentativeSignals =
    [
        ("tax-form", new Regex(@"\b(?:taxpayer identification|request for taxpayer|form w ?9|social security number)\b", RegexOptions.Compiled)),
        ("invoice", new Regex(@"\b(?:invoice number|invoice date|amount due|bill to)\b", RegexOptions.Compiled)),
        ("purchase-order", new Regex(@"\b(?:purchase order|ship to|buyer)\b", RegexOptions.Compiled)),
        ("credit", new Regex(@"\b(?:credit memo|credit memorandum|credit note)\b", RegexOptions.Compiled)),
        ("expense", new Regex(@"\b(?:expense report|reimbursement|employee expenses?)\b", RegexOptions.Compiled)),
        ("statement", new Regex(@"\b(?:account statement|statement period|opening balance|closing balance)\b", RegexOptions.Compiled)),
        ("check", new Regex(@"\b(?:pay to the order|check number|cheque number)\b", RegexOptions.Compiled)),
        ("packing", new Regex(@"\b(?:packing slip|packing list|quantity shipped)\b", RegexOptions.Compiled)),
        ("shipping", new Regex(@"\b(?:bill of lading|freight|consignee)\b", RegexOptions.Compiled)),
        ("receipt", new Regex(@"\b(?:sales receipt|cash receipt|change due)\b", RegexOptions.Compiled))
    ];

    /// <summary>
    /// Type names match case-insensitively.
    /// </summary>
    private static readonly HashSet<string> CommonTableDocumentTypes = new(
        ["Invoice", "Purchase Order", "Credit Memo", "Expense Report", "Receipt",
         "Packing Slip", "Vendor Statement"],
        StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// The match set lists "Check", while the display list shows "Check or remittance" in its
    /// place; the other entries are the same in both.
    /// </summary>
    private static readonly WorkflowProfile[] WorkflowProfiles =
    [
        new(
            "Accounts payable",
            2,
            new HashSet<string>(
                ["Invoice", "Purchase Order", "Credit Memo", "Expense Report",
                 "Form W-9", "Vendor Statement", "Packing Slip", "Check"],
                StringComparer.OrdinalIgnoreCase),
            ["Invoice", "Purchase Order", "Credit Memo", "Expense Report",
             "Form W-9", "Vendor Statement", "Packing Slip", "Check or remittance"])
    ];

    private static readonly string[] PlaceholderAnswers = ["null", "undefined", "string", "nil"];

    /// <summary>
    /// Ignores case, and the optional apostrophe lets both "cont'd" and "contd" match.
    /// </summary>
    private static readonly Regex TableContinuationMarker = new(
        @"\b(?:continued|cont'?d|carried forward|brought forward|balance forward)\b",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    /// <summary>
    /// Must be the whole line, with an optional dollar sign, comma-grouped thousands and exactly
    /// two decimals. "$1,234.56" matches. "1234.56" does not, because a leading group of more than
    /// three digits needs commas. "-12.00" also fails.
    /// </summary>
    private static readonly Regex AmountShapedLine = new(
        @"^\$?\d{1,3}(,\d{3})*\.\d{2}$",
        RegexOptions.Compiled);

    /// <summary>
    /// Entries are keyed by PageResult reference and live only as long as that page object does, so
    /// the cache needs no eviction.
    /// </summary>
    private static readonly ConditionalWeakTable<PageResult, GroundingPage> GroundingPageCache = [];

    private static readonly decimal LineItemTolerance = .02m;

    /// <summary>
    /// Matches either a currency symbol followed by digits, or a bare number with exactly two
    /// decimals. The bare form must not touch a letter, digit, dot or comma before it, or a digit
    /// after it. "INV1234.56" and "12.345" therefore do not match, while "Total 12.50" does.
    /// </summary>
    private static readonly Regex PrintedMoney = new(
        @"[$€£¥]\s*\d[\d,]*(?:\.\d+)?|(?<![\p{L}\p{N}.,])\d[\d,]*\.\d{2}(?!\d)",
        RegexOptions.Compiled | RegexOptions.CultureInvariant);
    /// <summary>
    /// The (?i) ignores case. Group p captures a percentage of one or two digits, with up to two
    /// decimals, from forms such as "less 2%", "2.5 % discount" or "10% off".
    /// </summary>
    private static readonly Regex PrintedDiscount = new(
        @"(?i)\bless\s+(?<p>[0-9]{1,2}(?:\.[0-9]{1,2})?)\s*%|(?<p>[0-9]{1,2}(?:\.[0-9]{1,2})?)\s*%\s*(?:discount|off)\b",
        RegexOptions.Compiled | RegexOptions.CultureInvariant);

    /// <summary>
    /// Settable at run time, defaulting to one page timeout plus 20 seconds.
    /// </summary>
    internal static TimeSpan RequestScopedBorrowWaitLimit { get; set; } =
        OcrContract.PageTimeout + TimeSpan.FromSeconds(20);

    /// <summary>
    /// Finding codes match case-insensitively.
    /// </summary>
    private static readonly HashSet<string> FailedReadFindingCodes = new(StringComparer.OrdinalIgnoreCase)
    {
        "model_unreachable",
        "model_partially_unreachable",
        "semantic_processing_failed"
    };

    /// <summary>
    /// The set is ordinal, so words must be lower case to match.
    /// </summary>
    private static readonly HashSet<string> FieldLabelWords = new(StringComparer.Ordinal)
    {
        "number", "no", "num", "nbr", "date", "id", "total", "amount", "balance",
        "period", "reference", "ref", "code", "type", "summary", "detail", "details",
        "charges", "due"
    };

    /// <summary>
    /// Each entry pairs a display name, a key, a value kind and lower-case aliases, often with a
    /// spaced and a joined form such as "bill to" and "billto". Subtotal, Freight and Tax are the
    /// entries of kind currency.
    /// </summary>
    private static readonly ExplicitInvoiceFieldDefinition[] ExplicitInvoiceFieldDefinitions =
    [
        new("Bill To", "bill-to", "text", ["bill to", "billto"], false, false),
        new("Ship To", "ship-to", "text", ["ship to", "shipto"], false, false),
        new("Ship Via", "ship-via", "text", ["ship via", "shipvia", "shipping method"], false, false),
        new("F.O.B.", "fob", "text", ["f o b", "fob"], false, false),
        new("Sales Representative", "sales-representative", "text", ["rep", "sales rep", "sales representative"], false, false),
        new("Subtotal", "subtotal", "currency", ["subtotal", "sub total", "invoice subtotal"], true, false),
        new("Freight", "freight", "currency", ["freight"], true, false),
        new("Tax", "tax", "currency", ["tax"], true, true)
    ];

    // The canonical shape ("Terms : Net 30.") fabricates a value at every
    // space, and those tokens grid-glue onto the label — a full-page
    // question. The colon is the invoice grammar's delimiter, so without one
    // these lines own no value; with one, the tokens after it stay claimable.
    private static readonly string[] InvoiceFieldOwnershipOnlyLabels =
    [
        "invoice number", "invoice no", "invoice date", "document date", "due date",
        "ship date", "date", "account number", "account no", "customer number",
        "customer no", "customer id", "order number", "order no",
        "purchase order number", "purchase order no", "po number", "po no",
        "p o number", "p o no", "sales order number", "sales order no",
        "reference number", "reference no", "terms", "payment terms", "vendor",
        "customer", "amount due", "total", "balance due"
    ];

    // "Invoice Number : 6173–5459" ends at the first separator but
    // the value starts after it. Terminating the topic keeps the label's
    // reach and its value's reach disjoint, which is exactly what the
    // quarantine reads as "an owner other than its proposal".
    private static readonly Regex InvoiceHashFieldLabel = new(
        @"^\s*(?:invoice|account|customer|order|purchase\s+order|p\.?\s*o\.?|sales\s+order|reference)\s*#(?:\s|:|$)",
        RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.CultureInvariant);
    /// <summary>
    /// A blank symbology or a blank prefix accepts any barcode, and both tests must pass. Both
    /// comparisons ignore case, so the prefix "INV" accepts the value "inv-77".
    /// </summary>
    internal static bool BarcodeMatchesSchema(FieldSchema asking, BarcodeResult barcode)
        => (string.IsNullOrWhiteSpace(asking.BarcodeSymbology)
                || barcode.Symbology.Equals(asking.BarcodeSymbology, StringComparison.OrdinalIgnoreCase))
            && (string.IsNullOrWhiteSpace(asking.BarcodeValuePrefix)
                || barcode.Value.StartsWith(
                    asking.BarcodeValuePrefix,
                    StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Returns a completed zero when no local shared OCR exists, so callers can await it without a
    /// null check.
    /// </summary>
    private Task<int> CompactSharedOcrIdleLanesAsync()
        => LocalSharedOcr?.CompactIdleLanesAsync() ?? Task.FromResult(0);

    private Task<int> StopIdleSharedOcrWorkersAsync()
        => LocalSharedOcr?.StopIdleLanesAsync() ?? Task.FromResult(0);

    /// <summary>
    /// The volatile write makes the cleared reference visible at once to other threads. Nothing is
    /// disposed here.
    /// </summary>
    private void MarkFiniteOcrBorrowExpired() => Volatile.Write(ref _finiteOcr, null);

    /// <summary>
    /// Features prefixed "signal:" get a fixed weight of 4. Others get ln((count+1)/(df+1))+1. For
    /// example, count 9 and df 4 give ln(2)+1 ≈ 1.69. An unseen feature gives ln(10)+1 ≈ 3.30, and
    /// a feature found in all 9 gives 1.
    /// </summary>
    internal static double InverseDocumentFrequency(
        string feature,
        IReadOnlyDictionary<string, int> frequencies,
        int count)
    {
        if (feature.StartsWith("signal:", StringComparison.Ordinal)) return 4d;
        return Math.Log((count + 1d) / (frequencies.GetValueOrDefault(feature) + 1d)) + 1d;
    }

    /// <summary>
    /// Returns exactly lineCount arrays, where slot i holds the words with LineIndex i in input
    /// order. A line with no words gets an empty array, because a lookup returns an empty group for
    /// a missing key.
    /// </summary>
    internal static IReadOnlyList<OcrWord>[] GroupLineWords(
        IReadOnlyList<OcrWord> words,
        int lineCount)
    {
        // One malformed reading result is a terminal input fault, never a
        // clamp onto a neighbouring line (a silent leftward ownership lie).
        if (words.Any(word => word.LineIndex < 0 || word.LineIndex >= lineCount))
            throw new InvalidDataException(
                "Focused OCR word ownership is outside its source line list.");
        var grouped = words.ToLookup(word => word.LineIndex);
        return Enumerable.Range(0, lineCount)
            .Select(index => grouped[index].ToArray())
            .ToArray();
    }

    /// <summary>
    /// Uses the centre of the polygon's bounding box and counts a centre on the region edge as
    /// inside. For example, x from 10 to 30 and y from 5 to 15 gives (20, 10). An empty polygon is
    /// never inside.
    /// </summary>
    internal static bool LineCentreInside(OcrLine line, OcrBox region)
    {
        if (line.Polygon.Count == 0) return false;
        var x = (line.Polygon.Min(point => point.X) + line.Polygon.Max(point => point.X)) / 2d;
        var y = (line.Polygon.Min(point => point.Y) + line.Polygon.Max(point => point.Y)) / 2d;
        return x >= region.X && x <= region.X + region.Width
            && y >= region.Y && y <= region.Y + region.Height;
    }

    /// <summary>
    /// Null text gives an empty set. "Invoice No. 7 A-12" yields {"invoice", "no", "12"}, because
    /// single-character runs are dropped and duplicates merge.
    /// </summary>
    internal static HashSet<string> LineTokens(string text)
        => Regex.Matches(text ?? string.Empty, @"[\p{L}\p{N}]+")
            .Select(match => match.Value.ToLowerInvariant())
            .Where(token => token.Length >= 2)
            .ToHashSet(StringComparer.Ordinal);

    /// <summary>
    /// The add callback runs in finally, so it receives the elapsed time even when work throws. The
    /// cast truncates the time to whole milliseconds.
    /// </summary>
    internal static async Task<T> TimedAsync<T>(
        Func<Task<T>> work,
        Action<long> add)
    {
        var started = Stopwatch.GetTimestamp();
        try { return await work(); }
        finally { add((long)Stopwatch.GetElapsedTime(started).TotalMilliseconds); }
    }

    /// <summary>
    /// Sets the mark before logging and logs under "setup-" plus the index in invariant digits, for
    /// example "setup-3". An index outside marks throws before anything is logged.
    /// </summary>
    internal static void MarkUnderstandingTruncation(bool[] marks, int index, string kind,
        SemanticAnswerTruncatedException truncated)
    {
        marks[index] = true;
        truncated.Log(kind, "setup-" + index.ToString(CultureInfo.InvariantCulture));
    }

    /// <summary>
    /// Passes the page texts on in page order.
    /// </summary>
    internal static string BootstrapSchemaEvidence(IReadOnlyList<PageResult> pages)
    {
        var ownText = new List<string>();
        ownText.AddRange(pages.Select(page => page.Text));
        return BuildBootstrapSchemaEvidence(ownText);
    }

    internal static string WithoutWhitespace(string value)
        => Regex.Replace(value, @"\s+", "");

    /// <summary>
    /// Ignores whitespace and case, so "Ship To" and "shipto" count as the same name.
    /// </summary>
    internal static bool SameSidePrintedName(string printed, string name)
        => WithoutWhitespace(printed).Equals(
            WithoutWhitespace(name), StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Removes all whitespace first, then a trailing run of punctuation, keeping case. "Invoice
    /// No.:" becomes "InvoiceNo".
    /// </summary>
    internal static string PrintedLabelNameKey(string value)
        => Regex.Replace(WithoutWhitespace(value), @"[\s:;,\.\-–—]+$", "");

    /// <summary>
    /// Keeps only ASCII letters and digits after lower-casing, so "P.O. #" becomes "po".
    /// </summary>
    internal static string PrintedLabelKindKey(string value)
        => Regex.Replace(value.ToLowerInvariant(), @"[^a-z0-9]", "");

    internal static bool SameDiscoveredAlias(string left, string right)
        => NormalizeDiscoveredAliasValue(left).Equals(
            NormalizeDiscoveredAliasValue(right), StringComparison.OrdinalIgnoreCase);

    private sealed partial record BoundaryCascadeOutcome(
        PageResult[] Pages,
        BoundaryCascade.CascadeResult Result,
        BoundaryCascade.PageFingerprint[] Fingerprints,
        PageResult[] Input)
    {
        /// <summary>
        /// Decodes Input again with the stored fingerprints and the given continuation profiles,
        /// passing null for the two middle arguments. It then marks starts on Input, not on Pages.
        /// </summary>
        internal PageResult[] MarkedUnder(IReadOnlyList<BoundaryContinuationProfile> continuations)
            => BoundaryCascade.MarkStarts(
                Input,
                BoundaryCascade.Decode(Input, Fingerprints, null, null, continuations));
    }
}
