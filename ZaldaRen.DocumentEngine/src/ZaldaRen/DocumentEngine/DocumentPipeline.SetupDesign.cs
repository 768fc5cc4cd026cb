/*
 * Helpers for the setup design step: they sort field names into kinds and importance scores, read
 * environment switches, build the prompt evidence text, decide how many types and asks run at
 * once, and start setup reasoner sessions. SetupDesignEvidenceAsync does most of the work. It
 * counts each document's whole evidence through the supplied count callback. When none passes
 * FastBootstrapSampleFits against a 5000 budget, it counts the pages of up to six of the smallest
 * documents and lets OpeningOf pick leading pages. It then recounts those openings and shortens
 * them with Shorter, for up to three rounds.
 */
using System.Text.Json;
using Microsoft.Data.Sqlite;
using ZaldaRen.SemanticReader;

namespace ZaldaRen.DocumentEngine;

internal sealed partial class DocumentPipeline : IDisposable
{
    /// <summary>
    /// Tests run in a fixed order, so an earlier match wins: a name normalizing to "due date id" is
    /// "date", not "identifier". Dates match only as whole space-separated words, so "updated" does
    /// not count. "tax" alone counts as currency only as an exact match. Anything unmatched is
    /// "text".
    /// </summary>
    private static string InferFastBootstrapFieldKind(string name)
    {
        var normalized = NormalizeFastBootstrapText(name).Trim();
        if (normalized.Split(' ').Any(word => word is "date" or "dates")) return "date";
        if (normalized.EndsWith(" number", StringComparison.Ordinal)
            || normalized.EndsWith(" no", StringComparison.Ordinal)
            || normalized.EndsWith(" id", StringComparison.Ordinal)
            || normalized.Contains("identification number", StringComparison.Ordinal)
            || normalized.Contains("cost center", StringComparison.Ordinal)) return "identifier";
        if (normalized.Contains("total", StringComparison.Ordinal)
            || normalized.Contains("amount", StringComparison.Ordinal)
            || normalized.Contains("price", StringComparison.Ordinal)
            || normalized.Contains("wage", StringComparison.Ordinal)
            || normalized.Contains("compensation", StringComparison.Ordinal)
            || normalized.Contains("withheld", StringComparison.Ordinal)
            || normalized.Contains("market value", StringComparison.Ordinal)
            || normalized.Contains("opinion of value", StringComparison.Ordinal)
            || normalized.Equals("tax", StringComparison.Ordinal)
            || normalized.Contains("tax amount", StringComparison.Ordinal)
            || normalized.Contains("tax total", StringComparison.Ordinal)
            || normalized.Contains("freight", StringComparison.Ordinal)) return "currency";
        return "text";
    }

    /// <summary>
    /// Any value other than the exact string "0" enables the reasoner, including null when the
    /// variable is unset.
    /// </summary>
    internal static bool SetupReasonerEnabled(string? setting) => setting != "0";

    internal static int ProcessorSetupCoverageTokens()
    {
        // An unparsable value, or one outside 500 to 5000 inclusive, falls back to 2500; 400 and
        // 6000 both give 2500.
        return int.TryParse(Environment.GetEnvironmentVariable("ZALDAREN_LAB_CPU_SETUP_COVERAGE_TOKENS"), out var configured)
            && configured >= 500 && configured <= 5000
            ? configured
            : 2500;
    }

    private bool ProcessorSetupSkipsReaderFallback()
    {
        // Skips when the semantic reader is known not to use the GPU, or is undecided but planned
        // on the processor. Setting ZALDAREN_LAB_CPU_SETUP to "full" turns the skip off.
        return ((_semantic.UsesGpu == false || (_semantic.UsesGpu is null && _semantic.PlannedOnProcessor))
            && Environment.GetEnvironmentVariable("ZALDAREN_LAB_CPU_SETUP") != "full");
    }

    private static bool SetupVisualEvidenceEnabled()
    {
        // Only the exact value "1" turns visual evidence on; "true" or "yes" leave it off.
        return Environment.GetEnvironmentVariable("ZALDAREN_LAB_SETUP_VISUAL") == "1";
    }
    private static bool UsesSetupReasoner() => SetupReasonerEnabled(Environment.GetEnvironmentVariable("ZALDAREN_LAB_SETUP_REASONER"));

