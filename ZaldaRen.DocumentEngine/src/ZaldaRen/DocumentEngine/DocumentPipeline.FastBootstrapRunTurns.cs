/*
 * Holds the per-document steps of a setup run. Each document is identified by its index into
 * groups, and assignments[index] chooses the schema in schemas. Its fields and tables are read
 * under an optional designFirst turn, and the outcome is kept in per-index completion and
 * truncation flags that decide when a sample is recorded through samples.Finished. Counters shared
 * by concurrent reads are updated with Interlocked. Schema receipts are guarded by a lock on
 * receiptsByType. Journal writes go to setupJournal when one exists.
 */
namespace ZaldaRen.DocumentEngine;

internal sealed partial class DocumentPipeline : IDisposable
{
    private sealed partial class FastBootstrapRun
    {
        /// <summary>
        /// Does nothing when there is no journal. Any failure other than cancellation is logged
        /// under the checkpoint site and swallowed, so a journal problem never stops the run, while
        /// cancellation still reaches the caller.
        /// </summary>
        private void WriteSetupJournal(Action write)
        {
            if (setupJournal is null)
            {
                return;
            }
            try
            {
                write();
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                EngineFailureLog.Handled(EngineFailureSite.WaveCheckpoint, ex);
            }
        }

        /// <summary>
        /// Takes the first page, so every group must have at least one page.
        /// </summary>
        private (int Index, PageResult Page) FirstPageOf(int index) => (index, groups[index].Pages[0]);

        private string WorkItemKey(int index) => workItemKeys[index];

        private IReadOnlyList<PageResult> DocumentPages(int index) => groups[index].Pages;

        /// <summary>
        /// Adds up the lines of every page, so pages with 3 and 5 lines give 8.
        /// </summary>
        private int LineCount(int index) => groups[index].Pages.Sum(page => page.Lines.Count);

        /// <summary>
        /// Groups receipts by document type under the dictionary's lock and creates a list the
        /// first time a type is seen. The callback runs after the lock is released, so a slow
        /// listener does not block other writers.
        /// </summary>
        private void KeepSchemaDecision(SetupSchemaDecisionReceipt receipt)
        {
            lock (receiptsByType)
            {
                if (!receiptsByType.TryGetValue(receipt.DocumentType, out List<SetupSchemaDecisionReceipt>? receipts))
                {
                    receiptsByType[receipt.DocumentType] = receipts = [];
                }
                receipts.Add(receipt);
            }
            recordSchemaDecision?.Invoke(receipt);
        }

        /// <summary>
        /// Calls the journal directly instead of going through WriteSetupJournal, so setupJournal
        /// must be set and any failure reaches the caller.
        /// </summary>
        private void LoadSavedPlan()
        {
            savedPlan = setupJournal.SetupPlan();
        }

