/*
 * Declares the immutable records the pipeline uses to search for exact item descriptions across
 * bands of text and to describe a focused line-item table window on a page.
 */
using System.Collections.Concurrent;
using System.IO.Compression;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading.Channels;
using SkiaSharp;

namespace ZaldaRen.DocumentEngine
{
    internal sealed partial class DocumentPipeline: IDisposable {
        /// <summary>
        /// One step of the search, holding the band where it began, its current band, the bands
        /// used so far, the expected offset and the evidence gathered.
        /// </summary>
        private sealed record ExactDescriptionSearchState(
            int FirstBandIndex,
            int BandIndex,
            int BandsUsed,
            int ExpectedOffset,
            ExactDescriptionEvidencePath EvidencePath);

        /// <summary>
        /// Each path points to the path it extends, so search states can share earlier steps
        /// without copying them.
        /// </summary>
        private sealed record ExactDescriptionEvidencePath(
            int SourceIndex,
            ExactDescriptionEvidencePath Previous);

        private sealed record NormalizedDescriptionFragment(string Text, int SourceIndex);

        /// <summary>
        /// One value for each of the five line-item column headings.
        /// </summary>
        internal sealed record FocusedLineItemHeader(
            double Item,
            double Description,
            double Quantity,
            double UnitPrice,
            double Amount);

        /// <summary>
        /// The two optional members default to null and false, so callers can omit them.
        /// </summary>
        internal sealed record FocusedLineItemWindow(
            PageResult Page,
            OcrBox OcrRegion,
            OcrBox BodyRegion,
            FocusedLineItemHeader Header,
            IReadOnlyList<IReadOnlyList<PositionedOcrLine>> BodyRows,
            IReadOnlyList<bool>? StructuralAnchorOnlyRows = null,
            bool RequiresFocusedSubtotalProof = false);
    }
}
