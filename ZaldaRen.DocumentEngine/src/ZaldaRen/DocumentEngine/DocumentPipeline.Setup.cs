using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
namespace ZaldaRen.DocumentEngine;

internal sealed partial class DocumentPipeline : IDisposable
{
    /// <summary>The setup's own form of <c>DesignSetupTypeAsync</c>: the type's name first; the
    /// design itself is the one of the documents-first form.</summary>
    private Task<SetupTypeDesign?> DesignSetupTypeAsync(
        string documentType,
        IReadOnlyList<IReadOnlyList<PageResult>> documents,
        IReadOnlyList<string?> workItemKeys,
        IReadOnlyList<int?> setupTokenCounts,
        FilingAdvisorClient.SetupSchemaSession setupReasoner,
        SemanticWorkContext semanticScope,
        SetupDesignProgress? design = null,
        Action<SetupSchemaDecisionReceipt>? recordSchemaDecision = null,
        Action? countCoverageQuestion = null,
        CancellationToken schemaToken = default)
        => DesignSetupTypeAsync(documents, documentType, semanticScope, setupTokenCounts, setupReasoner, design,
            recordSchemaDecision, countCoverageQuestion, schemaToken);

    /// <summary>
    /// Which of the recovered documents' types this setup still has to design -
    /// every recovered document type this setup does not already hold a recorded
    /// design for, named once, in document order, excluding the unclassified
    /// bootstrap type.
    /// </summary>
    internal static IReadOnlyList<string> RecoveredSetupTypesToDesign(
        IReadOnlyList<DocumentResult> recovered,
        IEnumerable<SetupSchemaDecisionReceipt> recorded)
    {
        // Design receipts are matched ignoring case, the same way as the type names.
        var designed = recorded.Select(r => r.DocumentType)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        // A null recovered document contributes a null type. Distinct keeps the first occurrence,
        // so the result stays in document order.
        var types = recovered.Select(document => document?.DocumentType)
            .Where(type => !IsUnclassifiedBootstrapType(type) && !designed.Contains(type))
            .Distinct(StringComparer.OrdinalIgnoreCase);
        return [.. types];
    }