        /// <summary>
        /// Keeps every journaled type and matches only the documents whose kept assignment is null,
        /// choosing among the kept vocabulary. It fills keptAssignments in place and returns it
        /// with the vocabulary and the number of newly matched documents.
        /// </summary>
        private async Task<(List<string>, string[], int)?> ResumeTypeAssignmentsAsync(
            List<string> keptVocabulary,
            string[] keptAssignments)
        {
            // keptAssignments must hold at least groups.Count entries, and null marks a document
            // that is new or changed.
            int[] fresh = Enumerable.Range(0, groups.Count)
                .Where(index => keptAssignments[index] is null)
                .ToArray();
            foreach (int index in fresh)
            {
                // A unique type printed in the header is used as is, and only when none is found
                // is the semantic classifier called.
                string? matched = UniquePrintedType(keptVocabulary, headers[index]);
                if (matched is null)
                {
                    try
                    {
                        matched = await pipeline._semantic.ClassifyAmongAsync(
                            headers[index],
                            keptVocabulary,
                            cancellationToken,
                            semanticScope.ForDocument(groups[index].Pages),
                            groups[index].Pages.Select(page => page.PreviewPath).ToArray());
                    }
                    catch (Exception ex) when (ex is not OperationCanceledException)
                    {
                        // A classifier failure is logged and leaves matched null, so the document
                        // falls back to the unclassified type below.
                        EngineFailureLog.Handled(EngineFailureSite.WaveCheckpoint, ex);
                    }
                }
                // A null, empty or blank answer becomes UnclassifiedDocumentType, so after the
                // loop no fresh entry is left null.
                keptAssignments[index] = string.IsNullOrWhiteSpace(matched) ? UnclassifiedDocumentType : matched;
            }
            // With 10 groups and 3 fresh documents, this logs that 7 of 10 keep their types and 3
            // were matched.
            EngineLog.Write(
                $"Setup resumed from its journal: {groups.Count - fresh.Length} of {groups.Count} document(s) keep their types; {fresh.Length} new or changed document(s) were matched to the same {keptVocabulary.Count} type(s).");
            // Reports matching as already complete, with done and total both equal to
            // groups.Count. It reads groups[0], so at least one group is required.
            reportActivity?.Invoke(new PipelineActivity(
                "bootstrap:type-assignment",
                "learning",
                "started",
                "Matching documents to types",
                $"Matched {groups.Count} of {groups.Count} documents",
                0,
                groups[0].Pages[0].PreviewPath,
                null,
                null,
                null,
                groups.Count,
                groups.Count,
                0,
                null,
                0,
                0L,
                null,
                null,
                null));
            return (keptVocabulary, keptAssignments, fresh.Length);
        }

        private string SurveyHeader(int index) => surveyHeaders[index];

        /// <summary>
        /// Stores a copy of the vocabulary and a map from work item key to type. ToDictionary
        /// throws if two documents share a key under ordinal comparison, and this call is not
        /// wrapped by WriteSetupJournal.
        /// </summary>
        private void RecordSetupPlan()
        {
            setupJournal.RecordSetupPlan(new SetupPlanEntry(
                [.. vocabulary],
                Enumerable.Range(0, groups.Count).ToDictionary(
                    WorkItemKey,
                    index => assignments[index],
                    StringComparer.Ordinal)));
        }

        /// <summary>
        /// Nothing is journaled for a type without a schema.
        /// </summary>
        private void RecordSetupSchema(string type)
        {
            if (!schemas.TryGetValue(type, out FastBootstrapSchema schema))
            {
                return;
            }
            List<SetupSchemaDecisionReceipt> receipts;
            // Receipts are copied under the lock, so the journal write outside it sees a stable
            // list while other threads keep adding.
            lock (receiptsByType)
            {
                receipts = receiptsByType.TryGetValue(type, out List<SetupSchemaDecisionReceipt>? kept)
                    ? kept.ToList()
                    : [];
            }
            WriteSetupJournal(() => setupJournal.RecordSetupSchema(new SetupSchemaEntry(
                type,
                schema.ScalarFields,
                schema.LineItemFields,
                schema.FieldKinds,
                schema.FieldDescriptions,
                receipts)));
        }

        /// <summary>
        /// Returns true when KeepDesignedTypes gives an empty result.
        /// </summary>
        private bool SettleDesignedTypes()
        {
            if (KeepDesignedTypes(assignments, assignedTypes, schemas.ContainsKey).Count == 0)
            {
                return true;
            }
            // TryAdd leaves any existing unclassified schema in place. It adds an empty one
            // otherwise, so schemas[assignments[index]] lookups resolve for documents that hold
            // the unclassified type.
            schemas.TryAdd(
                UnclassifiedDocumentType,
                new FastBootstrapSchema(UnclassifiedDocumentType, Array.Empty<string>(), Array.Empty<string>()));
            // Otherwise the outcome is whether any named type is still assigned.
            return HasNamedBootstrapType(assignments);
        }