    internal static Task RunBootstrapSchemaWorkAsync(IReadOnlyList<string> documentTypes, int concurrency, Func<string, CancellationToken, ValueTask> read, CancellationToken cancellationToken)
    {
        // A concurrency of zero or less still runs one type at a time. The token cancels the whole
        // fan-out.
        return Parallel.ForEachAsync(documentTypes, new ParallelOptions { MaxDegreeOfParallelism = Math.Max(1, concurrency), CancellationToken = cancellationToken }, read);
    }

    internal static IReadOnlyList<string> SelectEssentialFastBootstrapFields(IReadOnlyList<string> candidates)
    {
        // Keeps the first name seen for each normalized semantic id. GroupBy yields groups in the
        // order of their first member, so the input order survives. Blank names are dropped before
        // grouping.
        return candidates
            .Where(name => !string.IsNullOrWhiteSpace(name))
            .GroupBy(NormalizeDiscoveredFieldSemanticId, StringComparer.Ordinal)
            .Select(group => group.First())
            .ToArray();
    }

    internal static string BuildBootstrapSchemaEvidence(IReadOnlyList<string> pages)
    {
        // Pages are joined with a blank line between them; OpeningOf adds a fixed 2 per join when
        // it sums page counts.
        return string.Join("\n\n", pages);
    }

    internal static IReadOnlyList<string> RetainFastBootstrapScalarCandidates(IReadOnlyList<string> documentFields, IReadOnlyList<string> proposedRepeatingColumns, bool repeatingRowsConfirmed)
    {
        // Once repeating rows are confirmed, the proposed repeating columns are left out of the
        // scalar candidates. Otherwise they follow the document fields. The first spelling wins
        // among case-insensitive duplicates.
        return (repeatingRowsConfirmed ? documentFields : documentFields.Concat(proposedRepeatingColumns))
            .Where(name => !string.IsNullOrWhiteSpace(name))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();
    }

    /// <summary>
    /// Starts at 10. Math.Max steps only raise the score, while the subtraction steps lower it from
    /// wherever it stands, so order matters. "tax total" reaches 100 from "total", then drops to
    /// 75. "cash advance date" drops to -15, then rises to 85 from "date". "ship via" ends at -10.
    /// </summary>
    private static int EssentialFieldScore(string name)
    {
        var normalized = NormalizeFastBootstrapText(name).Trim();
        var score = 10;
        if (normalized.Contains("total", StringComparison.Ordinal)
            || normalized.Contains("amount due", StringComparison.Ordinal)
            || normalized.Contains("balance due", StringComparison.Ordinal)
            || normalized.Contains("net pay", StringComparison.Ordinal)) score = Math.Max(score, 100);
        if (normalized.Contains("wage", StringComparison.Ordinal)
            || normalized.Contains("compensation", StringComparison.Ordinal)
            || normalized.Contains("withheld", StringComparison.Ordinal)
            || normalized.Contains("market value", StringComparison.Ordinal)
            || normalized.Contains("opinion of value", StringComparison.Ordinal)
            || normalized.Contains("contract price", StringComparison.Ordinal)) score = Math.Max(score, 88);
        if (normalized.Equals("subtotal", StringComparison.Ordinal)
            || normalized.Equals("tax", StringComparison.Ordinal)
            || normalized.Equals("tax amount", StringComparison.Ordinal)
            || normalized.Equals("tax total", StringComparison.Ordinal)
            || normalized.Contains("cash advance", StringComparison.Ordinal)) score -= 25;
        if (normalized.EndsWith(" number", StringComparison.Ordinal)
            || normalized.EndsWith(" no", StringComparison.Ordinal)
            || normalized.EndsWith(" id", StringComparison.Ordinal)
            || normalized.Contains("identification number", StringComparison.Ordinal)
            || normalized.Contains("reference", StringComparison.Ordinal)) score = Math.Max(score, 95);
        if (normalized.Contains("name", StringComparison.Ordinal)
            || normalized.Contains("vendor", StringComparison.Ordinal)
            || normalized.Contains("supplier", StringComparison.Ordinal)
            || normalized.Contains("customer", StringComparison.Ordinal)
            || normalized.Contains("employee", StringComparison.Ordinal)
            || normalized.Contains("patient", StringComparison.Ordinal)
            || normalized.Contains("client", StringComparison.Ordinal)
            || normalized.Contains("insured", StringComparison.Ordinal)
            || normalized.Contains("borrower", StringComparison.Ordinal)
            || normalized.Contains("applicant", StringComparison.Ordinal)
            || normalized.Contains("candidate", StringComparison.Ordinal)
            || normalized.Contains("issuer", StringComparison.Ordinal)) score = Math.Max(score, 90);
        if (normalized.Contains("date", StringComparison.Ordinal)
            || normalized.Contains("period", StringComparison.Ordinal)) score = Math.Max(score, 85);
        if (normalized.Contains("terms", StringComparison.Ordinal)
            || normalized.Contains("reason", StringComparison.Ordinal)
            || normalized.Contains("purpose", StringComparison.Ordinal)
            || normalized.Contains("status", StringComparison.Ordinal)
            || normalized.Contains("classification", StringComparison.Ordinal)) score = Math.Max(score, 80);
        if (normalized.Contains("address", StringComparison.Ordinal)) score = Math.Max(score, 70);
        if (normalized.Contains("ship via", StringComparison.Ordinal)
            || normalized.Contains("origin", StringComparison.Ordinal)
            || normalized.Contains("signature", StringComparison.Ordinal)) score -= 20;
        // Exclude polarity/option fields explicitly (up/down, yes/no groups).
        if (name.Contains('[', StringComparison.Ordinal) || name.Contains(']', StringComparison.Ordinal)
            || normalized.Contains("checkbox", StringComparison.Ordinal)
            || normalized.Contains("check box", StringComparison.Ordinal)) score -= 80;
        return score;
    }

