using System.Text.Json.Nodes;

namespace ZaldaRen.DocumentEngine;

/// <summary>
/// The documents, pages (keyed by batch id and document number), still-placeholder
/// documents, and lists a stored document has — what attaching decides a document's
/// pages from.
/// </summary>
internal sealed record CaseStoredPages(List<KeyValuePair<string, CaseDocument>> Documents, Dictionary<(string Batch, long N), CasePage> Pages, List<(string Batch, string Document, CaseDocument Parent)> Waiting, List<string> Lists);
