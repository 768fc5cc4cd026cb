using System.Diagnostics;
using System.Runtime.ExceptionServices;
using ZaldaRen.CloudSemanticProtocol;

namespace ZaldaRen.DocumentEngine;

internal sealed partial class DocumentPipeline : IDisposable
{
    /// <summary>
    /// The automatic setup reasoner's advice on which fields a document type should
    /// carry, designed from sample documents while the reasoner holds the device.
    /// The designed schema answers each field's kind where it can; otherwise the
    /// setup session classifies the kinds from the design's examples.
    /// </summary>
    public async Task<IReadOnlyList<SuggestedTypeField>> SuggestTypeFieldsAsync(
        IReadOnlyList<IReadOnlyList<PageResult>> documents,
        string? typeName,
        Func<bool>? giveWay = null,
        CancellationToken cancellationToken = default,
        Action? holdsSharedDevice = null,
        SemanticWorkContext? semanticScope = null)
    {
        if (documents.Count == 0 || string.IsNullOrWhiteSpace(typeName) ||
            !_semantic.IsAvailable || !UsesSetupReasoner())
            return null;
        // Giving way is asked only when no reasoner is already loaded. A true answer throws, so
        // the caller retries later instead of taking the device.
        if (Reasoner is null && giveWay?.Invoke() == true)
            throw new ReasonerDeviceBusyException(false);
        var evidence = await SetupDesignEvidenceAsync(
            documents, CountSetupEvidenceTokensAsync, cancellationToken);
        var counts = evidence.Counts;
        // The evidence step may trim or reorder the documents, so every later step uses its list
        // and not the caller's.
        documents = evidence.Documents;
        // Without countable evidence there is nothing to design a schema from.
        if (SuggestedTypeDesignCannotCount(counts))
            return null;
        // The larger figure is requested when visual evidence is enabled. Disposing the borrow at
        // the end of the method returns the device.
        using var device = await BorrowReasonerDeviceAsync(
            cancellationToken,
            SetupVisualEvidenceEnabled() ? 11264 : 10240,
            giveWay);
        // The caller is told only when the borrow actually holds the shared device.
        if (HoldsSharedDevice(device))
            holdsSharedDevice?.Invoke();
        // Open the setup collaborator inside the same exclusive interval
        // as the discovery and design work that may use it.
        await using var session = await FilingAdvisorClient.StartSetupSchemaSessionAsync(
            cancellationToken,
            _semantic.RecordDeviceBorrowerFailure,
            SetupVisualEvidenceEnabled(),
            Reasoner,
            ReasonerUse.SetupDesign);
        ConfigureSetupSession(session, 1);
        var design = await DesignSetupTypeAsync(
            typeName,
            documents,
            [.. documents.Select(_ => (string?)null)],
            counts,
            session,
            semanticScope,
            design: null,
            recordSchemaDecision: static _ => { },
            countCoverageQuestion: null,
            schemaToken: cancellationToken);
        // A type name and countable evidence that still yield no design give an empty list, unlike
        // the earlier null returns for unusable input.
        if (design is null)
            return [];
        var documentFields = SelectEssentialFastBootstrapFields(
            design.Discovered.DocumentFields);
        if (documentFields.Count == 0)
            return [];
        IReadOnlyDictionary<string, string>? kinds;
        // Kinds from the designed schema avoid a further classification call in the session.
        if (design.Designed is not null)
            kinds = DesignedKinds(typeName, design.Designed, documentFields, session);
        else
        {
            kinds = await session.ClassifyFieldKindsAsync(
                typeName, documentFields,
                [.. design.Examples, .. design.CoverageExamples],
                cancellationToken);
        }
        EngineLog.Write(
            $"Suggested type fields: designed {documentFields.Count} field(s) from " +
            $"{documents.Count} document(s).");
        return [.. documentFields.Select(name => new SuggestedTypeField(name, ChooseKind(name, kinds)))];
    }

    /// <summary>A suggested field's kind: the one the design or the session gave it, else the kind its name reads as.</summary>
    private static string ChooseKind(string name, IReadOnlyDictionary<string, string>? kinds) =>
        kinds is not null && kinds.TryGetValue(name, out var kind) && !string.IsNullOrWhiteSpace(kind)
            ? kind
            : InferFastBootstrapFieldKind(name);