        /// <summary>
        /// Types are matched ignoring case, and the preview of the lowest-index match is returned.
        /// Null means no document has the type.
        /// </summary>
        private string? FirstPreviewOfType(string type)
        {
            for (int index = 0; index < groups.Count; index++)
            {
                if (string.Equals(assignments[index], type, StringComparison.OrdinalIgnoreCase))
                {
                    return groups[index].Pages[0].PreviewPath;
                }
            }
            return null;
        }

        /// <summary>
        /// The closure reads the assignment and schema each time it is invoked, not when it is
        /// created, so a later change to a document's type is reflected in its key.
        /// </summary>
        private Func<string, string> ReadingKeyFor(int index) => workKey =>
        {
            string type = assignments[index];
            FastBootstrapSchema schema = schemas[type];
            return SetupResume.ReadingKey(
                workKey,
                type,
                schema.ScalarFields,
                schema.Kind,
                schema.LineItemFields,
                schema.FieldDescriptions,
                fasterQuestion);
        };

        private IReadOnlyList<PageResult> TableReadPages(int index) =>
            SetupTableReadPages(groups[index].Pages, wholeTokens[index]);

        /// <summary>
        /// True when the table read covers fewer pages than the document has.
        /// </summary>
        private bool ReadsPartOfDocument(int index) => TableReadPages(index).Count < groups[index].Pages.Count;

        /// <summary>
        /// Once a type's schema exists, starts a background read for each document of that type
        /// that has an overlapped result slot. This happens only when the setup reasoner is used
        /// and processor reads do not overlap. Unknown types start nothing.
        /// </summary>
        private void StartOverlappedSchemaWork(string documentType)
        {
            if (!schemas.TryGetValue(documentType, out FastBootstrapSchema schema))
            {
                return;
            }
            foreach (int index in Enumerable.Range(0, groups.Count)
                .Where(index => useSetupReasoner && !overlapProcessorReads
                    && string.Equals(
                        assignments[index],
                        documentType,
                        StringComparison.OrdinalIgnoreCase)
                    && overlappedResults.ContainsKey(index)))
            {
                overlappedReads.Start(async transferToken =>
                {
                    // Fields are read only if they are neither completed nor truncated, so a rerun
                    // does not repeat a settled read.
                    if (!ScalarsSettled(index))
                    {
                        SemanticDiscoveryResult fields = await ReadScalarAsync(
                            index,
                            groups[index].Pages,
                            schema,
                            transferToken);
                        // Replaces the slot with the new fields, using the schema type for both
                        // type names. It sets the table flag from the schema and carries over any
                        // read failure.
                        overlappedResults[index] = new SemanticDiscoveryResult(
                            documentType,
                            documentType,
                            fields.Fields,
                            schema.LineItemFields.Count > 0,
                            fields.ElapsedMilliseconds)
                        {
                            SetupReadFailure = fields.SetupReadFailure
                        };
                        overlapLocalSchemas = true;
                        // The loop filter required useSetupReasoner, so this passes while that
                        // flag stays set.
                        if (CanFinishDocument(index))
                        {
                            FinishSetupSample(
                                index,
                                () => overlappedResults[index]);
                        }
                    }
                    // Tables are read only for schemas with line-item fields and only when the
                    // table is not yet settled. The turn is released when this block ends.
                    if (schema.LineItemFields.Count > 0 && !TablesSettled(index))
                    {
                        using IDisposable? turn = designFirst is null
                            ? null
                            : await designFirst.ReadAsync(transferToken);
                        double readStarted = setupTimes.Now;
                        try
                        {
                            await CompleteTableReadAsync(index, transferToken);
                        }
                        finally
                        {
                            // Timing is recorded in finally, so failed or cancelled reads are
                            // timed too.
                            setupTimes.Read(assignments[index], index, readStarted);
                        }
                        if (CanFinishDocument(index))
                        {
                            FinishSetupSample(
                                index,
                                () => overlappedResults[index]);
                        }
                    }
                });
            }
        }

        private void CountSchemaCoverageCall()
        {
            // Interlocked because overlapped and turn-based reads may call this at the same time.
            Interlocked.Increment(ref schemaCoverageCalls);
        }