    /// <summary>
    /// Designs, again, the fields of every document type recovery found whose
    /// schema was lost, using this setup's own readings of the recovered
    /// documents. A type that finds no complete example within the evidence
    /// budget keeps no design receipt.
    /// </summary>
    internal async Task DesignRecoveredSetupTypesAsync(
        IReadOnlyList<PageGroup> groups,
        IReadOnlyList<DocumentResult> recovered,
        IReadOnlyList<string> workItemKeys,
        SemanticWorkContext semanticScope,
        IReadOnlyList<SetupSchemaDecisionReceipt> recorded,
        Action<SetupSchemaDecisionReceipt> recordSchemaDecision,
        Action<PipelineActivity>? reportActivity,
        CancellationToken cancellationToken)
    {
        var types = RecoveredSetupTypesToDesign(recovered, recorded);
        if (types.Count == 0)
        {
            return;
        }
        // This combines the indexes of all types, sorted, and is used only for the count in the
        // log.
        var recoveredIndexes = types
            .SelectMany(RecoveredGroupIndexesOf)
            .Order()
            .ToArray();
        EngineLog.Write($"Setup resumed: designing {types.Count} document type(s) again from {recoveredIndexes.Length} recovered document(s); their readings stand.");
        var setupEvidence = new Dictionary<string, SetupDesignEvidence>(StringComparer.OrdinalIgnoreCase);
        using (ProgressStream.Phase("Measuring the samples"))
        {
            // Each type's set is the pages of the documents recovery found for THAT type.
            foreach (var type in types)
            {
                setupEvidence[type] = await SetupDesignEvidenceAsync(
                    [.. RecoveredGroupIndexesOf(type).Select(index => (IReadOnlyList<PageResult>)groups[index].Pages)],
                    CountSetupEvidenceTokensAsync,
                    cancellationToken);
            }
        }
        // The phase is disposed by hand once the session has started, so progress stops showing
        // "loading" while the design runs.
        var loadingFieldModel = ProgressStream.Phase("Loading the setup model");
        // The reasoner device stays borrowed for the whole session and every type's design.
        using (await BorrowReasonerDeviceAsync(cancellationToken, 11264, null, null))
        {
            await using var setupReasoner = await FilingAdvisorClient.StartSetupSchemaSessionAsync(
                cancellationToken, _semantic.RecordDeviceBorrowerFailure,
                SetupVisualEvidenceEnabled(), Reasoner, ReasonerUse.SetupDesign);
            loadingFieldModel.Dispose();
            ConfigureSetupSession(setupReasoner, designsAtOnce: 1);
            foreach (var type in types)
            {
                var indexes = RecoveredGroupIndexesOf(type);
                // Each type came from the recovered list, so it has at least one index and the
                // first group's first page exists.
                reportActivity?.Invoke(new PipelineActivity(
                    "bootstrap:fields", "learning", "started",
                    "Choosing useful fields for " + type,
                    PreviewPath: groups[indexes[0]].Pages[0].PreviewPath));
                var result = await DesignSetupTypeAsync(
                    type,
                    setupEvidence[type].Documents,
                    [.. indexes.Select(index => workItemKeys[index])],
                    setupEvidence[type].Counts,
                    setupReasoner,
                    semanticScope,
                    design: null,
                    recordSchemaDecision,
                    countCoverageQuestion: null,
                    cancellationToken);
                // A type with no result is skipped, so its receipt is still missing and a later
                // resume tries it again.
                if (result is null)
                {
                    EngineLog.Write($"Setup resumed: a recovered type had no complete example within the evidence budget; it keeps no design receipt.");
                    continue;
                }
                EngineLog.Write($"Setup resumed: a recovered type designed again with {result.Discovered.DocumentFields.Count} field(s).");
            }
        }

        int[] RecoveredGroupIndexesOf(string type) =>
            [.. Enumerable.Range(0, recovered.Count)
                .Where(index => string.Equals(recovered[index]?.DocumentType, type, StringComparison.OrdinalIgnoreCase))];
    }

