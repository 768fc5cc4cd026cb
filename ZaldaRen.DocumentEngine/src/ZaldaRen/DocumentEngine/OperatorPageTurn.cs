using System.Globalization;
using System.Text.Json;

namespace ZaldaRen.DocumentEngine;

/// <summary>Re-reads one page of a document already read into a job when the operator
/// turns the page — the Turn page review action.</summary>
internal static partial class OperatorPageTurn
{
    /// <summary>The progress stage a page-turn review action works in.</summary>
    internal const string ProgressStage = "turn-page";

    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
    /// <summary>The failure a page reports when its image could not be turned the way
    /// it was left, so the page was not read.</summary>
    internal const string PageImageTurnNotFinished =
        "The page image could not be turned the way this page was left, so the page was not read. Read it again.";

    /// <summary>Whether the stored document still has a page previewed from
    /// <paramref name="path"/>; when the store cannot be read, the path is taken as still
    /// in use.</summary>
    private static bool StoredPageNames(DocumentStore store, string jobId, string batchId, string documentId, string path)
    {
        try
        {
            DocumentResult? document = store.GetBatchDocument(jobId, batchId, documentId);
            return document != null
                && document.Pages.Any(page => string.Equals(page.PreviewPath, path, StringComparison.Ordinal));
        }
        catch (Exception)
        {
            // Treating an unreadable store as "still in use" means a caller will not drop a
            // preview file that a stored page may still point at.
            return true;
        }
    }

    /// <summary>Whether a document was read as the given type: by id when both carry
    /// one, by name otherwise.</summary>
    private static bool SameType(DocumentResult document, DocumentTypeSchema schema)
    {
        // When either side has no id, the match falls back to the name without regard to case.
        // Ids, when both are present, must match exactly.
        if (string.IsNullOrWhiteSpace(document.DocumentTypeId) || string.IsNullOrWhiteSpace(schema.Id))
        {
            return string.Equals(document.DocumentType, schema.Name, StringComparison.OrdinalIgnoreCase);
        }

        return document.DocumentTypeId.Equals(schema.Id, StringComparison.Ordinal);
    }

    /// <summary>The key naming one page of one document.</summary>
    internal static string PageTarget(string documentId, int pageNumber) =>
        documentId + ":" + pageNumber.ToString(CultureInfo.InvariantCulture);

    /// <summary>The re-read page carried over the stored one, previewed from the turned
    /// image and standing at the net turn it now has.</summary>
    internal static PageResult Carry(PageResult page, PageResult reread, string imagePath, int netDegrees) =>
        UnreadPageReread.Carry(page, reread) with
        {
            PreviewPath = imagePath,
            RotationDegrees = netDegrees,
            TurnedByOperator = netDegrees != 0,
            TaughtTurnDegrees = netDegrees == 0 ? page.TaughtTurnDegrees : 0
        };

    /// <summary>Carries what a turn lesson taught for pages like this one onto a page:
    /// re-reads it at the taught turn when it still looks the way it did when it was
    /// turned, or follows the taught direction for a sideways page whose direction was
    /// not confirmed. Otherwise the page is returned as given.</summary>
    internal static async Task<PageResult> ApplyLessonsAsync(
        PageResult page,
        string pagePath,
        PageTurnLessons? lessons,
        Func<Task<PageResult>> rereadAsync)
    {
        // Lessons are never applied to a page that was not read, because there is no reading to
        // compare with or re-read.
        if (lessons == null || lessons.IsEmpty || !string.IsNullOrWhiteSpace(page.NotReadReason))
        {
            return page;
        }

        PageTurnLesson? learnedTurn = lessons.ForSource(LayoutFingerprint.Source(page));
        if (learnedTurn != null)
        {
            // A lesson is replayed only when the page still matches its look at the time it was
            // turned. Otherwise a turn learned from a different-looking scan could be forced onto
            // this one.
            if (PageTurnLessons.StillAsScanned(page, learnedTurn))
            {
                return await ReapplyAsync(page, pagePath, learnedTurn.NetDegrees, rereadAsync);
            }

            EngineLog.Write(
                $"Turn page lessons: the page no longer looks the way it did when it was turned; its lesson was not " +
                $"reapplied.");
        }

        PageReadingOrder.PageTurn turn = PageReadingOrder.TurnOf(page);
        // Only a turn whose direction is unconfirmed follows the job's taught direction. A
        // confirmed turn, or no turn at all, is left alone.
        if (turn.Degrees != 0 && !turn.DirectionConfirmed)
        {
            // Which way a sideways page prints is only a guess here: the turns made on
            // pages like it in this job decide it.
            int taught = lessons.TaughtDirection(page);
            if (taught != 0)
            {
                EngineLog.Write(
                    $"Turn page lessons: an unsettled sideways page follows this job's turns on pages like it ({taught} degrees; its own guess was {turn.Degrees}).");
                return page with { TaughtTurnDegrees = taught };
            }
        }

        return page;
    }