        private bool LacksOverlappedResult(int index) => !overlappedResults.ContainsKey(index);

        private bool HasTables(int index) => schemas[assignments[index]].LineItemFields.Count > 0;

        /// <summary>
        /// Builds the progress message from the shared counters, which are read with Volatile
        /// because other reads increment them.
        /// </summary>
        private void ReportValuesProgress(int index)
        {
            int scalars = Volatile.Read(ref scalarDocumentsRead);
            int tables = Volatile.Read(ref tableDocumentsRead);
            // When schemas overlap, the number of table documents is not known, so -1 drops the
            // total. For example, 2 tables read gives " · tables 2", and progress then counts
            // field values only.
            int tableTotal = overlapSchemas ? -1 : tableIndexes.Length;
            string tablePart = tableTotal < 0
                ? $" · tables {tables}"
                : tableTotal > 0
                    ? $" · tables {tables} of {tableTotal}"
                    : "";
            // Without overlap, 7 of 10 fields and 2 of 4 tables give "Field values 7 of 10 ·
            // tables 2 of 4" and progress 9 of 14. With zero table documents the table part is
            // left out.
            reportActivity?.Invoke(new PipelineActivity(
                "bootstrap:values",
                "learning",
                "started",
                "Reading fields and tables",
                $"Field values {scalars} of {groups.Count}{tablePart}",
                0,
                groups[index].Pages[0].PreviewPath,
                null,
                null,
                null,
                scalars + (tableTotal > 0 ? tables : 0),
                groups.Count + Math.Max(0, tableTotal),
                0,
                null,
                0,
                0L,
                null,
                null,
                samples.Progress));
        }

        /// <summary>
        /// Returns false when there is nothing to restore, so the caller reads normally.
        /// </summary>
        private bool TryRestoreSample(int index)
        {
            if (samples.Restore(index, ReadingKeyFor(index), timer.Elapsed.TotalMilliseconds, out _) is null)
            {
                return false;
            }
            // Exchange lets only the first restore of an index mark it read, bump the counters and
            // report. Later calls still return true, so callers skip reading again.
            if (Interlocked.Exchange(ref restoredCounted[index], 1) == 1)
            {
                return true;
            }
            scalarReadCompleted[index] = true;
            tableReadCompleted[index] = true;
            Interlocked.Increment(ref scalarDocumentsRead);
            // The table counter moves only for types whose schema has line-item fields.
            if (schemas[assignments[index]].LineItemFields.Count > 0)
            {
                Interlocked.Increment(ref tableDocumentsRead);
            }
            ReportValuesProgress(index);
            return true;
        }

        /// <summary>
        /// Restores when possible. Otherwise it reads the fields inside the optional design-first
        /// turn, records the time even on failure, and then tries to finish the sample.
        /// </summary>
        private async Task ReadScalarsInTurnAsync(int index, CancellationToken token)
        {
            if (TryRestoreSample(index))
            {
                return;
            }
            using IDisposable? turn = designFirst is null
                ? null
                : await designFirst.ReadAsync(token);
            double readStarted = setupTimes.Now;
            try
            {
                await ReadScalarValuesAsync(index, token);
            }
            finally
            {
                setupTimes.Read(assignments[index], index, readStarted);
            }
            FinishSetupSample(index);
        }

