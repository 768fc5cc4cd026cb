/*
 * Builds the fast bootstrap's per-type field schemas and reads sample documents against them,
 * reporting progress as it goes. DesignTypeSchemaAsync either reports a restored schema or runs a
 * design; a design stores its schema through CommitDiscoveredFieldsAsync. ReadFastDiscoveryAsync,
 * ReadFastValuesAsync, ReadOverlappedAsync and ReadScalarAnswersAsync then look up each document's
 * type in assignments and its schema in schemas, so a type's schema must be stored before its
 * documents are read. Schema writes and every activity report in this file happen under a lock on
 * schemas, so reports never interleave with a schema being replaced. Shared counters are updated
 * with Interlocked.
 */
using System.Globalization;

namespace ZaldaRen.DocumentEngine;

internal sealed partial class DocumentPipeline : IDisposable
{
    /// <summary>Turns one answered field into a discovery field of the schema's kind.</summary>
    private static SemanticDiscoveryField ToDiscoveryField(
        IReadOnlyDictionary<string, string> values,
        FastBootstrapSchema schema,
        string field)
    {
        // A missing field is not skipped: TryGetValue leaves value null, and the field is still
        // built with null in both value positions.
        values.TryGetValue(field, out var value);
        return new SemanticDiscoveryField(field, schema.Kind(field), value, value);
    }

    private sealed partial class FastBootstrapRun
    {
        /// <summary>Designs or restores the fields of one document type and reports when they are ready.</summary>
        private async ValueTask DesignTypeSchemaAsync(string documentType, CancellationToken schemaToken)
        {
            // Taken before either branch, so the time passed to setupTimes.Designed covers a
            // restore as well as a full design.
            var startedAt = setupTimes.Now;
            var restored = restoredSchemaTypes.Contains(documentType);
            if (restored)
            {
                // A restored type skips design entirely and goes straight to reporting its stored
                // fields.
                schemaProgress.Started(documentType);
                var schema = schemas[documentType];
                lock (schemas)
                {
                    // The field list shows every scalar field plus one "Line items" entry when the
                    // schema has any line-item columns, whatever their number.
                    reportActivity?.Invoke(new PipelineActivity(
                        "bootstrap:fields",
                        "learning",
                        "started",
                        documentType + " fields ready",
                        schemaProgress.Ready(),
                        0,
                        FirstPreviewOfType(documentType),
                        [.. schema.ScalarFields, .. schema.LineItemFields.Count > 0 ? new[] { "Line items" } : Array.Empty<string>()],
                        null,
                        [documentType],
                        schemaProgress.DesignedCount,
                        schemaProgress.Total,
                        0,
                        null,
                        0,
                        0L,
                        null,
                        null,
                        null));
                }
                // For restored types, overlapped reads can start at once because the schema is
                // already in schemas.
                if (overlapProcessorReads)
                    StartOverlappedReads(documentType);
            }
            else
            {
                // On failure the design observer is told before the exception is rethrown, so the
                // caller still sees the original error.
                try
                {
                    // The using statement accepts a null designFirst, and its scope ends when
                    // BootstrapSchemasAsync completes or throws.
                    using (designFirst?.Designing())
                        await BootstrapSchemasAsync(documentType, schemaToken);
                }
                catch
                {
                    design?.Failed(documentType);
                    throw;
                }
            }

            // Runs for restored and designed types alike; the restored flag only gates the design
            // observer below.
            setupTimes.Designed(assignedTypes.Length, startedAt);
            var detail = schemaProgress.Designed(documentType);
            if (!restored)
                design?.Designed(documentType);
            // This "Chose fields" report is made only when a setup reasoner exists and neither
            // overlapLocalSchemas nor sideBySide is set.
            if (setupReasoner is not null && !overlapLocalSchemas && !sideBySide)
            {
                lock (schemas)
                {
                    reportActivity?.Invoke(new PipelineActivity(
                        "bootstrap:fields",
                        "learning",
                        "started",
                        "Chose fields for " + documentType,
                        detail,
                        0,
                        FirstPreviewOfType(documentType),
                        null,
                        null,
                        null,
                        schemaProgress.DesignedCount,
                        schemaProgress.Total,
                        0,
                        null,
                        0,
                        0L,
                        null,
                        null,
                        null));
                }
            }

            // Because of short-circuiting, designsLeft is decremented only when
            // overlapLocalSchemas is set, and before the reasoner null check. Only the call whose
            // decrement reaches zero continues. For example, with designsLeft at 3, the third type
            // to finish gets 0 and is the one that disposes the reasoner.
            if (!overlapLocalSchemas || Interlocked.Decrement(ref designsLeft) != 0 || setupReasoner is null)
                return;

            // Disposal happens here once, after the last design. Afterward, setupReasoner is only
            // read for its OnVendorCard flag.
            await setupReasoner.DisposeAsync();
            var held = designFirst?.Held;
            EngineLog.Write($"Setup step: the reasoner left the card at {setupTimes.Now} s; the reads still running get the whole card.");
            // held is a pair of a wait count and total seconds; the seconds are rounded to one
            // decimal for the log.
            if (held is { } waits)
                EngineLog.Write($"Setup design first: {waits.Item1} read(s) waited {Math.Round(waits.Item2, 1)} s in all for a design.");

            // Widening needs all three conditions: the reasoner ran on the vendor card, semantic
            // work is not planned on the processor, and the environment variable enables widening.
            if (!setupReasoner.OnVendorCard
                || pipeline._semantic.PlannedOnProcessor
                || !AmdIntelSetupOnCard.WidenAfterSetupEnabled(Environment.GetEnvironmentVariable("ZALDAREN_LAB_AMDINTEL_WIDEN_AFTER_SETUP")))
                return;
            await pipeline._semantic.WidenAfterSetupReasonerAsync(schemaToken);
        }

