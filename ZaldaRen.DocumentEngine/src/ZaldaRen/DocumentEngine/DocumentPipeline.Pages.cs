namespace ZaldaRen.DocumentEngine;

internal sealed partial class DocumentPipeline
{
    /// <summary>
    /// Waits for a page's text and barcode reads, both already started, and composes the page. A
    /// page whose text could not be read, or whose barcodes could not be decoded, is held as not read.
    /// </summary>
    private static async Task<PageResult> ReadPageAsync(int pageNumber, string imagePath,
        Task<OcrPageResult> ocr, Task<TimedBarcodes> barcodes, CancellationToken cancellationToken)
    {
        // The text read is awaited first without letting its failure escape, so a page never leaves
        // its barcode read running behind it.
        try { await ocr.WaitAsync(cancellationToken); }
        catch (PageNotReadException) { }
        TimedBarcodes scan;
        try { scan = await barcodes.WaitAsync(cancellationToken); }
        catch (BarcodePageUndecodableException failure)
        {
            EngineFailureLog.PageBarcodesUndecodable(failure);
            return ComposePage(pageNumber, imagePath,
                Task.FromException<OcrPageResult>(new PageNotReadException(PageBarcodesNotDecoded, failure.Attempts, failure)),
                new TimedBarcodes(Array.Empty<BarcodeResult>(), 0));
        }
        return ComposePage(pageNumber, imagePath, ocr, scan);
    }

    /// <summary>
    /// The page as its reads left it. A text read that ended in <see cref="PageNotReadException"/>
    /// gives a page marked not read, with the reason and the attempts, that keeps its barcodes; any
    /// other failure of the text read is the caller's.
    /// </summary>
    internal static PageResult ComposePage(int pageNumber, string imagePath, Task<OcrPageResult> ocr, TimedBarcodes barcodes)
    {
        if (ocr.IsFaulted && ocr.Exception!.GetBaseException() is PageNotReadException notRead)
        {
            return new PageResult(pageNumber, imagePath, "", 0, NothingReadThisPage, 0, 0, [], [], barcodes.Barcodes,
                BarcodeElapsedMilliseconds: barcodes.ElapsedMilliseconds, NotReadReason: notRead.Message,
                ReadAttempts: notRead.Attempts)
            {
                NotReadCause = notRead.InnerException is BarcodePageUndecodableException ? "barcode-reader" : "page-reader"
            };
        }
        var read = ocr.GetAwaiter().GetResult();
        var (pixelWidth, pixelHeight) = PageGeometry.PixelSizeOrNone(imagePath);
        return new PageResult(pageNumber, imagePath, read.Text, read.Confidence, read.Engine, read.OrientationDegrees,
            read.ElapsedMilliseconds, read.Lines, read.Words, barcodes.Barcodes,
            BarcodeElapsedMilliseconds: barcodes.ElapsedMilliseconds, OrientationConfidence: read.OrientationConfidence,
            Blank: read.Blank, OcrProfile: read.OcrProfile, OcrAlternatives: read.OcrAlternatives,
            OcrRecovery: read.OcrRecovery, OrientationUnchecked: read.OrientationUnchecked,
            PixelWidth: pixelWidth, PixelHeight: pixelHeight);
    }

    /// <summary>The page's text read again, its barcodes kept as they were: the confirming read of a turn.</summary>
    private async Task<PageResult> RereadTextAsync(PageResult page, string imagePath)
    {
        var ocr = _ocr.RecognizeAsync(imagePath, CancellationToken.None);
        try { await ocr; }
        catch (PageNotReadException) { }
        return ComposePage(page.Number, imagePath, ocr, new TimedBarcodes(page.Barcodes, page.BarcodeElapsedMilliseconds));
    }

    /// <summary>A prepared page as the understanding stages take it.</summary>
    private static PreparedPage Prepared(RasterizedPage input, PageResult page) =>
        new(page, input.SourcePath, input.SourceName, input.SourcePageNumber,
            input.SourceOccurrenceIndex, input.DurableBatchPageNumber);
}