    /// <summary>
    /// Files and sources are paired by index, up to the shorter list. Null entries are skipped.
    /// </summary>
    internal static IReadOnlyDictionary<string, (string Separation, string Kind, bool? Arrival)> FileSourcesByPath(
        IReadOnlyList<string> files, IReadOnlyList<FileSource?>? sources)
    {
        var result = new Dictionary<string, (string Separation, string Kind, bool? Arrival)>(StringComparer.OrdinalIgnoreCase);
        if (sources is null) return result;
        for (var i = 0; i < files.Count && i < sources.Count; i++)
        {
            var source = sources[i];
            if (source is null) continue;
            // Keys are full paths compared case-insensitively, and TryAdd keeps the first source
            // when two files resolve to the same path. An Arrival of false or null is stored as
            // null.
            result.TryAdd(Path.GetFullPath(files[i]),
                (SourceSeparation.Normalize(source.Separation), SourceSeparation.NormalizeKind(source.Kind),
                    source.Arrival == true ? true : null));
        }
        return result;
    }

    /// <summary>
    /// The count callback returns one token count per prompt in input order, and null means
    /// unknown. The result keeps the original whole counts next to whatever documents and counts
    /// are substituted.
    /// </summary>
    internal static async Task<SetupDesignEvidence> SetupDesignEvidenceAsync(
        IReadOnlyList<IReadOnlyList<PageResult>> documents,
        Func<IReadOnlyList<string>, CancellationToken, Task<IReadOnlyList<int?>>> count,
        CancellationToken cancellationToken)
    {
        // One prompt per document, so each count covers that document's whole evidence.
        var whole = await count([.. documents.Select(OpeningPrompt)], cancellationToken);
        // If any document fits whole, or no count is known at all, the documents are returned
        // unchanged with zero substituted.
        if (whole.Any(tokens => FastBootstrapSampleFits(tokens, 0, 5000))
            || whole.All(tokens => tokens is null))
        {
            return new SetupDesignEvidence(documents, whole, 0, whole);
        }
        // Only documents with a positive count and at least one page qualify. They are ordered
        // smallest count first, ties by index, and at most six are taken.
        var candidates = Enumerable.Range(0, documents.Count)
            .Where(index => whole[index] is > 0 && documents[index].Count > 0)
            .OrderBy(index => whole[index]).ThenBy(index => index)
            .Take(6).ToArray();
        if (candidates.Length == 0) return new SetupDesignEvidence(documents, whole, 0, whole);
        var candidatePages = candidates.SelectMany(index => documents[index]).ToArray();
        // All candidate pages go through one count call, flattened in candidate order.
        var countedTokens = await count(candidatePages.Select(page => page.Text).ToArray(), cancellationToken);
        var excerpts = new Dictionary<int, IReadOnlyList<PageResult>>();
        var offset = 0;
        foreach (var index in candidates)
        {
            // The offset slices the flat counts back per document. With candidates of 2 and 4
            // pages, the first gets counts 0 to 1 and the second gets 2 to 5.
            var pageCounts = countedTokens.Skip(offset).Take(documents[index].Count).ToArray();
            offset += documents[index].Count;
            // Documents for which OpeningOf returns null keep their whole content.
            if (OpeningOf(documents[index], pageCounts) is { } opening) excerpts[index] = opening;
        }
        var counts = whole.ToArray();
        // Working copies, so the originals stay available for the reference comparison after the
        // loop.
        var documentsOut = documents.ToArray();
        // A bounded retry: an opening the reader still cannot take in is shortened and counted again.
        const int OpeningRetries = 3;
        // The loop runs until no excerpt is left to try. Once the third counting round is done,
        // the excerpt set is forced empty.
        for (var attempt = 0; excerpts.Count > 0; attempt++)
        {
            var order = excerpts.Keys.Order().ToArray();
            // Openings are recounted as full prompts, because the summed page counts are only an
            // estimate of the joined text.
            var openingCounts = await count([.. order.Select(index => OpeningPrompt(excerpts[index]))], cancellationToken);
            var retry = new List<int>();
            for (var i = 0; i < order.Length; i++)
            {
                var index = order[i];
                // A fitting opening replaces the document and its count.
                if (FastBootstrapSampleFits(openingCounts[i], 0, 5000))
                {
                    documentsOut[index] = excerpts[index];
                    counts[index] = openingCounts[i];
                }
                else if (openingCounts[i] is > 0) retry.Add(index);
            }
            // Retries shorten each still-too-long opening; openings that Shorter cannot shorten
            // drop out.
            excerpts = attempt + 1 < OpeningRetries
                ? retry.Select(index => (
                        Index: index,
                        Opening: Shorter(excerpts[index])))
                    .Where(item => item.Opening is not null)
                    .ToDictionary(item => item.Index, item => item.Opening!)
                : new Dictionary<int, IReadOnlyList<PageResult>>();
        }
        // Replaced documents are found by reference, since only accepted openings were written
        // into the copy.
        var unfit = Enumerable.Range(0, documents.Count).Count(index => !ReferenceEquals(documentsOut[index], documents[index]));
        EngineLog.Write($"Setup design: none of a type's {documents.Count} document(s) fits the evidence budget whole; {unfit} are designed from their opening pages.");
        return new SetupDesignEvidence(documentsOut, counts, unfit, whole);
    }

