using System.Collections.Concurrent;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.ExceptionServices;

namespace ZaldaRen.DocumentEngine;

internal sealed partial class DocumentPipeline : IDisposable
{
    private async Task ProcessPageAsync(int index, CancellationToken token)
    {
        try
        {
            var input = pageInputs[index]; var pageOperation = $"page:{input.BatchPageNumber}";
            bool readEarlier = false;
            // Enhanced recovery readings take precedence over the journal. When enhancedRecovery
            // is set, the journal is never consulted and the reprocess and shared lookups below
            // are skipped.
            var journalled = enhancedRecovery != null ? enhancedRecovery[index] : journal?.RecognizedPage(input.SourcePath, input.SourcePageNumber);
            if (journalled == null || !OcrReadingProfile.CanReuse(journalled, ocrProfile))
            {
                // The earlier reading cannot be used here, so the page will be read again. If this
                // source's files were reused, their rotation is restored first so the new reading
                // starts from the unturned image.
                if (reusedSourcePaths.Contains(input.SourcePath)) PageRotation.Restore(input.PagePath);
            }
            bool rereadHere = false;
            // A negative SourceOccurrenceIndex means there is no earlier source to borrow from.
            // Only this branch sets rereadHere, which selects the "keeps the batch's reading"
            // message.
            if (journalled == null && enhancedRecovery == null && reprocessSources != null && input.SourceOccurrenceIndex >= 0)
            {
                var earlier = storedReadings.Find(reprocessSources[input.SourceOccurrenceIndex],
                    input.SourcePageNumber, input.PagePath, ocrProfile);
                if (earlier != null)
                {
                    journalled = earlier with { PreviewPath = input.PagePath, SourceOccurrenceId = input.SourceOccurrenceId };
                    readEarlier = true;
                    rereadHere = true;
                }
            }
            if (journalled == null && enhancedRecovery == null)
            {
                var shared = sharedReadings.Find(journal, input.SourcePath, input.SourcePageNumber, input.PagePath);
                if (shared != null && OcrReadingProfile.CanReuse(shared, ocrProfile))
                {
                    journalled = shared with { PreviewPath = input.PagePath, SourceOccurrenceId = input.SourceOccurrenceId };
                    readEarlier = true;
                    // A shared reading is written into this job's journal so a resumed run finds
                    // it directly. It does not need to search the shared readings again.
                    TryCheckpoint("page", () => journal?.RecordRecognizedPage(input.SourcePath, input.SourcePageNumber, journalled));
                }
            }
            if (journalled != null && OcrReadingProfile.CanReuse(journalled, ocrProfile))
            {
                tripwire.RecordReadEarlier();
                var restored = RestoreJournalledPageForCurrentSource(journalled, input.BatchPageNumber, input.DeskewDegrees, input.SourcePath, input.SourcePageNumber, input.SourceOccurrenceId);
                var journalOccurrence = string.IsNullOrWhiteSpace(journalled.SourceOccurrenceId)
                    ? input.SourceOccurrenceId : journalled.SourceOccurrenceId;
                restored = await teachingSourceHashes.RestoreMissingAsync(restored, input.SourcePath, token);
                pageResults[index] = await UpgradeJournalledBarcodePolicyAsync(restored, thoroughBarcodes,
                    () => ReadBarcodesAsync(input.PagePath, requireCodesInMargin: true, token),
                    read => journal?.RecordRecognizedPage(input.SourcePath, input.SourcePageNumber, read));
                var restoredResult = pageResults[index];
                bool upgradeFailed = !string.IsNullOrWhiteSpace(restoredResult.NotReadReason);
                // The tripwire is fed only when a barcode upgrade actually ran, which shows as a
                // failure or a changed thoroughness flag. Reuses that needed no upgrade do not
                // count as successes.
                if (upgradeFailed || restoredResult.BarcodeReadThorough != journalled.BarcodeReadThorough)
                {
                    if (barcodeUpgradeTripwire.Record(!upgradeFailed, restoredResult.NotReadCause ?? "barcode-reader"))
                        Tripped("barcode-reader", barcodeUpgradeTripwire);
                }
                // Counters are updated with Interlocked because pages may finish concurrently. The
                // returned totals are what this page reports as progress.
                var decodedSoFar = Interlocked.Add(ref decodedBarcodes, restoredResult.Barcodes.Count);
                var recognizedSoFar = Interlocked.Increment(ref recognizedPages);
                string restoredReason = rereadHere ? $"Page {input.SourcePageNumber} keeps the batch's reading of it and is not being read again"
                    : readEarlier ? $"Page {input.SourcePageNumber} was already read during setup and is not being read again"
                    : $"Page {input.SourcePageNumber} was already read before the interruption and is not being read again";
                progress?.Invoke(new PipelineProgress("recognizing", recognizedSoFar, pageInputs.Count, input.SourceName,
                    pageInputs.Count, decodedSoFar, 0, null, 0, 0, totalTimer.ElapsedMilliseconds, recognitionTimer.ElapsedMilliseconds,
                    new PipelineActivity(pageOperation, "page",
                        upgradeFailed ? "failed" : "completed", input.SourceName,
                        upgradeFailed ? $"Page {input.SourcePageNumber} was NOT READ and is marked for a re-read" : restoredReason,
                        input.BatchPageNumber, input.PagePath, SourcePageNumber: input.SourcePageNumber)));
                // FinishPage is called on every path that returns normally: reuse, waiting for
                // pages, and a fresh read. The catch path rethrows without calling it.
                FinishPage(index);
                return;
            }

            bool pageReserved = false;
            // A reservation is only attempted when the page has an occurrence id and a positive
            // page number. Otherwise the page is read without checking the allowance.
            if (ReservePageBeforeReading is { } reservePage
                && !string.IsNullOrWhiteSpace(input.SourceOccurrenceId) && input.SourcePageNumber > 0)
            {
                var reservation = reservePage(input.SourceOccurrenceId, input.SourcePageNumber);
                pageReserved = reservation == PageReservation.Reserved;
                // When the allowance is overdue, the page gets a placeholder result carrying the
                // waiting reason instead of being read. It still counts toward recognizedPages, so
                // progress reaches the page total.
                if (reservation is PageReservation.Overdue or PageReservation.CheckinOverdue)
                {
                    pageResults[index] = new(input.BatchPageNumber, input.PagePath, "", 0, NothingReadThisPage,
                        0, 0, [], [], [], false, 0, null, 0, 0, 0, false,
                        reservation == PageReservation.CheckinOverdue
                            ? "Waiting for pages. ZaldaRen must check in with Dravobex before it reads more pages; this document is read automatically after the check-in."
                            : "Waiting for pages. This plan's pages are used up; this document is read automatically after you buy pages or the allowance resets.",
                        0, 0, 0, 0, 300, 300)
                    { SourcePath = input.SourcePath, SourcePageNumber = input.SourcePageNumber, SourceOccurrenceId = input.SourceOccurrenceId,
                      DeskewDegrees = input.DeskewDegrees };
                    var recognizedSoFar = Interlocked.Increment(ref recognizedPages);
                    progress?.Invoke(new PipelineProgress("recognizing", recognizedSoFar, pageInputs.Count,
                        input.SourceName, pageInputs.Count, Volatile.Read(ref decodedBarcodes), 0, null, 0, 0,
                        totalTimer.ElapsedMilliseconds, recognitionTimer.ElapsedMilliseconds,
                        new PipelineActivity(pageOperation, "page", "failed", input.SourceName,
                            $"Page {input.SourcePageNumber} waits for pages and was not read", input.BatchPageNumber,
                            input.PagePath, SourcePageNumber: input.SourcePageNumber)));
                    FinishPage(index);
                    return;
                }
            }

            ReportActivity(new PipelineActivity(pageOperation, "page", "started", input.SourceName,
                $"Page {input.SourcePageNumber} entered processing", input.BatchPageNumber, input.PagePath,
                SourcePageNumber: input.SourcePageNumber), input.SourceName);
            ReportActivity(new PipelineActivity(pageOperation + ":ocr", "ocr", "started", input.SourceName,
                $"Reading text on page {input.SourcePageNumber}", input.BatchPageNumber, input.PagePath,
                SourcePageNumber: input.SourcePageNumber), input.SourceName);
            ReportActivity(new PipelineActivity(pageOperation + ":barcode", "barcode", "started", input.SourceName,
                $"Scanning page {input.SourcePageNumber} for barcodes", input.BatchPageNumber, input.PagePath,
                SourcePageNumber: input.SourcePageNumber), input.SourceName);
            // This counter rises before the read starts, so pages whose read throws are included.
            Interlocked.Increment(ref labPagesRead);
            PageResult page;
            try
            {
                // The third callback clears pageReserved. Once it runs, the reservation is no
                // longer released below even if the page comes back unread or blank.
                page = await ReadThenTurnKeepingChargeAsync(
                    () => ocrDispatch.RecognizePageAsync(
                        input.BatchPageNumber,
                        input.PagePath,
                        thoroughBarcodes,
                        inner => ReadPageAsync(input.BatchPageNumber, input.PagePath,
                            TimedTask(() => ReadTextAsync(inner), ms => Interlocked.Add(ref labTextMs, ms)),
                            TimedTask(() => ReadBarcodesAsync(input.PagePath, requireCodesInMargin: true, inner),
                                ms => Interlocked.Add(ref labBarcodeMs, ms)),
                            inner),
                        token),
                    read => TurnAndVerifyAsync(
                        read with { DeskewDegrees = input.DeskewDegrees }, input.PagePath, input.DeskewDegrees,
                        () => _ocr.RecognizeAsync(input.PagePath,
                            default(global::System.Threading.CancellationToken))),
                    () => pageReserved = false);
            }
            catch
            {
                ReportActivity(new PipelineActivity(pageOperation + ":ocr", "ocr", "failed", input.SourceName,
                    "Text recognition needs attention", input.BatchPageNumber, input.PagePath,
                    SourcePageNumber: input.SourcePageNumber), input.SourceName);
                ReportActivity(new PipelineActivity(pageOperation + ":barcode", "barcode", "failed", input.SourceName,
                    "Barcode scan needs attention", input.BatchPageNumber, input.PagePath,
                    SourcePageNumber: input.SourcePageNumber), input.SourceName);
                throw;
            }
            // The source identity and teaching hash are attached before lessons, release and
            // checkpoint. This lets the journal entry be matched to its source on resume.
            page = page with
            {
                SourcePath = input.SourcePath,
                SourcePageNumber = input.SourcePageNumber,
                SourceOccurrenceId = input.SourceOccurrenceId,
                TeachingSourceHash = await teachingSourceHashes.ReadAsync(input.SourcePath, token)
            };
            // Recording which barcode policy produced the reading lets a later reuse decide
            // whether UpgradeJournalledBarcodePolicyAsync must rescan the page.
            page = page with { BarcodeReadThorough = thoroughBarcodes };
            page = await OperatorPageTurn.ApplyLessonsAsync(page, input.PagePath,
                semanticContext?.JobId is { Length: > 0 } lessonJobId
                    ? PageTurnLessonsFor?.Invoke(lessonJobId) : null,
                () => TurnAndVerifyAsync(page, input.PagePath, 0, () =>
                    _ocr.RecognizeAsync(input.PagePath,
                        default(global::System.Threading.CancellationToken))));
            // A page that was reserved but came back unread or blank gives its reservation back,
            // so it is not counted against the allowance.
            if (pageReserved && (!string.IsNullOrWhiteSpace(page.NotReadReason) || page.Blank))
                ReleasePageReservation?.Invoke(input.SourceOccurrenceId!, input.SourcePageNumber);
            pageResults[index] = page;
            // Only successful readings are checkpointed. A failed page has no journal entry, so it
            // is read again after an interruption.
            if (string.IsNullOrWhiteSpace(page.NotReadReason))
                TryCheckpoint("page", () => journal?.RecordRecognizedPage(input.SourcePath, input.SourcePageNumber, page));
            bool failed = !string.IsNullOrWhiteSpace(page.NotReadReason);
            readHere[index] = true;
            // The tripwire records every fresh read, success or failure. Tripped is called only
            // when Record reports that the threshold was crossed.
            if (tripwire.Record(!failed, page.NotReadCause))
                Tripped("page-reader", tripwire);
            // Symbologies are de-duplicated and sorted without regard to case. For example, "QR",
            // "qr" and "Code128" become ["Code128", "QR"], with the letter case of the first one
            // seen kept.
            var barcodeSymbologies = page.Barcodes.Select(barcode => barcode.Symbology).Where(symbology => !string.IsNullOrWhiteSpace(symbology))
                .Distinct(StringComparer.OrdinalIgnoreCase).OrderBy(symbology => symbology, StringComparer.OrdinalIgnoreCase).ToList();
            var (textLane, textDetail) = TextLaneActivity(page, input.SourcePageNumber);
            ReportActivity(new PipelineActivity(pageOperation + ":ocr", "ocr", textLane,
                input.SourceName, textDetail, input.BatchPageNumber, input.PagePath,
                SourcePageNumber: input.SourcePageNumber), input.SourceName);
            ReportActivity(new PipelineActivity(pageOperation + ":barcode", "barcode", "completed", input.SourceName,
                page.Barcodes.Count == 0 ? "Barcode scan complete" : BarcodeActivityDetail(page.Barcodes, barcodeSymbologies),
                input.BatchPageNumber, input.PagePath, barcodeSymbologies, SourcePageNumber: input.SourcePageNumber), input.SourceName);
            var decodedBarcodeCount = Interlocked.Add(ref decodedBarcodes, page.Barcodes.Count);
            var recognizedCount = Interlocked.Increment(ref recognizedPages);
            EngineProgress.PageRead();
            progress?.Invoke(new PipelineProgress("recognizing", recognizedCount, pageInputs.Count, input.SourceName,
                pageInputs.Count, decodedBarcodeCount, 0, null, 0, 0, totalTimer.ElapsedMilliseconds, recognitionTimer.ElapsedMilliseconds,
                new PipelineActivity(pageOperation, "page", textLane,
                    input.SourceName, failed ? $"Page {input.SourcePageNumber} was NOT READ and is marked for a re-read"
                        : $"Page {input.SourcePageNumber} text and barcodes complete", input.BatchPageNumber,
                    page.PreviewPath, SourcePageNumber: input.SourcePageNumber,
                    ReadingEvidence: failed ? null : PageRecognitionEvidence.FromPage(page))));
            FinishPage(index);

            async Task<OcrPageResult> ReadTextAsync(CancellationToken inner)
                => await (enhancedOcr ? ReadEnhancedTextAsync(inner) : ReadTextLayerOrOcrAsync(inner));

            Task<OcrPageResult> ReadEnhancedTextAsync(CancellationToken inner)
            {
                // When enhanced OCR is unavailable, plain recognition is used directly and the
                // fallback reporter is never called.
                if (EnhancedOcrUnavailableReason == null)
                {
                    return ProcessingModePreference.ReadOcrAsync(
                        _ => _ocr.RecognizeAsync(input.PagePath, _),
                        _ => _ocr.RecognizeAsync(input.PagePath, _),
                        ReportEnhancedOcrFallback,
                        inner);
                }
                return _ocr.RecognizeAsync(input.PagePath, inner);
            }

            Task<OcrPageResult> ReadTextLayerOrOcrAsync(CancellationToken inner)
            {
                // Cancellation is checked before any file access, so a cancelled page neither
                // reads its text layer nor starts OCR.
                inner.ThrowIfCancellationRequested();
                var earlierFailure = Volatile.Read(ref pageFailure);
                // ExceptionDispatchInfo rethrows the earlier exception with its original stack
                // trace, so the report points at the page that failed first, not at this one.
                if (earlierFailure != null) ExceptionDispatchInfo.Capture(earlierFailure).Throw();
                var textLayer = PageTextLayer.TryRead(input.PagePath);
                // An embedded text layer replaces OCR entirely for this page. The barcode read
                // still runs separately.
                if (textLayer != null) return Task.FromResult(textLayer);
                return _ocr.RecognizeAsync(input.PagePath, inner);
            }
        }
        catch (Exception failure)
        {
            // Only the first failure is kept; later ones leave it in place.
            // ReadTextLayerOrOcrAsync rethrows this stored failure, so once one page has failed,
            // other pages stop before reading and report that first exception.
            Interlocked.CompareExchange(ref pageFailure, failure, null);
            throw;
        }
    }
}