        /// <summary>
        /// Builds a reading from what this run has answered. A schema field with no answer gets a
        /// null value, and missing table answers become an empty list.
        /// </summary>
        private SemanticDiscoveryResult SetupResult(int index)
        {
            string type = assignments[index];
            FastBootstrapSchema schema = schemas[type];
            IReadOnlyDictionary<string, string> values = scalarAnswers[index]
                ?? new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            SemanticDiscoveryField[] fields = schema.ScalarFields
                .Select(field =>
                {
                    values.TryGetValue(field, out string? value);
                    return new SemanticDiscoveryField(field, schema.Kind(field), value, value);
                })
                .ToArray();
            bool tables = schema.LineItemFields.Count > 0;
            SemanticDiscoveryResult result = new SemanticDiscoveryResult(
                type,
                type,
                fields,
                tables,
                timer.Elapsed.TotalMilliseconds,
                null,
                tableAnswers[index] ?? Array.Empty<SemanticLineItem>(),
                null,
                null)
            {
                LineItemRecovery = tableRecoveryEvidence[index],
                LineItemRecoveryIssue = tableRecoveryIssues[index],
                LineItemsReadIssue = tableReadIssue[index]
            };
            // The deferred table marker is carried only for types with tables.
            result = result with { SetupTableDeferred = tables ? tableDeferred[index] : null };
            // No failure is reported without the reasoner. A part that is unfinished and truncated
            // gives SetupReadTruncated, and completed fields plus completed tables (when present)
            // give null. Any other state, such as completed fields with a table that is neither
            // completed nor truncated, gives the retry message.
            return result with
            {
                SetupReadFailure = !useSetupReasoner
                ? null
                : (!scalarReadCompleted[index] && scalarTruncated[index])
                    || (tables && !tableReadCompleted[index] && tableTruncated[index])
                    ? SetupReadTruncated
                    : scalarReadCompleted[index] && (!tables || tableReadCompleted[index])
                        ? null
                        : "Some document information could not be read after retrying. Retry this document to finish reading it."
            };
        }

        /// <summary>
        /// A restored sample returns false, meaning no further table read is needed. Otherwise it
        /// returns whatever ReadTableRowsAsync reports.
        /// </summary>
        private async Task<bool> ReadTablesInTurnAsync(int index, CancellationToken token)
        {
            if (TryRestoreSample(index))
            {
                return false;
            }
            using IDisposable? turn = designFirst is null
                ? null
                : await designFirst.ReadAsync(token);
            double readStarted = setupTimes.Now;
            try
            {
                return await ReadTableRowsAsync(index, token);
            }
            finally
            {
                setupTimes.Read(assignments[index], index, readStarted);
            }
        }

        /// <summary>
        /// Reads fields and then tables in a single turn and tries to finish the sample between
        /// them. Restored samples return false without reading.
        /// </summary>
        private async Task<bool> ReadDocumentInTurnAsync(int index, CancellationToken token)
        {
            if (TryRestoreSample(index))
            {
                return false;
            }
            using IDisposable? turn = designFirst is null
                ? null
                : await designFirst.ReadAsync(token);
            double readStarted = setupTimes.Now;
            try
            {
                await ReadScalarValuesAsync(index, token);
                FinishSetupSample(index);
                return await ReadTableRowsAsync(index, token);
            }
            finally
            {
                setupTimes.Read(assignments[index], index, readStarted);
            }
        }

        /// <summary>
        /// Follows up a table that a first read left unsettled, then tries to finish the sample.
        /// </summary>
        private async Task ReadRemainingTablesInTurnAsync(int index, CancellationToken token)
        {
            if (TryRestoreSample(index))
            {
                return;
            }
            using IDisposable? turn = designFirst is null
                ? null
                : await designFirst.ReadAsync(token);
            double readStarted = setupTimes.Now;
            try
            {
                await CompleteTableReadAsync(index, token);
            }
            finally
            {
                setupTimes.Read(assignments[index], index, readStarted);
            }
            FinishSetupSample(index);
        }

        /// <summary>
        /// The unclassified type gets no schema design.
        /// </summary>
        private ValueTask DesignSchemaAsync(string type, CancellationToken schemaToken) =>
            IsUnclassifiedBootstrapType(type)
                ? ValueTask.CompletedTask
                : DesignTypeSchemaAsync(type, schemaToken);

        private bool TypeHasTables(string type) => schemas[type].LineItemFields.Count > 0;

        private async ValueTask ReadScalarWorkAsync(int index, CancellationToken token)
        {
            await ReadScalarsInTurnAsync(index, token);
        }