    /// <summary>The design evidence one document (or its opening) puts in the setup prompt, as the design counts it.</summary>
    private static string OpeningPrompt(IReadOnlyList<PageResult> pages) =>
        BuildBootstrapSchemaEvidence([.. pages.Select(page => page.Text)]);

    /// <summary>
    /// Which pages one table-reading attempt serves: a document that does not fit the evidence budget whole
    /// reads from its opening pages first.
    /// </summary>
    internal static IReadOnlyList<PageResult> SetupTableReadPages(IReadOnlyList<PageResult> pages, int? wholeTokens)
    {
        // All pages are read when the whole count is unknown or non-positive, when it fits, or
        // when there are four pages or fewer. Otherwise only the first four are read.
        if (wholeTokens is not > 0 || FastBootstrapSampleFits(wholeTokens, 0, 5000) || pages.Count <= 4) return pages;
        return [.. pages.Take(4)];
    }

    /// <summary>Why a document's table was read from fewer pages than it holds.</summary>
    internal static string SetupTableDeferredReason(int pagesRead, int pages)
        => $"{SetupTableDeferredOpening}{pagesRead} of {pages} pages. {EngineText.ProductName} reads the whole document again automatically once the job's document types are saved.";

    /// <summary>
    /// Recognizes reasons built by SetupTableDeferredReason by their shared leading text; a null
    /// reason gives false.
    /// </summary>
    internal static bool IsSetupTableDeferredReason(string? reason)
        => reason?.StartsWith(SetupTableDeferredOpening, StringComparison.Ordinal) is true;

    /// <summary>The longest opening the evidence budget covers whole, or — a page too long on its own — the first
    /// page cut to the same budget.</summary>
    internal static IReadOnlyList<PageResult>? OpeningOf(IReadOnlyList<PageResult> pages, IReadOnlyList<int?> pageCounts)
    {
        // Adds page counts in order, plus 2 per join after the first page. It stops at the first
        // unknown count or at a total over 5000. Counts 3000, 1500 and 800 give 3000, then 4502,
        // then 5304, so two pages are kept.
        var tokens = 0;
        var pageCount = 0;
        while (pageCount < pages.Count && pageCounts[pageCount] is { } pageTokens)
        {
            var next = tokens + pageTokens + (pageCount > 0 ? 2 : 0);
            if (next > 5000) break;
            tokens = next;
            pageCount += 1;
        }
        if (pageCount > 0) return pages.Take(pageCount).ToArray();
        // A page too long on its own: the opening is built from that page's leading text.
        if (pageCounts.Count is 0 || pageCounts[0] is not > 0 || string.IsNullOrEmpty(pages[0].Text)) return null;
        // The first page is cut in proportion to its count: 8000 tokens keeps 5000/8000, or 62.5%
        // of its characters. The caller's recount catches any miss.
        return [CutPage(pages[0], 5000 / (double)pageCounts[0]!.Value)];
    }

