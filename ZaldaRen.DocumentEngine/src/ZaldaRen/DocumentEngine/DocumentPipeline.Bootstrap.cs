/*
 * Designs the extraction schema for one document type during a fast bootstrap run. It picks a
 * setup reasoner (its own session when running side by side, otherwise the shared one), reports
 * progress, and asks the pipeline to design fields from the documents assigned to that type. It
 * then classifies field kinds and either commits the discovered fields at once or queues the
 * commit on the shared pendingSchemaFinalizers list to run later. Activity reports and the
 * finalizer list are guarded by locks.
 */
using System.Collections.Concurrent;
using System.Data;
using System.Diagnostics.CodeAnalysis;
using Microsoft.Data.Sqlite;

namespace ZaldaRen.DocumentEngine;

internal sealed partial class DocumentPipeline
{
    private sealed partial class FastBootstrapRun
    {
        /// <summary>
        /// Returns early, committing nothing, when the design step yields null or finds neither
        /// document fields nor repeating table columns.
        /// </summary>
        private async ValueTask BootstrapSchemasAsync(string documentType, CancellationToken schemaToken)
        {
            schemaToken.ThrowIfCancellationRequested();
            // Side-by-side runs get a dedicated session, sized by designsAtOnce. The finally block
            // disposes it on every exit, including early returns and cancellation.
            var setupSession = sideBySide ? await pipeline.StartSetupTypeSessionAsync(designsAtOnce, schemaToken) : null;
            try
            {
            // May still be null when no shared reasoner exists. Field kinds are then left
            // unclassified and the commit runs immediately rather than being deferred.
            var setupReasoner = setupSession ?? sharedSetupReasoner;
            var designDetail = schemaProgress.Started(documentType);
            using var observation = SetupQuestionObservation.Begin(design?.For(documentType));
            design?.Started(documentType, FirstPreviewOfType(documentType));
            // Answer progress is reported only with a reasoner and no design observer, because a
            // design observer is notified through its own Started call instead.
            var reportAnswers = setupReasoner is not null && design is null;
            var answers = schemaProgress.AnswersFor(documentType);
            if (design is null)
            {
                // The lock on schemas keeps this activity callback from running at the same time
                // as other code that holds that lock.
                lock (schemas)
                    reportActivity?.Invoke(new PipelineActivity(
                        "bootstrap:fields",
                        "learning",
                        "started",
                        "Choosing useful fields for " + documentType,
                        designDetail,
                        0,
                        FirstPreviewOfType(documentType),
                        null,
                        null,
                        null,
                        schemaProgress.DesignedCount,
                        schemaProgress.Total,
                        0,
                        reportAnswers ? 0 : null,
                        answers.Item2,
                        answers.Item3,
                        null,
                        null,
                        null));
            }
            // Disposing the watch at the end of the method stops further answer-progress callbacks
            // for this type.
            using var answerWatch = reportAnswers ? SetupAnswerWatch.Begin(milliseconds => ReportFieldAnswerProgress(documentType, designDetail, milliseconds)) : null;
            // Only the documents assigned this type feed its setup design, with their pages and keys.
            var setupTypeIndexes = Enumerable.Range(0, groups.Count).Where(index => IsAssignedTo(index, documentType)).ToArray();
            // The faster-extraction choice is read once here and then passed to the commit step.
            var combinedFasterSchema = semanticScope.ExtractionPreference == "faster";
            // With useSetupReasoner, precomputed per-type documents and evidence are used.
            // Otherwise the pages of the assigned documents are used and no evidence is passed.
            // Work item keys always come from the assigned indexes.
            var setupDesign = await pipeline.DesignSetupTypeAsync(
                documentType,
                useSetupReasoner ? setupDesignDocuments[documentType] : setupTypeIndexes.Select(DocumentPages).ToArray(),
                new List<string>(setupTypeIndexes.Select(WorkItemKey)),
                useSetupReasoner ? setupEvidence[documentType] : null,
                setupReasoner,
                semanticScope,
                design,
                KeepSchemaDecision,
                CountSchemaCoverageCall,
                schemaToken);
            if (setupDesign is null) return;
            var discovered = setupDesign.Discovered;
            var designed = setupDesign.Designed;
            var fieldDescriptions = setupDesign.FieldDescriptions;
            IReadOnlyDictionary<string, string>? fieldKinds = null;
            var examples = setupDesign.Examples;
            var examplePages = setupDesign.ExamplePages;
            var coverageExamples = setupDesign.CoverageExamples;

            if (setupReasoner is not null)
            {
                // Kinds are derived in one of three ways: from an existing design, from printed
                // values of sample documents in fast-processor setup, or from the examples plus
                // the coverage examples.
                fieldKinds = designed is not null
                    ? DesignedKinds(documentType, designed, discovered.DocumentFields, setupReasoner)
                    : setupDesign.FastProcessorSetup
                        ? await setupReasoner.ClassifyFieldKindsFromPrintedValuesAsync(
                                documentType,
                                discovered.DocumentFields,
                                setupDesign.SampleDocuments,
                                examples,
                                schemaToken)
                        : await setupReasoner.ClassifyFieldKindsAsync(
                                documentType,
                                discovered.DocumentFields,
                                examples.Concat(coverageExamples).ToArray(),
                                schemaToken);
            }

            // This check runs after kind classification, so a type with no fields still spends
            // that call before returning.
            if (discovered.DocumentFields.Count == 0 && discovered.RepeatingTableColumns.Count == 0) return;
            if (setupReasoner is not null
                && !overlapLocalSchemas
                && !overlapProcessorReads
                && !sideBySide)
            {
                // The commit is deferred only when a reasoner exists and no overlap or
                // side-by-side mode is on. The closure captures the values computed above for
                // later use.
                lock (pendingSchemaFinalizers)
                    pendingSchemaFinalizers.Add(() => CommitDiscoveredFieldsAsync(
                        documentType,
                        schemaToken,
                        discovered,
                        combinedFasterSchema,
                        examples,
                        setupReasoner,
                        examplePages,
                        fieldKinds,
                        fieldDescriptions));
                return;
            }
            await CommitDiscoveredFieldsAsync(
                documentType,
                schemaToken,
                discovered,
                combinedFasterSchema,
                examples,
                setupReasoner,
                examplePages,
                fieldKinds,
                fieldDescriptions);
            // Overlapped reads for this type begin only after its fields are committed, and never
            // on the deferred path.
            if (overlapProcessorReads) StartOverlappedReads(documentType);
            }
            finally
            {
                if (setupSession is not null) await setupSession.DisposeAsync();
            }
        }
    }
}