        /// <summary>
        /// Supplies both the first table read and the follow-up read, so the table runner can chain
        /// them per document.
        /// </summary>
        private Task RunTableWork() => RunBootstrapTableWorkAsync(
            tableIndexes,
            semanticConcurrency,
            ReadTablesInTurnAsync,
            ReadRemainingTablesInTurnAsync,
            cancellationToken);

        /// <summary>
        /// A part counts as settled once it is completed or truncated, and either way no further
        /// read of it is tried.
        /// </summary>
        private bool ScalarsSettled(int index) => scalarReadCompleted[index] || scalarTruncated[index];

        /// <summary>
        /// A schema without line-item fields counts as having its tables settled.
        /// </summary>
        private bool TablesSettled(int index) =>
            schemas[assignments[index]].LineItemFields.Count == 0
            || tableReadCompleted[index]
            || tableTruncated[index];

        private async Task ReadTablesFromStartAsync(int index, CancellationToken token)
        {
            // When initial table answers already exist, the first read is skipped and the document
            // goes straight to the remaining-table read.
            bool more = initialTableAnswers[index] is not null;
            if (!more)
            {
                more = await ReadTablesInTurnAsync(index, token);
            }
            if (more)
            {
                await ReadRemainingTablesInTurnAsync(index, token);
            }
        }

        /// <summary>
        /// With the setup reasoner a document may finish at any point. Without it, its fields must
        /// be complete, and so must its table when the schema has line-item fields, since
        /// &amp;&amp; binds tighter than ||.
        /// </summary>
        private bool CanFinishDocument(int index) =>
            useSetupReasoner
            || scalarReadCompleted[index]
                && (schemas[assignments[index]].LineItemFields.Count == 0 || tableReadCompleted[index]);

        /// <summary>
        /// A reading restored from a saved sample is used in place of one built from this run's
        /// answers.
        /// </summary>
        private SemanticDiscoveryResult SampleResult(int index) =>
            samples.RestoredReading(index) ?? SetupResult(index);

        /// <summary>
        /// Records the document's sample once it can finish, with the given reading or, without one,
        /// the reading this run restored or built for it.
        /// </summary>
        private void FinishSetupSample(int index, Func<SemanticDiscoveryResult>? reading = null)
        {
            // Calls before the document can finish are ignored, so callers may try after each
            // step.
            if (CanFinishDocument(index))
            {
                samples.Finished(index, ReadingKeyFor(index), reading ?? (() => SampleResult(index)));
            }
        }

        /// <summary>
        /// Reads the document's fields; a truncated answer is recorded as such rather than as a
        /// completed read.
        /// </summary>
        private async Task ReadScalarValuesAsync(int index, CancellationToken token) =>
            scalarReadCompleted[index] = await TryCompleteBootstrapReadAsync(
                () => ReadScalarAnswersAsync(index, token),
                token,
                truncated => RecordScalarTruncation(index, truncated));

        /// <summary>
        /// Reads the document's table and finishes its sample when it can; true when the read
        /// neither completed nor was truncated, so the remaining-table step reads it once more.
        /// </summary>
        private async Task<bool> ReadTableRowsAsync(int index, CancellationToken token)
        {
            // Finishes the sample when possible, then reports whether the table still needs
            // reading.
            await CompleteTableReadAsync(index, token);
            FinishSetupSample(index);
            return !TablesSettled(index);
        }

        /// <summary>Reads one document's fields of its designed schema, its table left to the table read.</summary>
        private Task<SemanticDiscoveryResult> ReadScalarAsync(
            int index,
            IReadOnlyList<PageResult> pages,
            FastBootstrapSchema schema,
            CancellationToken token) =>
            pipeline.ReadFasterDiscoveryAsync(
                pages,
                assignments[index],
                schema.ScalarFields,
                false,
                semanticScope,
                token,
                null,
                schema.FieldDescriptions,
                schema.Kind);
    }
}