    /// <summary>
    /// Drops the last page while there is more than one. A single page is cut to 80% of its
    /// characters. Null means nothing is left to shorten: no page, or a page of one character or
    /// less.
    /// </summary>
    private static IReadOnlyList<PageResult>? Shorter(IReadOnlyList<PageResult> opening)
    {
        if (opening.Count > 1) return opening.Take(opening.Count - 1).ToArray();
        if (opening.Count != 1 || opening[0].Text.Length <= 1) return null;
        return [CutPage(opening[0], 0.8)];
    }

    /// <summary>
    /// The share is capped at 1 and the cut keeps at least one character: 10 characters at 0.8 keep
    /// 8. The record copy leaves every other page property as it was.
    /// </summary>
    private static PageResult CutPage(PageResult page, double share) => page with
    {
        Text = page.Text[..Math.Clamp((int)(page.Text.Length * Math.Min(share, 1.0)),
            1, page.Text.Length)]
    };

    /// <summary>
    /// Width is at least 1. When no reporter is given, changes are dropped. Each change reads the
    /// shared progress counts when it is reported.
    /// </summary>
    private static SetupDesignProgress StartSetupDesignProgress(IReadOnlyList<string> types, int width, BootstrapSchemaProgress counts,
        Action<PipelineActivity>? report)
        => new(types, Math.Max(1, width),
            change => report?.Invoke(DesignActivity(change, counts)));

    /// <summary>How many document types this slot designs at once — the host's fan-out, but only when the host asks
    /// reason for them: a device-only job keeps one type in flight at a time.</summary>
    internal static int SetupDesignsAtOnce(int hostDesignsAtOnce, bool hostReasoner, int types)
        => hostDesignsAtOnce <= 1 || !hostReasoner ? 1 : Math.Max(1, Math.Min(hostDesignsAtOnce, types));

    /// <summary>How many asks setup may hold in flight to its setup reasoner, for one document type.</summary>
    internal static int SetupTypeAsksAtOnce(int hostDesignsAtOnce, bool hostReasoner)
        => hostDesignsAtOnce <= 1 || !hostReasoner ? 1 : hostDesignsAtOnce;

    /// <summary>
    /// Starts a session with visual evidence off. It sets budgets and the asks-at-once width, but
    /// not SetupDesign, unlike ConfigureSetupSession.
    /// </summary>
    private async Task<FilingAdvisorClient.SetupSchemaSession> StartSetupTypeQuestionSessionAsync(int asksAtOnce, CancellationToken token)
    {
        var session = await FilingAdvisorClient.StartSetupSchemaSessionAsync(
            token,
            _semantic.RecordDeviceBorrowerFailure,
            false,
            Reasoner,
            ReasonerUse.SetupDesign);
        session.Budgets = _semantic.SetupBudgets;
        session.DesignsAtOnce = asksAtOnce;
        return session;
    }

    /// <summary>Aligns one setup group session with this pipeline's configured controller and fan-out width.</summary>
    private void ConfigureSetupSession(FilingAdvisorClient.SetupSchemaSession session, int designsAtOnce)
    {
        // The same three settings apply to every session made by StartSetupTypeSessionAsync, so
        // its sessions share this pipeline's controller and budgets.
        session.SetupDesign = _semantic.SetupDesign;
        session.DesignsAtOnce = designsAtOnce;
        session.Budgets = _semantic.SetupBudgets;
    }

    private async Task<FilingAdvisorClient.SetupSchemaSession> StartSetupTypeSessionAsync(int designsAtOnce, CancellationToken token)
    {
        // Unlike the question session, this one passes the visual-evidence switch read from the
        // environment.
        var session = await FilingAdvisorClient.StartSetupSchemaSessionAsync(
            token,
            _semantic.RecordDeviceBorrowerFailure,
            SetupVisualEvidenceEnabled(),
            Reasoner,
            ReasonerUse.SetupDesign);
        ConfigureSetupSession(session, designsAtOnce);
        return session;
    }

