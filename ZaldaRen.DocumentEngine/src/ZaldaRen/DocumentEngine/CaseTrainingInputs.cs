using System.Text.Json.Nodes;

namespace ZaldaRen.DocumentEngine;

/// <summary>
/// The batches and their gaps decoded from a training reader's answers — the page reads, the
/// senders and lists the human saw, each batch's hand-marked gaps, and the lists the reader
/// says exist — what Cloud training lifts otherwise only from a reading report.
/// </summary>
internal sealed record CaseTrainingInputs(List<KeyValuePair<string, CaseDocument>> Documents, List<string> Labels, List<string> Reads, List<string> Senders, List<(bool Align, CaseGap Gap, bool? ReadStart, string? Stack)> Gaps, List<string> Lists);