    /// <summary>Applies the turn a lesson has taught and reads the page again — or, if
    /// the image cannot be turned that way or the read fails, puts it back.</summary>
    private static async Task<PageResult> ReapplyAsync(PageResult page, string pagePath, int wanted, Func<Task<PageResult>> rereadAsync)
    {
        int onDisk = page.RotationDegrees;
        if (wanted == onDisk)
        {
            // The image already shows the turn the lesson describes.
            return wanted == 0 ? page : page with { TurnedByOperator = true };
        }

        int was = SetTurn(pagePath, onDisk, wanted);
        if (was != wanted)
        {
            // The image could not be turned the lesson's way.
            EngineFailureLog.PageTurnLessonNotWritten(onDisk, wanted, was);
            // When SetTurn reports the starting turn, nothing on disk moved and the stored page
            // still matches its image. Any other value means the image now sits at a third turn,
            // so the page cannot keep its old reading.
            return was == onDisk ? page : NotReadAt(page, pagePath, was);
        }

        PageResult reread;
        try
        {
            reread = await rereadAsync();
        }
        catch
        {
            // Put the image back before the failure propagates.
            int returned = SetTurn(pagePath, wanted, onDisk);
            if (returned != onDisk)
            {
                EngineFailureLog.PageTurnLessonNotWritten(wanted, onDisk, returned);
            }
            throw;
        }
        if (!string.IsNullOrWhiteSpace(reread.NotReadReason))
        {
            // The turned page could not be read: it is put back the way it was.
            int returned = SetTurn(pagePath, wanted, onDisk);
            if (returned == onDisk)
            {
                return page;
            }

            EngineFailureLog.PageTurnLessonNotWritten(wanted, onDisk, returned);
            // The image is stuck at a turn the stored reading does not match, so the page is
            // reported as not read at that turn instead of being returned as it was.
            return NotReadAt(page, pagePath, returned);
        }

        EngineLog.Write(
            $"Turn page lessons: a page this job's operator turned was read again the way they left it ({wanted} degrees).");
        // The fresh read knows nothing of where the page came from. The source, deskew and
        // barcode-thoroughness values are copied from the stored page so that lessons and later
        // re-reads still find it.
        return reread with
        {
            DeskewDegrees = page.DeskewDegrees,
            RotationDegrees = wanted,
            TurnedByOperator = wanted != 0,
            SourcePath = page.SourcePath,
            SourcePageNumber = page.SourcePageNumber,
            SourceOccurrenceId = page.SourceOccurrenceId,
            TeachingSourceHash = page.TeachingSourceHash,
            BarcodeReadThorough = page.BarcodeReadThorough
        };
    }