    /// <summary>
    /// Asks the reader for a document type within the protocol's boundary time
    /// limit. A blank answer, a failure or an expired limit retires the ask
    /// rather than answering it.
    /// </summary>
    internal static async Task<string?> AskReasonerTypeAsync(
        Func<CancellationToken, Task<string>> ask,
        SetupTypeTally tally,
        CancellationToken cancellationToken)
    {
        void Retire(bool orphan)
        {
            tally.Abstained++;
            if (orphan)
            {
                tally.TimedOut++;
            }
        }

        using var limit = new CancellationTokenSource(SemanticExtractionClient.BoundaryWindowTimeout);
        // Linking the tokens means either the caller's cancellation or the time limit stops the
        // ask.
        using var bounded = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, limit.Token);
        var outstanding = ask(bounded.Token);
        try
        {
            var answer = await outstanding.ConfigureAwait(false);
            if (!string.IsNullOrWhiteSpace(answer))
            {
                return answer;
            }
            Retire(orphan: false);
        }
        catch when (cancellationToken.IsCancellationRequested)
        {
            Retire(orphan: false);
            throw new OperationCanceledException(cancellationToken);
        }
        // The time limit ran out: the ask is left behind as an orphan.
        catch (OperationCanceledException)
        {
            Retire(orphan: false);
            Retire(orphan: true);
        }
        catch
        {
            Retire(orphan: false);
        }
        return null;
    }

    /// <summary>
    /// Whether a failure belongs to ONE document's reading rather than to the
    /// machine's link to its reader. An unavailable reader, an unreachable model
    /// or a recoverable outage is never charged to one document.
    /// </summary>
    internal static bool IsOneDocumentsTypeFailure(Exception failure) =>
        failure is System.Text.Json.JsonException or InvalidDataException or
            KeyNotFoundException or FormatException or
            TimeoutException or OperationCanceledException or HttpRequestException or
            InvalidOperationException &&
        failure is not SetupReaderUnavailableException &&
        ModelReachability.WhyUnreachable(failure) is null &&
        !SetupOutageWait.IsOutage(failure);

    internal static bool IsTimeout(Exception failure)
    {
        // The inner-exception chain is walked, so a timeout wrapped in another exception still
        // counts.
        for (Exception? next = failure; next is not null; next = next.InnerException)
        {
            if (next is TimeoutException or OperationCanceledException)
                return true;
        }

        return false;
    }

    /// <summary>
    /// Whether setup finds, reads and understands documents together instead of
    /// reading them all first.
    /// </summary>
    /// <remarks>
    /// Off when the caller asked for a limited, re-read or relabelled run, when
    /// work is still pending in the journal, when there is no second file or no
    /// known document type, or when the separation mode does not decide
    /// boundaries and the boundary cascade is off.
    /// </remarks>
    private bool StreamsUnderstanding(
        int files, int documentTypes, int? maxDocumentsToUnderstand,
        IWaveJournal? journal, bool reread, bool learningFramesOnly,
        SemanticWorkContext scope, bool labOverlap, int truthSupplied,
        string separationMode, string separationBarcodeText)
    {
        // Any of these conditions makes setup read all pages first. A pending journal would
        // otherwise mix resumed work with streamed work.
        if (!StreamedUnderstanding.On ||
            files < 2 || documentTypes == 0 ||
            maxDocumentsToUnderstand is not null ||
            journal is null ||
            journal.Pending.Pages > 0 || journal.Pending.Documents > 0 ||
            reread || learningFramesOnly || labOverlap || truthSupplied > 0 ||
            scope.OcrProfile == "enhanced" ||
            _helpers?.Count > 0)
        {
            return false;
        }
        // Streaming needs something to decide document boundaries, either the cascade or a
        // separation mode that decides them.
        if (!UseBoundaryCascade &&
            !SeparationMode.DecidesBoundaries(separationMode, separationBarcodeText))
        {
            return false;
        }
        return PageAndDocumentReadingOverlap(LocalOcr?.StartupLanePlan, ReaderRunsOnProcessor);
    }

    /// <summary>
    /// Whether page reading can run BESIDE the document readers' own device:
    /// only when the shared OCR engine's startup lane plan uses the GPU and
    /// names its lane cards.
    /// </summary>
    internal bool PageReadingBesideReaders =>
        LocalSharedOcr?.StartupLanePlan is { UsesGpu: true, LaneCards: { } };

    /// <summary>
    /// Whether reading DOCUMENT TYPES may share the readers' device at all under the
    /// supplied local-OCR lane plan and reader placement.
    /// </summary>
    internal static bool PageAndDocumentReadingOverlap(
        ResourceBudget.OcrLanePlan? localOcrPlan,
        bool readerOnProcessor)
    {
        if (localOcrPlan is null)
        {
            // No local OCR lanes were planned, so nothing competes for the device.
            return true;
        }
        // On a GPU lane plan, overlap needs named lane cards or a reader on the processor. On a
        // processor-only plan, overlap needs the reader off the processor.
        if (localOcrPlan.UsesGpu)
        {
            return localOcrPlan.LaneCards is not null || readerOnProcessor;
        }

        return !readerOnProcessor;
    }

    internal async Task<IReadOnlyList<SuggestedTypeField>> DesignSuggestedTypeFieldsAsync(
        string typeName,
        IReadOnlyList<IReadOnlyList<PageResult>> documents,
        SemanticWorkContext semanticScope,
        CancellationToken cancellationToken,
        Func<bool>? giveWay = null,
        Action? holdsSharedDevice = null)
    {
        // The type is designed from these documents the way setup designs a type: the documents
        // that fit the evidence budget, on the reasoner's device, which gives way to reading.
        var evidence = await SetupDesignEvidenceAsync(documents, CountSetupEvidenceTokensAsync, cancellationToken);
        using var device = await BorrowReasonerDeviceAsync(cancellationToken, 11264, giveWay);
        if (device is not GraphicsPlacement.ReasonerCardLease and not NoDeviceBorrowed)
            holdsSharedDevice?.Invoke();
        await using var setupReasoner = await FilingAdvisorClient.StartSetupSchemaSessionAsync(
            cancellationToken, _semantic.RecordDeviceBorrowerFailure,
            SetupVisualEvidenceEnabled(), Reasoner, ReasonerUse.SetupDesign);
        ConfigureSetupSession(setupReasoner, designsAtOnce: 1);
        var design = await DesignSetupTypeAsync(evidence.Documents, typeName, semanticScope, evidence.Counts,
            setupReasoner, null, null, null, cancellationToken);
        // No design is treated as a failure rather than as an empty field list.
        if (design is null)
        {
            throw new InvalidOperationException($"The reasoner learned no fields for {typeName}, which discovery pass promises before a schema is declared.");
        }

        var suggester = new FieldSuggester
        {
            design = design,
            kinds = await setupReasoner.ClassifyFieldKindsAsync(typeName, design.Discovered.DocumentFields, design.Examples, cancellationToken)
        };
        return [.. design.Discovered.DocumentFields.Select(suggester.BuildSuggestedField)];
    }

    /// <summary>
    /// This is true when no document could be counted. It is also true for an empty list.
    /// </summary>
    internal static bool SuggestedTypeDesignCannotCount(IReadOnlyList<int?> tokenCounts) =>
        tokenCounts.All(count => count is null);

    /// <summary>
    /// The reader's own answer as a type name, when it IS one: not blank, not a
    /// non-answer, and not "Unclassified document".
    /// </summary>
    internal static string? ReaderOwnTypeName(string? name)
    {
        if (!string.IsNullOrWhiteSpace(name) &&
            !IsUnclassifiedBootstrapType(name) &&
            !CanonicalTypeName(name).Equals("Unclassified document", StringComparison.OrdinalIgnoreCase))
        {
            return CanonicalTypeName(name);
        }

        return null;
    }

    internal static bool ReadHasValuesFor(SemanticExtraction extraction, DocumentTypeSchema settled)
    {
        // A read has values for the settled schema when one of its settled fields holds a value
        // that is not blank.
        var filter = new SettledFieldFilter
        {
            settledFieldNames = settled.Fields.Select(f => f.Name).ToHashSet(StringComparer.OrdinalIgnoreCase)
        };
        return extraction.Fields.Any(filter.IsSettled);
    }

    /// <summary>
    /// Resolves what the configured reader said to ONE configured document type,
    /// or to the reader's own type name when it names none.
    /// </summary>
    internal static async Task<(DocumentTypeSchema? Schema, string? ReaderOwnType)> ResolveUnmatchedSchemaAsync(
        IReadOnlyList<DocumentTypeSchema> schemas,
        Func<IReadOnlyList<string>, CancellationToken, Task<string>> classifyKnownOrNew,
        CancellationToken cancellationToken,
        bool matchContained = false)
    {
        // An empty configured set is rejected before the reader is asked.
        if (schemas.Count == 0)
        {
            throw new ArgumentException("At least one configured type is required.", nameof(schemas));
        }
        var named = await classifyKnownOrNew([.. schemas.Select(schema => schema.Name)], cancellationToken);
        // A classification reading names the type the document answers to, so
        // only an exact match counts unless containment is asked for.
        var exact = matchContained
            ? MatchConfiguredType(named, schemas)
            : MatchConfiguredTypeByName(named, schemas);
        // When nothing matches, the reader's own name is kept only if it is a real type name.
        return exact is not null
            ? (exact, null)
            : (null, ReaderOwnTypeName(named));
    }

    /// <summary>
    /// Resolves a classification reply to a configured type by its exact name,
    /// then by its canonical name. A blank reply, a non-answer or "Unclassified
    /// document" resolves to none.
    /// </summary>
    internal static DocumentTypeSchema? MatchConfiguredTypeByName(
        string? named,
        IReadOnlyList<DocumentTypeSchema> documentTypes)
    {
        if (string.IsNullOrWhiteSpace(named))
        {
            return null;
        }

        var canonical = CanonicalTypeName(named);
        if (IsUnclassifiedBootstrapType(canonical) ||
            canonical.Equals("Unclassified document", StringComparison.OrdinalIgnoreCase))
        {
            return null;
        }

        // The raw reply is tried first, then its canonical form.
        return documentTypes.FirstOrDefault(schema => schema.Name.Equals(named, StringComparison.OrdinalIgnoreCase)) ??
            documentTypes.FirstOrDefault(schema => schema.Name.Equals(canonical, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// NARROWS a configured schema set before a document is designed against it.
    /// A set of one needs no narrowing; a printed heading that names a configured
    /// schema decides it; otherwise the reader classifies among the names, and a
    /// reading that matches no configured type falls back to the full set.
    /// </summary>
    internal static async Task<IReadOnlyList<DocumentTypeSchema>> NarrowLargeSchemaAsync(
        IReadOnlyList<DocumentTypeSchema> schemas,
        Func<IReadOnlyList<string>, CancellationToken, Task<string>> classify,
        CancellationToken cancellationToken,
        DocumentTypeSchema? printedHeading = null)
    {
        // A set of zero or one is returned unchanged, without asking the reader.
        if (schemas.Count <= 1)
        {
            return schemas;
        }
        // The heading matches by reference or by name ignoring case, so a copy of a configured
        // schema still decides.
        var headed = printedHeading is null ? null : schemas.FirstOrDefault(schema =>
            schema == printedHeading || schema.Name.Equals(printedHeading.Name, StringComparison.OrdinalIgnoreCase));
        if (headed is not null)
        {
            return [headed];
        }

        var named = MatchConfiguredType(
            await classify([.. schemas.Select(type => type.Name)], cancellationToken),
            schemas);
        // A reading that names no configured type keeps every candidate.
        return named is null ? schemas : [named];
    }

    /// <summary>
    /// The configured type the first page's printed title names. Only confidently
    /// read lines at the top of the page compete. When no top line names exactly
    /// one type, a single tallest line, large against the page's median text and
    /// inside the header band, may name it together with the one smaller line
    /// just above it. The named lines must not be outranked by a taller line in
    /// the header band.
    /// </summary>
    internal static DocumentTypeSchema? MatchFirstPrintedConfiguredType(
        IReadOnlyList<PageResult> pages,
        IReadOnlyList<DocumentTypeSchema> schemas)
    {
        if (pages.Count == 0 || schemas.Count == 0)
        {
            return null;
        }

        // Only the first page is searched, and blank lines are ignored.
        var lines = pages[0].Lines
            .Where(line => !string.IsNullOrWhiteSpace(line.Text))
            .ToList();
        if (lines.Count == 0)
        {
            return null;
        }

        var boxed = lines
            .Where(line => line.Polygon.Count > 0)
            .Select(line =>
            {
                var top = line.Polygon.Min(point => point.Y);
                var bottom = line.Polygon.Max(point => point.Y);
                return (Line: line, Top: top, Bottom: bottom, Height: bottom - top,
                    Left: line.Polygon.Min(point => point.X),
                    Right: line.Polygon.Max(point => point.X));
            })
            .Where(line => line.Height > 0)
            .ToList();

        // Only lines read with confidence 0.80 or higher compete as title lines or feed the
        // median. Less confident lines still count toward page extent and towering.
        var confident = boxed.Where(line => line.Line.Confidence >= 0.80).ToList();
        if (confident.Count == 0)
        {
            return null;
        }

        var orderedHeights = confident.Select(line => line.Height).Order().ToArray();
        var middle = orderedHeights.Length / 2;
        // For an even count, the two middle heights are averaged. Heights 10, 12, 14 and 20 give a
        // median of 13.
        var medianHeight = orderedHeights.Length % 2 == 0
            ? (orderedHeights[middle - 1] + orderedHeights[middle]) / 2d
            : orderedHeights[middle];
        if (medianHeight <= 0)
        {
            return null;
        }

        var pageTop = boxed.Min(line => line.Top);
        var pageBottom = boxed.Max(line => line.Bottom);
        // The tolerance is 10% of the median height, but never below 2 units. A median of 12 gives
        // 2, since 1.2 is raised to 2; a median of 40 gives 4.
        var topmostTolerance = Math.Max(2d, medianHeight * 0.10);
        var titleLines = confident
            .Where(line => line.Top <= pageTop + topmostTolerance)
            .ToArray();
        // The header band is the top 20% of the page's text span. Text from 50 to 1050 gives a
        // band bottom of 250.
        var headerBottom = pageTop + (pageBottom - pageTop) * 0.20;

        var matches = schemas
            .Where(schema => titleLines.Any(line => line.Line.Text!.Contains(schema.Name, StringComparison.OrdinalIgnoreCase)))
            .ToList();
        // Two configured names on the top lines are ambiguous, so no type is chosen rather than
        // guessing between them.
        if (matches.Count > 1)
        {
            return null;
        }

        var witnesses = new List<OcrLine>();
        if (matches.Count == 1)
        {
            // The first top line that contains the matched name is the witness.
            witnesses.Add(titleLines.First(line => line.Line.Text!.Contains(matches[0].Name, StringComparison.OrdinalIgnoreCase)).Line);
        }
        else
        {
            var tallest = boxed.Max(line => line.Height);
            // A tie for tallest names no title. The tallest is taken from all boxed lines, so a
            // tallest line that is not confident also rejects the page at the next check.
            var tallestLines = boxed.Where(line => line.Height == tallest).ToArray();
            if (tallestLines.Length != 1)
            {
                return null;
            }
            var large = tallestLines[0];
            // The large line must be confident, at least 1.5 times the median height, and start
            // inside the header band. With a median of 12, it needs a height of 18 or more.
            if (large.Line.Confidence < 0.80 || large.Height < medianHeight * 1.5 || large.Top > headerBottom)
            {
                return null;
            }

            // The prefix must end at or above the large line's top, with a gap no larger than the
            // large line's height. For a large line with top 100 and height 30, a line whose
            // bottom is 75 (gap 25) qualifies, and one whose bottom is 60 (gap 40) does not.
            var prefixes = confident
                .Where(line => line.Line != large.Line && line.Bottom <= large.Top && large.Top - line.Bottom <= large.Height)
                .ToArray();
            if (prefixes.Length != 1)
            {
                return null;
            }
            var prefix = prefixes[0];

            // The prefix and large line are joined with a space, so a name split across the two
            // lines can match, and exactly one schema must match.
            matches = schemas
                .Where(schema => (prefix.Line.Text + " " + large.Line.Text).Contains(schema.Name, StringComparison.OrdinalIgnoreCase))
                .ToList();
            if (matches.Count != 1)
            {
                return null;
            }
            witnesses.Add(prefix.Line);
            witnesses.Add(large.Line);
        }

        // The title is accepted only if no other header-band line is taller than every witness.
        // For example, witnesses of heights 30 and 18 are outranked by a header line of height 32,
        // but not by one of height 25.
        if (!boxed.Any(line => !witnesses.Contains(line.Line) && line.Top <= headerBottom &&
                boxed.Where(witness => witnesses.Contains(witness.Line)).All(witness => line.Height > witness.Height)))
        {
            return matches[0];
        }

        return null;
    }
}
