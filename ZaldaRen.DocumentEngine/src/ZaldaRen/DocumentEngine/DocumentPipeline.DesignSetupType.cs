/*
 * Turns a filing type's example documents into a field schema and returns it with the evidence
 * that produced it, or null when no example fits the evidence budget. Each document's pages become
 * one evidence text with a token count, and the examples that fit the budget are kept. A single
 * model ask, reasoner discovery or semantic discovery then proposes fields, and a second coverage
 * round can add more. Reasoner results are reviewed or aligned, every schema decision goes to the
 * optional recorder, and essential fields are preselected last.
 */
using System.Data.Common;
using System.Text.Json;
using Microsoft.Win32;
using SkiaSharp;

namespace ZaldaRen.DocumentEngine;

internal sealed partial class DocumentPipeline : IDisposable
{
    /// <summary>
    /// Designs a filing type from its example documents: picks the examples
    /// that fit the setup evidence budget, discovers the type's fields, adds
    /// what the coverage examples show, reviews the combined selection and
    /// preselects its essential fields.
    /// </summary>
    private async Task<SetupTypeDesign?> DesignSetupTypeAsync(
        IReadOnlyList<IReadOnlyList<PageResult>> documents, string documentType,
        SemanticWorkContext semanticScope,
        IReadOnlyList<int?>? setupTokenCounts,
        FilingAdvisorClient.SetupSchemaSession? setupReasoner,
        SetupDesignProgress? design,
        Action<SetupSchemaDecisionReceipt>? recordSchemaDecision,
        Action? countCoverageQuestion,
        CancellationToken schemaToken)
    {
        // Faster mode is chosen only by the exact preference string "faster"; it limits the design
        // to a single chosen example.
        bool fasterBootstrap = semanticScope.ExtractionPreference == "faster";
        // Each document's page texts are combined into one evidence string, so the text, token
        // count and document lists below all share one index per document.
        var pageTexts = documents.Select(
            pages => BuildBootstrapSchemaEvidence([.. pages.Select(
                page => page.Text)])).ToArray();
        // Counts supplied by the caller are reused; otherwise every evidence string is counted
        // here, which is a model service call.
        setupTokenCounts ??=
            await _semantic.CountTokensAsync(pageTexts, schemaToken);
        int? sampleIndex = fasterBootstrap
            ? SelectFasterBootstrapExample(setupTokenCounts) : null;
        // In faster mode, having no qualifying example ends the design at once and leaves
        // discovery recovery to the caller.
        if (fasterBootstrap && sampleIndex is null)
        {
            EngineLog.Write($"Faster schema: no complete example fits the schema evidence budget; using existing discovery recovery.");
            return null;
        }
        var sampleTexts = new List<string>();
        var evidencePages = new List<PageResult>();
        var evidenceDocuments = new List<IReadOnlyList<PageResult>>();
        var includedDocuments = new HashSet<int>();
        int sampleTokenCount = 0;
        // Documents are admitted in input order against a running token total, so earlier examples
        // take the budget first and a later one is skipped, not truncated, when it would not fit.
        for (int documentIndex = 0; documentIndex < pageTexts.Length; documentIndex++)
        {
            if (fasterBootstrap && documentIndex != sampleIndex) continue;
            // Only admitted documents add to the total, so each fit check sees just the tokens
            // already taken.
            int? tokenCount = setupTokenCounts[documentIndex];
            if (!FastBootstrapSampleFits(tokenCount, sampleTokenCount)) continue;
            sampleTexts.Add(pageTexts[documentIndex]);
            evidenceDocuments.Add(documents[documentIndex]);
            includedDocuments.Add(documentIndex);
            evidencePages.AddRange(documents[documentIndex]);
            sampleTokenCount += tokenCount!.Value;
        }
        // No example made it in whole, so no type is designed from partial evidence.
        if (sampleTexts.Count == 0)
        {
            EngineLog.Write(
                $"Setup design: none of a type's {documents.Count} document(s) fits the setup evidence budget whole; the type is not designed.");
            return null;
        }
        bool fastProcessorSetup = setupReasoner?.FastProcessorSetup ?? false;
        // The already-included set goes along with the budget, which is the processor-setup budget
        // in fast processor setup and 5000 tokens otherwise.
        IReadOnlyList<int> coverageExampleIndexes = SelectBootstrapCoverageExamples(
            setupTokenCounts, includedDocuments,
            fastProcessorSetup ? ProcessorSetupCoverageTokens() : 5000);
        string[] coverageTexts = [.. coverageExampleIndexes.Select(
            index => pageTexts[index])];
        var coveragePages = coverageExampleIndexes.SelectMany(
            i => documents[i]).ToArray();
        // The planned stages depend on fast setup, on whether coverage examples exist and on
        // whether the schema library holds more than 12 families; the previews list evidence pages
        // before coverage pages.
        design?.Plan(
            documentType,
            SetupQuestionPlan.Stages(
                !fastProcessorSetup,
                coverageTexts.Length > 0,
                SetupSchemaLibrary.Families.Length > 12,
                setupReasoner?.DesignStep),
            [.. evidencePages.Concat(coveragePages).Select(
                page => page.PreviewPath)]);
        // This scope is used only by faster semantic discovery; the default path builds its own
        // scope from the same pages.
        SemanticWorkContext evidenceScope = semanticScope.ForDocument(evidencePages);
        // Evidence documents come first and coverage documents follow, matching the order of the
        // combined sample and coverage texts.
        var oneShotEvidenceDocuments = evidenceDocuments.Concat(
            coverageExampleIndexes.Select(
                exampleIndex => documents[exampleIndex])).ToArray();
        bool setupEvidenceWidened = false;
        // The `??` applies before the conditional, so one-shot evidence is built only when the
        // reasoner exists and requests one-shot setup; otherwise it stays null and the widened
        // flag stays false.
        IReadOnlyList<string>? oneShotSampleTexts =
            setupReasoner?.OneShotProcessorSetup ?? false
            ? ProcessorOneShotSetup.AskEvidence(
                oneShotEvidenceDocuments, documentType,
                out setupEvidenceWidened) : null;
        if (oneShotSampleTexts is not null)
            EngineLog.Write(
                $"Setup design, one-shot lab: {oneShotSampleTexts.Count} sample(s), widened={setupEvidenceWidened},{oneShotSampleTexts.Sum(text => text.Length)} character(s) of evidence (full: {sampleTexts.Concat(coverageTexts).Sum(text => text.Length)}).");
        // A whole-type design is requested only in one-ask-per-type mode, and it receives all
        // sample and coverage texts together.
        FilingAdvisorClient.SetupSchemaSession.DesignedType? designed =
            setupReasoner is { SetupDesign: SetupDesignMode.OneAskPerType } ? await setupReasoner.DesignSetupSchemaAsync(
                documentType,
                [.. sampleTexts, .. coverageTexts],
                oneShotSampleTexts,
                oneShotEvidenceDocuments, schemaToken) : null;
        // The first proposal comes from the designed schema if there is one, else from reasoner
        // discovery, else from faster or default semantic discovery.
        LabUsefulFieldDiscoveryResult selection = designed is not null
            ? designed.Schema
            : setupReasoner is not null ? await setupReasoner.DiscoverAsync(
                documentType, sampleTexts, schemaToken,
                evidenceDocuments) :
            fasterBootstrap
                ? await _semantic.DiscoverFasterBootstrapSchemaAsync(
                    documentType, sampleTexts, schemaToken, evidenceScope)
            : await _semantic.DiscoverUsefulFieldsFromExamplesAsync(
                documentType, sampleTexts, schemaToken,
                semanticScope.ForDocument(evidencePages));
        if (setupReasoner is not null)
            recordSchemaDecision?.Invoke(setupReasoner.CaptureDecision(
                documentType, sampleTexts, selection));
        // A coverage round runs unless there is already a designed type, or there are at least
        // four fields and no coverage examples. With three fields and no coverage examples, it
        // reruns on the sample texts and keeps independent fields.
        if (designed is null &&
            !(selection.DocumentFields.Count >= 4 && coverageTexts.Length == 0))
        {
            countCoverageQuestion?.Invoke();
            // The keep-independent flag reaches only the semantic discovery calls, not the
            // reasoner.
            bool keepIndependentFields = selection.DocumentFields.Count < 4;
            string[] coverageBase = coverageTexts.Length > 0 ? coverageTexts :
                sampleTexts.ToArray();
            PageResult[] coverageScopePages = coveragePages.Length > 0 ? coveragePages :
                evidencePages.ToArray();
            SemanticWorkContext coverageScope =
                semanticScope.ForDocument(coverageScopePages);
            LabUsefulFieldDiscoveryResult coverageSelection =
                setupReasoner is not null ? await setupReasoner.DiscoverAsync(
                    documentType, coverageBase,
                    schemaToken,
                    coverageExampleIndexes.Any() ? [.. coverageExampleIndexes.Select(
                        exampleIndex => documents[exampleIndex]
                    )] : evidenceDocuments
                )
                :
                fasterBootstrap
                    ? await _semantic.DiscoverFasterBootstrapSchemaAsync(
                        documentType, coverageBase, schemaToken,
                        coverageScope,
                        keepIndependentFields)
                : await _semantic.DiscoverUsefulFieldsFromExamplesAsync(
                        documentType, coverageBase, schemaToken,
                        coverageScope,
                        keepIndependentFields);
            if (setupReasoner is not null)
                recordSchemaDecision?.Invoke(setupReasoner.CaptureDecision(
                    documentType, coverageBase, coverageSelection));
            // The final argument tells the combine step that the second round reused the sample
            // texts, not separate coverage examples.
            selection = SetupSchemaCoverage.CombineIndependent(
                selection, coverageSelection, coverageTexts.Length == 0);
        }
        // Fast processor setup aligns the fields without a model call. Otherwise the reasoner
        // reviews the combined fields, merges coverage and adds critical omissions, in that order,
        // and each stage's result feeds the next.
        if (designed is null && setupReasoner is not null && fastProcessorSetup)
        {
            selection = setupReasoner.AlignWithoutModel(documentType, selection);
            recordSchemaDecision?.Invoke(setupReasoner.CaptureDecision(
                documentType,
                [.. sampleTexts, .. coverageTexts],
                selection));
        }
        else if (designed is null && setupReasoner is not null)
        {
            string[] rankingTexts = [.. sampleTexts, .. coverageTexts];
            selection = await setupReasoner.ReviewCombinedAsync(
                documentType, selection, rankingTexts, schemaToken);
            recordSchemaDecision?.Invoke(setupReasoner.CaptureDecision(
                documentType, rankingTexts, selection));
            // The merge gets an empty extra-field list and the reference match read from the
            // reasoner's last reference review after the review step above.
            selection = selection with
            {
                DocumentFields = await setupReasoner.MergeCoverageAsync(
                    documentType, selection.DocumentFields, [],
                    rankingTexts, recordSchemaDecision,
                    schemaToken,
                    matchedReference: SetupSchemaCoverage.MatchedReference(
                        setupReasoner.LastReferenceReview))
            };
            selection = await setupReasoner.AddCriticalOmissionsAsync(
                documentType, selection, rankingTexts, schemaToken);
        }
        // Placements are filled only for a designed type and stay null on every other path.
        IReadOnlyDictionary<string, string>? preselectedPlacements = null;
        if (designed is not null)
        {
            (selection, preselectedPlacements) = PreselectWithFacts(
                documentType, selection, [.. sampleTexts, .. coverageTexts],
                oneShotEvidenceDocuments, setupReasoner, recordSchemaDecision);
        }
        else
        {
            // Without a reasoner, the reference passed here is whatever the matcher gives for a
            // null review.
            selection = SetupEssentialFields.Preselect(
                documentType, selection,
                [.. sampleTexts, .. coverageTexts],
                SetupSchemaCoverage.MatchedReference(
                    setupReasoner?.LastReferenceReview));
        }
        // Evidence and coverage texts and documents are returned alongside the schema so later
        // setup steps reuse the exact examples the schema came from.
        return new SetupTypeDesign(
            selection, designed, preselectedPlacements, sampleTexts,
            evidencePages, evidenceDocuments, coverageTexts,
            oneShotEvidenceDocuments,
            fastProcessorSetup);
    }
}
