/*
 * Declares record and class types nested in DocumentStore that carry case routes, confirmed
 * examples, answer ledger rows and table pairs. Their logic is a byte budget computed when a held
 * route is built and a total ordering for answer ledger rows.
 */
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text.Json;

namespace ZaldaRen.DocumentEngine;

internal sealed partial class DocumentStore : IDisposable
{
    private sealed partial record CaseRow;

    private sealed class HeldCaseRoute
    {
        public HeldCaseRoute(string stamp, CaseRoute route, long fileBytes)
        {
            Stamp = stamp;
            Route = route;
            // The byte budget is five times the file size, so a 200-byte file gets 1000. Used
            // starts at zero and is left for callers to count against it.
            Bytes = fileBytes * 5;
        }

        public string Stamp { get; }
        public CaseRoute Route { get; }
        public long Bytes { get; }
        public long Used { get; set; }
    }

    internal readonly record struct ChoiceReadStart(string Watermark, long Rewinds);

    private sealed record LegacyTableConfirmation(
        DocumentResult Document,
        string EventId,
        string Fingerprint);

    private sealed record ConfirmedExample(
        string SpatialText,
        HashSet<string> Anchors,
        IReadOnlyList<LayoutTableMapper.MappedRow> Rows);

    internal readonly record struct AnswerOrder(
        string Field,
        string? VerifiedAt,
        long Row,
        long TypeRow)
    {
        /// <summary>
        /// Sorts by Field, then VerifiedAt, then Row, then TypeRow, with strings compared
        /// ordinally. Only rows equal in all four keys compare as 0.
        /// </summary>
        internal static readonly IComparer<AnswerOrder> Comparer =
            Comparer<AnswerOrder>.Create((left, right) =>
            {
                var comparison = string.CompareOrdinal(left.Field, right.Field);
                if (comparison != 0)
                    return comparison;
                // A null VerifiedAt sorts before any stamp, so unverified answers come first
                // within a field.
                comparison = (left.VerifiedAt, right.VerifiedAt) switch
                {
                    (null, null) => 0,
                    (null, _) => -1,
                    (_, null) => 1,
                    _ => string.CompareOrdinal(left.VerifiedAt, right.VerifiedAt)
                };
                if (comparison != 0)
                    return comparison;
                comparison = left.Row.CompareTo(right.Row);
                return comparison == 0 ? left.TypeRow.CompareTo(right.TypeRow) : comparison;
            });
    }

    internal sealed record AnswerLedgerRow(
        AnswerOrder Order,
        CorrectionRules.Pair Pair,
        (string Left, string Right, string Confirmed) Confirmed,
        FastReaderTrackRecord.Reading FastReading)
    {
        /// <summary>
        /// ReaderPair is init-only and outside the positional constructor, so it keeps its default
        /// unless an object initializer sets it. It still counts in record equality.
        /// </summary>
        internal ReaderComparison.Pair ReaderPair { get; init; }
    }

    internal sealed record AnswerLedgerPart(
        IReadOnlyList<AnswerLedgerRow> Rows);

    internal sealed record TablePairPart(
        IReadOnlyList<(string Row, CorrectionRules.TablePair Pair)> Pairs);
}