    /// <summary>
    /// One activity per design change, under fixed stage and state strings, naming the changed
    /// type. It carries the designed and total counts as they stand at that moment.
    /// </summary>
    internal static PipelineActivity DesignActivity(SetupDesignChange change, BootstrapSchemaProgress counts)
        => new("bootstrap:fields", "learning", "started", DesignLabel(change), null, 0, change.PreviewPath, null, null,
            [change.Type], counts.DesignedCount, counts.Total, 0, null, 0, 0, Design: change.Snapshot);

    /// <summary>The running row's label for a field setup in one change: the single type's name, or how many document types were
    /// on the ask at once — one row regardless, since choosing fields is one in-flight design.</summary>
    internal static string DesignLabel(SetupDesignChange change)
    {
        // Counts snapshot types with asks in flight. At zero or one it names the change's own
        // type; with 3 asking, the label reads "3 document types at once".
        var designedAtOnce = change.Snapshot.Types.Count(type => type.Asking > 0);
        return designedAtOnce <= 1
            ? "Choosing useful fields for " + change.Type
            : $"Choosing useful fields for {designedAtOnce} document types at once";
    }

    /// <summary>
    /// Preselects the discovered fields against the matched reference family and the reasoner's field facts,
    /// and describes the fields that remain.
    /// </summary>
    private static (LabUsefulFieldDiscoveryResult Discovery, IReadOnlyDictionary<string, string> Descriptions) PreselectWithFacts(
        string documentType,
        LabUsefulFieldDiscoveryResult discovered,
        IReadOnlyList<string> sampleTexts,
        IReadOnlyList<IReadOnlyList<PageResult>> sampleDocuments,
        FilingAdvisorClient.SetupSchemaSession? reasoner,
        Action<SetupSchemaDecisionReceipt>? record)
    {
        // With no reasoner, the family is matched from a null review and there are no facts.
        var family = SetupSchemaCoverage.MatchedReference([reasoner?.LastReferenceReview]);
        var facts = reasoner?.FieldFacts;
        // Absences are confirmed on the facts before they are passed to Preselect.
        facts?.ConfirmAbsent(SetupEssentialFields.Resolve(documentType, discovered.DocumentFields, family), sampleDocuments, documentType);
        var adjudicated = SetupEssentialFields.Preselect(documentType, discovered, sampleTexts, family, facts);
        // The family is resolved again against the adjudicated fields, because preselection may
        // have changed the field list.
        var resolvedFamily = SetupEssentialFields.Resolve(documentType, adjudicated.DocumentFields, family);
        var descriptions = SetupFieldDescriptions.Describe(documentType, adjudicated.DocumentFields, sampleTexts, sampleDocuments, resolvedFamily, facts);
        // A receipt is recorded only when both a reasoner and a recorder are supplied.
        if (reasoner is not null && record is not null)
            record(reasoner.CaptureFacts(documentType, sampleTexts, adjudicated, descriptions));
        // Logged only when at least one field was described; missing facts are reported as zero
        // roles.
        if (descriptions.Count > 0)
            EngineLog.Write(
                $"Setup field descriptions: {descriptions.Count} of {adjudicated.DocumentFields.Count} field(s) described; " +
                $"{facts?.Roles.Count ?? 0} role(s) bound by the reasoner, {facts?.AbsentRoles.Count ?? 0} confirmed absent.");
        return (adjudicated, descriptions);
    }

    /// <summary>The design's declared per-field kinds, applied to whatever fields the saved schema carries, with the
    /// locally inferred kind remaining for any field the design did not kind.</summary>
    private static IReadOnlyDictionary<string, string> DesignedKinds(string documentType, FilingAdvisorClient.SetupSchemaSession.DesignedType designed, IReadOnlyList<string> fields, FilingAdvisorClient.SetupSchemaSession reasoner)
    {
        // Duplicates are removed first so ToDictionary does not throw on a repeated field. A blank
        // or missing designed kind falls back to InferFastBootstrapFieldKind.
        return fields.Distinct(StringComparer.Ordinal).ToDictionary(
            field => field,
            field => designed.Kinds.TryGetValue(field, out var kind) && !string.IsNullOrWhiteSpace(kind)
                ? kind
                : InferFastBootstrapFieldKind(field), StringComparer.Ordinal);
    }
}
