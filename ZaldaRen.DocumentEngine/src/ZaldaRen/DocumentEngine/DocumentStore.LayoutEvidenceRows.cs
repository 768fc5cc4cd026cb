using System.Text.Json;
using Microsoft.Data.Sqlite;

namespace ZaldaRen.DocumentEngine;

internal sealed partial class DocumentStore : IDisposable
{
    private sealed record LayoutEvidenceRow(
        long RowId,
        string DocumentId,
        string DocumentType,
        string DocumentTypeId,
        bool Verified,
        int FirstPageNumber);

    private sealed record LayoutEvidenceField(
        string Name,
        string FieldId,
        string FieldKind,
        bool HasValue,
        bool Verified,
        int EvidencePageNumber);

    private sealed record LayoutEvidencePart(
        IReadOnlyList<LayoutEvidenceRow> Confirmed,
        bool Read,
        string DocumentTypeId,
        IReadOnlyList<LayoutEvidenceField> Fields,
        bool OtherIdentity)
    {
        /// <summary>
        /// This defaults to an empty list rather than null when not set.
        /// </summary>
        public IReadOnlyList<string> Untaught { get; init; } = Array.Empty<string>();
    }

/// <summary>
/// Sums the verified stage rates over the newest retained batches
/// (<see cref="RecentRateMinimumPages"/>), newest completion first;
/// <c>null</c> with no completed batch or when the window falls
/// short. Streaming callers feed batches newest-first and stop when
/// <see cref="Full"/>.
/// </summary>
private sealed class RecentStageRate
{
    private int _pages;
    private double _milliseconds;
    private string? _newestBatch;
    private DateTimeOffset _newestAt;

    /// <summary>
    /// Batches are added whole, so the total can pass 200 and the window may hold more pages.
    /// </summary>
    internal bool Full => _pages >= 200;

    internal void Add(string batchId, DateTimeOffset completedAt,
        int? pages, double milliseconds)
    {
        // Once the window is full, later (older) batches are ignored. Batches with no page count,
        // zero pages or no elapsed time are skipped, so they never set the newest batch and never
        // add a zero divisor.
        if (Full || pages is null or <= 0 || milliseconds <= 0)
        {
            return;
        }
        // Callers feed batches newest-first, so the first accepted batch is taken as the newest.
        if (_newestBatch is null)
        {
            (_newestBatch, _newestAt) = (batchId, completedAt);
        }
        _pages += pages.Value;
        _milliseconds += milliseconds;
    }

    /// <summary>
    /// Pages divided by minutes, for example 240 pages over 120000 ms is 240 / 2.0 = 120.0 pages
    /// per minute.
    /// </summary>
    internal RecordedStageRate? Rate() =>
        _newestBatch is not null && _pages >= RecentRateMinimumPages
            ? new(_newestBatch, _newestAt, _pages,
                Math.Round(_pages / (_milliseconds / 60000.0), 1))
            : null;
}

    /// <summary>Grouped rows: how often the read agreed with the confirmed evidence, per bucket.</summary>
private sealed record GroupedAgreement(string Bucket, int Verified, int Agreed, double Agreement);

private sealed record ListAgreementRow(string State, string Mode, double Confidence, string PlaceJson);

    private sealed partial record ListOnPageRow(
        string State,
        int Reach,
        bool Fuzzy,
        double Confidence,
        string PlaceJson,
        string FurnitureJson,
        string PairsJson);
}