        /// <summary>Reads the fields and tables of one sample document, reusing a stored reading when there is one.</summary>
        private async Task<SemanticDiscoveryResult> ReadFastDiscoveryAsync(int index, CancellationToken token)
        {
            // A stored reading under this index's key is returned as is, so no model call is made
            // and the schema is never consulted.
            var stored = samples.Restore(index, ReadingKeyFor(index), timer.Elapsed.TotalMilliseconds, out _);
            if (stored is not null)
                return stored;

            var documentType = assignments[index];
            var schema = schemas[documentType];
            // Line items are requested only when the schema has line-item columns; the schema's
            // kind lookup is passed through for typing values.
            var reading = await pipeline.ReadFasterDiscoveryAsync(
                groups[index].Pages,
                documentType,
                schema.ScalarFields,
                schema.LineItemFields.Count > 0,
                semanticScope,
                token,
                schema.LineItemFields,
                schema.FieldDescriptions,
                schema.Kind);
            // Saved under the same key used by Restore above, so a later call for this index can
            // reuse the reading.
            samples.Finished(index, ReadingKeyFor(index), () => reading);
            return reading;
        }

        /// <summary>Records whether the table read of one sample document completed.</summary>
        private async Task CompleteTableReadAsync(int index, CancellationToken token)
        {
            // The flag holds whatever TryCompleteBootstrapReadAsync returns, and a truncated
            // answer is routed to RecordTableTruncation for this index.
            tableReadCompleted[index] = await TryCompleteBootstrapReadAsync(
                () => ReadTableAnswersAsync(index, token),
                token,
                truncated => RecordTableTruncation(index, truncated));
        }

        /// <summary>
        /// Type names are compared ignoring case, so "Invoice" and "invoice" count as the same
        /// type.
        /// </summary>
        private bool IsAssignedTo(int index, string documentType) =>
            assignments[index].Equals(documentType, StringComparison.OrdinalIgnoreCase);

        private async Task ReadOverlappedAsync(int index, CancellationToken readToken)
        {
            var reading = await ReadFastDiscoveryAsync(index, readToken);
            // Overlapped reads for different indexes write the same dictionary, so the lock
            // serializes those writes.
            lock (overlappedResults)
            {
                overlappedResults[index] = reading;
            }
        }

