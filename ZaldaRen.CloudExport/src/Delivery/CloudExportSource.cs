using System;
using System.Collections.Generic;

namespace ZaldaRen.CloudExport.Delivery;


/// <summary>
/// One document already exported. The cloud never asks for what an export stored on disk and removed
/// later, and is retention-safe as a result: it reads an exported document from its own
/// record, and nothing else is ever offered to it.
///
/// The export's date, not the job's — a document exported after the job was closed is offered later.
/// </summary>
/// <param name="ExportId">Names the document and its record — what <see cref="ICloudExportSource.Open"/> opens, and retryable.</param>
/// <param name="JobId">The job it drew on.</param>
/// <param name="DocumentLabel">The document definition's own title — the same wording it asked the export service for, so the name it is filed under and the line a person chose it by agree. The same name twice in one job is twice the same title.</param>
/// <param name="ExportedUtc">When it was exported, not what it is for — a reprint is a second export of the same document, and is its own entry (<see cref="DocumentLabel"/>).</param>
public sealed record CloudExportCandidate(
    string ExportId,
    string JobId,
    string DocumentLabel,
    DateTimeOffset ExportedUtc);




/// <summary>Where exported documents are read from, which is the export service's store — nothing else.</summary>
public interface ICloudExportSource
{
    /// <summary>
    /// Pages by offset and limit; a null fromUtc applies no lower date bound.
    /// </summary>
    IReadOnlyList<CloudExportCandidate> Exported(string jobId, DateTimeOffset? fromUtc, int offset, int limit);

    /// <summary>How many ZaldaRen ever delivered that are filed before <paramref name="beforeUtc"/> —
    /// the same count <see cref="RoutedExports"/> counts, one cloud destination or all of them: the one
    /// <see cref="DeliverySendScope.All"/> offers before it sends anything, so it can warn first.</summary>
    int CountExportedBefore(string jobId, DateTimeOffset beforeUtc);

    /// <summary>The whole exported document, or null when it is gone (the record is purged, or the document was never there to open) — which the person is told about, not failed on (Retention).</summary>
    CloudExportDocument Open(string exportId);

    /// <summary>Only what is certain to go somewhere at close, and is not already waiting for this destination's own provider — the same certainty that decides what <see cref="CloudExportCandidate"/> offers a new service, so the two lists a person sends to agree. Offers every export whatever it delivers to — the empty list until the store holds an obligation.</summary>
    IReadOnlyList<CloudExportCandidate> RoutedExports(
        string jobId, string cloudDestinationId, DateTimeOffset? fromUtc, int offset, int limit) => [];
}
