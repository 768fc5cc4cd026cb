using System;

namespace ZaldaRen.DocumentEngine;

/// <summary>Per-job work counters plus the configured destination label.</summary>
public sealed record JobWorkSummary(int NotYetExported, int NeedsReview, int ExportedAllTime, string DestinationLabel);

/// <summary>One acquisition's export state: document and exported counts plus the newest verification time.</summary>
public sealed record AcquisitionExportState(string AcquisitionId, string State, int Documents, int Exported, DateTimeOffset? LatestVerifiedAtUtc);