    /// <summary>The page marked as not read at the turn its image was left at, its
    /// barcodes turned onto that frame when the turn differs from the page's own.</summary>
    private static PageResult NotReadAt(PageResult page, string pagePath, int onDisk)
    {
        // Net turn from the page's own turn to the one the image was left at, folded into 0..3
        // quarter turns even when the difference is negative. For example, own 270 and left at 90
        // gives (90 - 270) % 360 = -180, then +360 and % 360 give 180, so 2 quarter turns.
        int turn = ((onDisk - page.RotationDegrees) % 360 + 360) % 360 / 90;
        IReadOnlyList<BarcodeResult> barcodes =
            turn == 0 || page.PixelWidth <= 0 || page.PixelHeight <= 0
                ? page.Barcodes
                : page.Barcodes.Select(barcode => TurnBarcode(barcode, turn, page.PixelWidth, page.PixelHeight)).ToArray();
        return DocumentPipeline.ComposePage(
            page.Number,
            pagePath,
            Task.FromException<OcrPageResult>(new PageNotReadException(PageImageTurnNotFinished, 1, null)),
            new(barcodes, page.BarcodeElapsedMilliseconds)) with
        {
            DeskewDegrees = page.DeskewDegrees,
            RotationDegrees = onDisk,
            SourcePath = page.SourcePath,
            SourcePageNumber = page.SourcePageNumber,
            SourceOccurrenceId = page.SourceOccurrenceId,
            TeachingSourceHash = page.TeachingSourceHash,
            BarcodeReadThorough = page.BarcodeReadThorough
        };
    }

    /// <summary>Moves the image on disk from the turn it is held at to the turn being
    /// applied, by way of the image as scanned. Returns the turn the image is held at
    /// once done.</summary>
    private static int SetTurn(string pagePath, int from, int to)
    {
        // Turns are never applied on top of one another: a turned image is first restored to the
        // scan, so `to` is always measured from the page as scanned. If the restore fails, the
        // image is still at `from`.
        if (from != 0 && !PageRotation.Restore(pagePath))
        {
            return from;
        }

        if (to == 0 || PageRotation.Turn(pagePath, to) == to)
        {
            return to;
        }

        // The image had been restored, but the wanted turn failed, so it is turned back to where
        // it started. If that also fails, the image is left as scanned and 0 is reported, so the
        // caller always learns the turn the image really holds.
        return from == 0 || PageRotation.Turn(pagePath, from) != from ? 0 : from;
    }

    /// <summary>Whether two page answers name the same question: the field id
    /// when both carry one, the name otherwise.</summary>
    internal static bool AnswersSameField(FieldResult left, FieldResult right)
    {
        // The match falls back to the name, without regard to case, when either field has no id.
        // Two fields without ids but with equal names are therefore the same question.
        if (string.IsNullOrWhiteSpace(left.FieldId) || string.IsNullOrWhiteSpace(right.FieldId))
        {
            return left.Name.Equals(right.Name, StringComparison.OrdinalIgnoreCase);
        }

        return left.FieldId.Equals(right.FieldId, StringComparison.Ordinal);
    }