    /// <summary>
    /// Ends the OCR preparation a folder selection owns: stops its phase pool and
    /// releases the semantic lease and operator wait held for it.
    /// </summary>
    public async Task EndFiniteOcrPhaseAsync(string groupId, CancellationToken cancellationToken)
    {
        // The gate serializes ending against other changes to the finite OCR fields, so the group
        // check and the field clearing below see one consistent state.
        await _finiteOcrGate.WaitAsync(cancellationToken);
        try
        {
            // No owner means there is nothing left to end, so a repeated or late call returns
            // quietly.
            if (_finiteOcrGroup is null)
                return;
            if (_finiteOcrGroup != groupId)
                throw new InvalidOperationException(
                    "This folder selection does not own OCR preparation.");
            // An ownership failure recorded earlier is rethrown to the owner instead of ending a
            // phase whose state is uncertain.
            if (_finiteOcrOwnershipFailure is not null)
                throw _finiteOcrOwnershipFailure;
            if (_finiteOcr is not null)
            {
                var reader = _finiteOcr;
                // The callback clears the reader while the stop proceeds. On failure it is put
                // back below, so the field names a live reader only while its pool may still run.
                var failure = await RetirePhasePoolAsync(
                    reader, false, () => Volatile.Write(ref _finiteOcr, null));
                if (failure is not null)
                {
                    // A pool that may still run keeps its reader, and reading stays refused.
                    Volatile.Write(ref _finiteOcr, reader);
                    EngineLog.Write(
                        $"OCR phase pool could not be confirmed stopped at the end of its phase; " +
                        $"reading stays held until the engine restarts: {EngineLogTerm.Kind(failure)}.");
                    // Reading is refused before the failure is rethrown, so the lease, operator
                    // wait and group stay held and no new reader can start beside an unconfirmed
                    // pool.
                    RefuseReadingUntilRestart(failure);
                    // Rethrowing through the captured dispatch info keeps the failure's original
                    // stack trace.
                    ExceptionDispatchInfo.Capture(failure).Throw();
                }
                Volatile.Write(ref _finiteOcr, null);
            }
            // Each resource is disposed before its field is cleared. The group is cleared last, so
            // a later call finds no owner only once everything it held is released.
            _finiteSemanticLease?.Dispose();
            _finiteOperatorWait?.Dispose();
            _finiteOperatorWait = null;
            _finiteSemanticLease = null;
            Volatile.Write(ref _finiteBesideReaderOnItsCard, false);
            _finiteOcrGroup = null;
            _finiteProcessingMode = null;
        }
        finally
        {
            _finiteOcrGate.Release();
        }
    }

    /// <summary>
    /// Finds a document's line-item table: inside the area a person marked, or else
    /// through the thorough reader, falling back to the printed columns when that
    /// reader finds no rows or does not answer.
    /// </summary>
    public async Task<FoundTable> FindTableAsync(
        DocumentResult document,
        DocumentTypeSchema schema,
        TableRegion? region,
        CancellationToken cancellationToken)
    {
        if (!schema.Fields.Any(field =>
                field.Kind.Equals("line-items", StringComparison.OrdinalIgnoreCase)))
            throw new InvalidDataException("This document type has no line items to find.");
        var pages = document.Pages;
        var columns = FastTableMapper.DesignedColumns.For(schema);
        FastTableMapper.Mapping mapping;
        string route;
        if (region is not null)
        {
            var page = pages.FirstOrDefault(p => p.Number == region.PageNumber)
                ?? throw new InvalidDataException(
                    "The marked area is not on one of this document's pages.");
            // A zero or negative width or height means a click rather than a dragged box.
            if (region.Width <= 0 || region.Height <= 0)
                throw new InvalidDataException("Mark the table by dragging a box around it.");
            mapping = FastTableMapper.ReadRegion(
                page, new OcrBox(region.X, region.Y, region.Width, region.Height), columns);
            route = "marked";
        }
        else
        {
            // Starting from an empty mapping lets a skipped or failed thorough read fall through
            // to the printed columns.
            mapping = new FastTableMapper.Mapping([], []);
            route = "thorough";
            // The thorough reader is tried only when some page has recognised words.
            if (SupplementalAvailable && pages.Any(page => page.Words.Count > 0))
            {
                try
                {
                    var proposal = await _tables.ProposeThoroughTableAsync(pages, cancellationToken);
                    mapping = FastTableMapper.Read(proposal, pages, columns);
                }
                catch (Exception ex) when (
                    (ex is FastTableInputUnavailableException or InvalidOperationException or
                        TimeoutException or InvalidDataException) &&
                    !cancellationToken.IsCancellationRequested)
                {
                    EngineLog.Write(
                        $"Find the table: the thorough reader did not answer ({EngineLogTerm.Kind(ex)}); " +
                        $"the printed columns are read instead.");
                }
            }
            // The printed route also replaces a thorough answer that found no rows.
            if (mapping.Rows.Count == 0)
            {
                mapping = FastTableMapper.ReadPrintedRows(pages, columns);
                route = "printed";
            }
        }
        EngineLog.Write(
            $"Find the table: {EngineLogTerm.Word(route)} route, {mapping.Rows.Count} row(s).");
        return Found(pages, schema, mapping, route);
    }

    // Logs how long a focused recovery phase took and whether it completed.
    private static async Task<T> TimedRecoveryPhaseAsync<T>(string phase, Func<Task<T>> read)
    {
        var clock = Stopwatch.StartNew();
        var completed = false;
        try
        {
            var result = await read();
            // The flag is set only after the read returns, so a thrown exception is logged as not
            // completed while it still propagates.
            completed = true;
            return result;
        }
        finally
        {
            EngineLog.Write(
                $"Focused recovery phase: {EngineLogTerm.Word(phase)}; elapsed " +
                $"{clock.ElapsedMilliseconds}ms; completed {completed}.");
        }
    }
}