        private void ReportFieldAnswerProgress(string documentType, string designDetail, long milliseconds)
        {
            // The three parts of answered fill the activity's answer-progress slots in order.
            var answered = schemaProgress.Answered(documentType, milliseconds);
            lock (schemas)
            {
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
                    answered.Item1,
                    answered.Item2,
                    answered.Item3,
                    null,
                    null,
                    null));
            }
        }

        /// <summary>Keeps the discovered fields of one document type once repeating rows are confirmed or ruled out.</summary>
        private async ValueTask CommitDiscoveredFieldsAsync(
            string documentType,
            CancellationToken schemaToken,
            LabUsefulFieldDiscoveryResult discovered,
            bool combinedFasterSchema,
            List<string> examples,
            FilingAdvisorClient.SetupSchemaSession? setupReasoner,
            List<PageResult> examplePages,
            IReadOnlyDictionary<string, string> fieldKinds,
            IReadOnlyDictionary<string, string> fieldDescriptions)
        {
            string[] lineItemFields = [];
            // Line items need at least two repeating columns. With one column, the result is false
            // and no confirmation call is made. A combined schema trusts HasRepeatingRows.
            // Otherwise the semantic client confirms, using the run-level token when a setup
            // reasoner exists and the schema token otherwise.
            var repeating = discovered.RepeatingTableColumns.Count >= 2
                && (combinedFasterSchema
                    ? discovered.HasRepeatingRows
                    : await pipeline._semantic.ConfirmRepeatingBusinessRecordsAsync(
                        documentType,
                        examples,
                        discovered.RepeatingTableColumns,
                        setupReasoner is not null ? cancellationToken : schemaToken,
                        semanticScope.ForDocument(examplePages)));
            if (repeating)
                lineItemFields = discovered.RepeatingTableColumns.ToArray();

            // Scalar candidates are filtered knowing whether the repeating columns became line
            // items.
            var scalarFields = RetainFastBootstrapScalarCandidates(
                discovered.DocumentFields,
                discovered.RepeatingTableColumns,
                repeating);
            // When there is nothing to read, the method returns without storing a schema or
            // notifying the design observer.
            if (!FastBootstrapSchemaHasWork(scalarFields.Count, lineItemFields.Length))
                return;

            lock (schemas)
            {
                // Scalar fields are narrowed a second time by SelectEssentialFastBootstrapFields
                // before storage, so the stored list can be shorter than scalarFields.
                schemas[documentType] = new FastBootstrapSchema(
                    documentType,
                    SelectEssentialFastBootstrapFields(scalarFields),
                    lineItemFields)
                {
                    FieldKinds = fieldKinds,
                    FieldDescriptions = fieldDescriptions
                };
                var schema = schemas[documentType];
                reportActivity?.Invoke(new PipelineActivity(
                    "bootstrap:fields",
                    "learning",
                    "started",
                    documentType + " fields ready",
                    schemaProgress.Ready(),
                    0,
                    FirstPreviewOfType(documentType),
                    [.. schema.ScalarFields, .. schema.LineItemFields.Count > 0 ? new[] { "Line items" } : Array.Empty<string>()],
                    null,
                    [documentType],
                    schemaProgress.DesignedCount,
                    schemaProgress.Total,
                    0,
                    null,
                    0,
                    0L,
                    null,
                    null,
                    null));
            }

            // The observer receives the fields as stored, read back from schemas, rather than the
            // pre-selection list.
            design?.Ready(documentType, schemas[documentType].ScalarFields, schemas[documentType].LineItemFields.Count);
            RecordSetupSchema(documentType);
        }

        /// <summary>Reads one sample document's values and reports how many documents have been read.</summary>
        private async ValueTask ReadFastValuesAsync(
            Dictionary<int, SemanticDiscoveryResult> fastResults,
            int index,
            CancellationToken token)
        {
            var documentType = assignments[index];
            // Unclassified documents are not read. They get an empty result, but are still stored
            // and counted, so the "documents read" count can reach the total.
            var reading = IsUnclassifiedBootstrapType(documentType)
                ? new SemanticDiscoveryResult(
                    documentType,
                    documentType,
                    Array.Empty<SemanticDiscoveryField>(),
                    false,
                    timer.Elapsed.TotalMilliseconds,
                    null,
                    null,
                    null,
                    null)
                : await ReadFastDiscoveryAsync(index, token);
            lock (fastResults)
            {
                // The count is taken from the dictionary inside the lock. With 3 entries out of 10
                // groups, the detail reads "3 of 10 documents read".
                fastResults[index] = reading;
                reportActivity?.Invoke(new PipelineActivity(
                    "bootstrap:values",
                    "learning",
                    "started",
                    "Reading fields and tables",
                    $"{fastResults.Count} of {groups.Count} documents read",
                    0,
                    groups[index].Pages[0].PreviewPath,
                    null,
                    null,
                    null,
                    fastResults.Count,
                    groups.Count,
                    0,
                    null,
                    0,
                    0L,
                    null,
                    null,
                    samples.Progress));
            }
        }

        /// <summary>Reads the single-value fields of one sample document from its text, retrying unclear fields against the page images.</summary>
        private async Task ReadScalarAnswersAsync(int index, CancellationToken token)
        {
            var documentType = assignments[index];
            var schema = schemas[documentType];
            // With no scalar fields, the empty answer is still stored, counted and reported, so
            // progress does not stall on this document.
            if (schema.ScalarFields.Count == 0)
            {
                scalarAnswers[index] = new Dictionary<string, string>();
                Interlocked.Increment(ref scalarDocumentsRead);
                ReportValuesProgress(index);
                return;
            }

            // Each scalar field becomes a FieldSchema carrying its kind from the bootstrap schema,
            // with every other setting fixed.
            var scalarSchema = new DocumentTypeSchema(
                documentType,
                schema.ScalarFields
                    .Select(field => new FieldSchema(field, schema.Kind(field), false, true, false, null, false, null, null, null, null, null, null, null, 0, false, false, null))
                    .ToArray(),
                null,
                null,
                0,
                null);
            // This evidence text feeds the text pass, the image retry and the final merge.
            var evidence = await BuildScalarEvidenceAsync(
                groups[index].Pages,
                [scalarSchema],
                pipeline._semantic,
                token,
                null,
                null);
            var context = semanticScope.ForDocument(groups[index].Pages);
            // The document index, formatted culture-independently, serves as the request's
            // identifier.
            var textAnswer = await pipeline._semantic.ExtractCompactScalarsFromOcrAsync(
                index.ToString(CultureInfo.InvariantCulture),
                documentType,
                schema.ScalarFields,
                evidence.Text,
                groups[index].Pages.Select(page => page.PreviewPath).ToArray(),
                token,
                context,
                useSetupReasoner,
                schema.FieldDescriptions);
            // Retry fields are picked from the text answer against the evidence text. If no
            // narrower question results, the text answer is kept unchanged.
            var imageRetryFields = FastBootstrapImageRetryFields(textAnswer, schema.ScalarFields, evidence.Text);
            if (!HasNarrowerBootstrapScalarQuestion(schema.ScalarFields, imageRetryFields))
            {
                scalarAnswers[index] = textAnswer;
                Interlocked.Increment(ref scalarDocumentsRead);
                ReportValuesProgress(index);
                return;
            }

            // The second call asks only the retry fields, with the same evidence and page previews
            // as the first pass.
            var imageAnswer = await pipeline._semantic.ExtractCompactScalarsFromOcrAsync(
                index.ToString(CultureInfo.InvariantCulture),
                documentType,
                imageRetryFields,
                evidence.Text,
                groups[index].Pages.Select(page => page.PreviewPath).ToArray(),
                token,
                context,
                useSetupReasoner,
                schema.FieldDescriptions);
            SemanticExtractionClient.TraceCompactScalarImageRetry(textAnswer, imageAnswer, imageRetryFields);
            // The two answers are merged against the evidence text, limited to the retry fields.
            // The counter and report follow, as in the other two exits.
            scalarAnswers[index] = MergeGroundedFastBootstrapAnswers(textAnswer, imageAnswer, evidence.Text, imageRetryFields);
            Interlocked.Increment(ref scalarDocumentsRead);
            ReportValuesProgress(index);
        }

        /// <summary>
        /// Scalar truncations are marked in scalarTruncated under the "field" label, and table
        /// truncations in tableTruncated under "table".
        /// </summary>
        private void RecordScalarTruncation(int index, SemanticAnswerTruncatedException truncated) =>
            MarkAnswerTruncated(scalarTruncated, index, "field", truncated);

        private void RecordTableTruncation(int index, SemanticAnswerTruncatedException truncated) =>
            MarkAnswerTruncated(tableTruncated, index, "table", truncated);
    }
}