    /// <summary>Findings for the turns on the pages: those the engine applied by itself,
    /// those made to read a sideways page, and those whose direction was only guessed.</summary>
    internal static IEnumerable<ValidationFinding> RotationFindings(
        IReadOnlyList<PageResult> pages)
    {
        // These pages were turned by the engine rather than by the operator, which is why they get
        // their own warning about the image being rewritten.
        List<PageResult> applied = PagesWhere(page =>
            page.RotationDegrees != 0 && !page.TurnedByOperator);
        if (applied is { Count: > 0 })
        {
            yield return new(
                "page_rotation_applied",
                "warning",
                $"{Named(applied, true)} printed {RotationWord(applied)} and {(applied.Count == 1 ? "was" : "were")} turned upright. " +
                    $"The image {(applied.Count == 1 ? "was" : "were")} rewritten, so the preview and " +
                    "anything exported from it now read the right way up. The page as it was scanned is kept beside it and the turn can be undone.");
        }

        List<PageResult> byTheOperator = PagesWhere(PageReadingOrder.WasTurned);
        if (byTheOperator is { Count: > 0 })
        {
            yield return new(
                "page_rotation_applied",
                "info",
                $"{Named(byTheOperator, true)} printed sideways and {(byTheOperator.Count == 1 ? "was" : "were")} turned to be read.");
        }

        List<PageResult> guessed = PagesWhere(PageReadingOrder.TurnedOnAGuess);
        if (guessed is { Count: > 0 })
        {
            yield return new(
                "page_rotation_guessed",
                "warning",
                $"Which way up {Named(guessed, false)} {(guessed.Count == 1 ? "is" : "are")} printed could not be confirmed. " +
                    "If the turn went the wrong way the table is reversed: its columns run backwards and its heading row is read as data. " +
                    "Check the column order against the page before accepting this document." +
                    (guessed.All(page => page.TaughtTurnDegrees != 0)
                        ? $" {(guessed.Count == 1 ? "It was" : "They were")} read the way you turned other pages like {(guessed.Count == 1 ? "it" : "them")}."
                        : string.Empty),
                guessed.Select(page => page.Number).ToArray());
        }

        List<PageResult> PagesWhere(Func<PageResult, bool> which) => pages.Where(which).ToList();

        string Named(List<PageResult> named, bool capitalised) =>
            $"{(capitalised ? "P" : "p")}age{(named.Count == 1 ? "" : "s")} {ExtractionBudget.DescribePages(DocumentPositions(pages, named))}";

        static string RotationWord(List<PageResult> named) =>
            named.All(page => page.RotationDegrees == 180)
                ? "upside down"
                : named.Any(page => page.RotationDegrees == 180)
                    ? "sideways or upside down"
                    : "sideways";
    }

    /// <summary>The document positions of the named pages (their place among the pages
    /// the document is read from, first is 1).</summary>
    private static IReadOnlyList<int> DocumentPositions(
        IReadOnlyList<PageResult> pages,
        IReadOnlyList<PageResult> named) =>
        [
            ..named
                .Select(page => IndexOf(pages, page) + 1)
                .Where(position => position > 0)
                .Distinct()
                .Order()
        ];

    private static int IndexOf(IReadOnlyList<PageResult> pages, PageResult page)
    {
        // Identity, not Equals: two pages with field-for-field equal results are still
        // two places in the document.
        for (int index = 0; index < pages.Count; index++)
        {
            // Matching by reference means a page not found in the list gives -1. The +1 in
            // DocumentPositions then turns it into 0, and 0 is filtered out.
            if (ReferenceEquals(pages[index], page))
            {
                return index;
            }
        }

        return -1;
    }

    /// <summary>The findings with the page-turn notes replaced by the ones the pages'
    /// current turns call for.</summary>
    private static IReadOnlyList<ValidationFinding> WithRotationFindings(
        IReadOnlyList<ValidationFinding> findings,
        IReadOnlyList<PageResult> pages) =>
        [
            ..findings.Where(finding => finding.Code
                is not ("page_rotation_applied" or "page_rotation_guessed")),
            ..RotationFindings(pages)
        ];

    /// <summary>A point of a <paramref name="width"/> × <paramref name="height"/> frame
    /// carried onto the frame turned clockwise by <paramref name="quarterTurns"/> quarter
    /// turns; any other count leaves the point where it was.</summary>
    internal static OcrPoint TurnPoint(OcrPoint point, int quarterTurns, int width, int height) =>
        quarterTurns switch
        {
            1 => new(height - point.Y, point.X),
            2 => new(width - point.X, height - point.Y),
            3 => new(point.Y, width - point.X),
            _ => point
        };

    /// <summary>An axis-aligned box turned the same way as <see cref="TurnPoint"/>; a
    /// quarter turn swaps its width and height.</summary>
    internal static OcrBox TurnBox(OcrBox box, int quarterTurns, int width, int height) =>
        quarterTurns switch
        {
            1 => new(height - (box.Y + box.Height), box.X, box.Height, box.Width),
            2 => new(width - (box.X + box.Width), height - (box.Y + box.Height), box.Width, box.Height),
            3 => new(box.Y, width - (box.X + box.Width), box.Height, box.Width),
            _ => box
        };

