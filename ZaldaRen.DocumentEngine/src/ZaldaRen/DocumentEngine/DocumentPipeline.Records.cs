/*
 * Document pipeline functionality is divided by responsibility so method names
 * stay short without moving execution-visible behavior out of the pipeline.
 */
using System.Security.Cryptography;
using System.Text.Json;
using ZaldaRen.CloudSemanticProtocol;
namespace ZaldaRen.DocumentEngine;
internal sealed partial class DocumentPipeline : IDisposable
{
    internal sealed partial record DeterministicResidualClaimedObservation
    {
    }

    /// <summary>
    /// Claims and Refusals are derived from the other members rather than stored, so they always
    /// agree with the claimed list and the opportunity count.
    /// </summary>
    internal sealed record DeterministicResidualReplacementResult(
        List<DocumentResult> Documents,
        int Opportunities,
        IReadOnlyList<DeterministicResidualClaimedObservation> ClaimedObservations)
    {
        internal int Claims => ClaimedObservations.Count;

        /// <summary>
        /// Every opportunity that did not produce a claimed observation counts as a refusal; for
        /// example, 5 opportunities with 3 claimed observations give 2 refusals.
        /// </summary>
        internal int Refusals => Opportunities - Claims;
    }

    private sealed record SubtotalAmountPhysicalBand(
        int PageNumber,
        int BandIndex,
        int DocumentOrder,
        IReadOnlyList<PositionedOcrLine> Lines);

    private sealed record SubtotalAmountBoundRow(
        int PageNumber,
        int BandIndex,
        int DocumentOrder,
        IReadOnlyList<int> DescriptionLineIndexes,
        PositionedOcrLine Quantity,
        PositionedOcrLine UnitPrice,
        PositionedOcrLine Amount,
        decimal PrintedAmount,
        bool IsConflict,
        bool IsCompleteBalancedWitness);

    internal sealed record UniqueSubtotalAmountBandRepairResult(
        IReadOnlyList<LineItemRow> Rows,
        int? RepairedRowIndex);

    private sealed record EvidenceLine(int Index, string Text);
    private sealed partial class LineItemGrounding
    {
        /// <summary>
        /// Builds Indexed so that each entry lines up with the page at the same position in Pages.
        /// Each GroundingPage comes from GroundingPageCache, keyed by its PageResult, and the
        /// static factory builds one from the page only when the cache supplies none.
        /// </summary>
        private LineItemGrounding(
            IReadOnlyList<PageResult> pages,
            CancellationToken cancellationToken)
        {
            Pages = pages;
            CancellationToken = cancellationToken;
            Indexed = new GroundingPage[pages.Count];
            for (int page_index = 0; page_index < pages.Count; page_index++)
            {
                Indexed[page_index] = GroundingPageCache.GetValue(
                    pages[page_index],
                    static source => new GroundingPage(source));
            }
        }

        internal IReadOnlyList<PageResult> Pages { get; }
        internal GroundingPage[] Indexed { get; }
        internal CancellationToken CancellationToken { get; }

        /// <summary>
        /// With no token given, the default token is used, so ThrowIfCancelled never throws.
        /// </summary>
        internal static LineItemGrounding For(
            IReadOnlyList<PageResult> pages,
            CancellationToken cancellationToken = default)
        {
            return new LineItemGrounding(pages, cancellationToken);
        }

        /// <summary>
        /// The token is checked only when step is a multiple of 64, such as 0, 64 or 128. A loop
        /// that calls this on every iteration therefore pays for the check once per 64 steps and
        /// still notices a cancellation on its first step.
        /// </summary>
        internal void ThrowIfCancelled(int step)
        {
            if (step % 64 == 0)
            {
                CancellationToken.ThrowIfCancellationRequested();
            }
        }
    }
}