    /// <summary>A barcode's rectangle turned with <see cref="TurnBox"/>.</summary>
    private static BarcodeResult TurnBarcode(BarcodeResult barcode, int quarterTurns, int width, int height)
    {
        OcrBox box = TurnBox(new(barcode.X, barcode.Y, barcode.Width, barcode.Height), quarterTurns, width, height);
        return barcode with { X = box.X, Y = box.Y, Width = box.Width, Height = box.Height };
    }

    /// <summary>The stored document with <paramref name="turned"/> in place of the page,
    /// its fields' and rows' evidence indexes rebased onto the turned page, and the
    /// positions of the fields read on that page turned onto the new frame.</summary>
    internal static DocumentResult Rebase(DocumentResult stored, PageResult page, PageResult turned, int quarterTurns, int width, int height)
    {
        // The stored page with its lines' outlines carried onto the turned frame.
        PageResult inTurnedFrame = page with
        {
            Lines =
            [
                ..page.Lines.Select(line => line with
                {
                    Polygon = [..line.Polygon.Select(point => TurnPoint(point, quarterTurns, width, height))]
                })
            ]
        };
        // The old side uses the stored lines moved into the turned frame, so the remapper compares
        // geometry in one frame only. Comparing raw old coordinates with turned ones would break
        // evidence matches.
        IReadOnlyList<PageResult> oldPages = [..stored.Pages.Select(item => item.Number == page.Number ? inTurnedFrame : item)];
        IReadOnlyList<PageResult> repaged = [..stored.Pages.Select(item => item.Number == page.Number ? turned : item)];
        EvidenceIndexRemapper remap = EvidenceIndexRemapper.Between(oldPages, repaged);
        return stored with
        {
            Pages = [..stored.Pages.Select(item => item.Number == page.Number ? turned : item)],
            Fields =
            [
                ..stored.Fields.Select(field =>
                {
                    FieldResult remapped = remap.Remap(field);
                    // Only fields whose evidence lies on the turned page have their barcode and
                    // mark boxes moved. Fields on other pages keep their geometry and are only
                    // remapped.
                    if (field.EvidencePageNumber != page.Number)
                    {
                        return remapped;
                    }

                    BarcodeResult? barcodeEvidence = field.BarcodeEvidence;
                    OcrBox? markEvidence = field.MarkEvidence;
                    return remapped with
                    {
                        // Its positions are points of the old frame: turned into the new
                        // one so the value's highlight stays over the text it read.
                        BarcodeEvidence = barcodeEvidence is null
                            ? null
                            : TurnBarcode(barcodeEvidence, quarterTurns, width, height),
                        MarkEvidence = markEvidence is null
                            ? null
                            : TurnBox(markEvidence, quarterTurns, width, height),
                        EvidenceWordIndexes = null
                    };
                })
            ],
            LineItems = [..stored.LineItems.Select(remap.Remap)]
        };
    }

    /// <summary>The fresh reading with each verified or protected field of the rebased
    /// one kept in place of the fresh answer to the same question; the document type is
    /// never kept.</summary>
    internal static DocumentResult KeepReviewedWork(DocumentResult rebased, DocumentResult fresh, PageTurnProtection protection)
    {
        // Fields the operator verified or protected survive the turn. The document type is always
        // taken from the fresh reading.
        List<FieldResult> kept = rebased.Fields
            .Where(field => !field.Name.Equals("Document type", StringComparison.OrdinalIgnoreCase)
                && (field.Verified || protection.FieldNames.Contains(field.Name)))
            .ToList();
        if (kept.Count == 0)
        {
            // With nothing to keep, the fresh reading is returned as it is.
            return fresh;
        }

        return fresh with
        {
            Fields =
            [
                ..fresh.Fields.Select(field =>
                    kept.FirstOrDefault(candidate => AnswersSameField(candidate, field)) is { } keptField
                        ? keptField with
                        {
                            Name = field.Name,
                            FieldId = field.FieldId,
                            FieldKind = field.FieldKind
                        }
                        : field)
            ]
        };
    }
}
