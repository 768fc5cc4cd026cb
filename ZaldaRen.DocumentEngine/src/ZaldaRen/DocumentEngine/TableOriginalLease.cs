/*
 * Opens a read-only FileStream on each distinct original file named by the given pages, then
 * records one identity for all pages together and gives each document its slice of per-page
 * identities in Pages. Callers open through OpenAsync, may call RequireUnchangedAsync to recompute
 * the identity and compare it with the stored one, and must dispose the lease to close the
 * handles.
 */
namespace ZaldaRen.DocumentEngine;

/// <summary>
/// Keeps the validated originals open and unmoved for one table capture or
/// comparison, so identity and source positions cannot change after they are
/// checked.
/// </summary>
internal sealed class TableOriginalLease : IDisposable
{
    /// <summary>
    /// The streams stay open until Dispose; FileShare.Read lets others read the files but refuses
    /// any writer while they are held.
    /// </summary>
    private readonly List<FileStream> _handles = [];
    private readonly Dictionary<string, IReadOnlyList<PageResult>> _documents = new(StringComparer.Ordinal);
    private IReadOnlyList<PageResult> _originals = [];
    private string _identity = "";
    internal IReadOnlyDictionary<string, IReadOnlyList<string>> Pages { get; private set; } =
        new Dictionary<string, IReadOnlyList<string>>();

    /// <summary>
    /// Projects each DocumentResult to its id and pages, with no scalar collateral ids.
    /// </summary>
    internal static Task<TableOriginalLease> OpenAsync(
        IEnumerable<DocumentResult> documents, CancellationToken token)
        => OpenAsync(documents.Select(x => new KeyValuePair<string, IReadOnlyList<PageResult>>(x.Id, x.Pages)), token);

    /// <summary>
    /// Opens every original before checking it, then derives page sources only
    /// from the opened files.
    /// </summary>
    internal static async Task<TableOriginalLease> OpenAsync(
        IEnumerable<KeyValuePair<string, IReadOnlyList<PageResult>>> documents, CancellationToken token,
        IReadOnlySet<string>? scalarCollateralIds = null)
    {
        TableOriginalLease lease = new();
        try
        {
            foreach (KeyValuePair<string, IReadOnlyList<PageResult>> document in documents)
            {
                token.ThrowIfCancellationRequested();
                // A repeated document id throws, and ToArray copies each page list into an array.
                if (!lease._documents.TryAdd(document.Key, document.Value.ToArray()))
                    throw new InvalidDataException("Table learning needs distinct document identities.");
            }
            // Paths are deduplicated ignoring case, so two spellings that differ only in letter
            // case open a single handle.
            foreach (string source in lease._documents.Values.SelectMany(x => x).Select(x => x.SourcePath)
                .Distinct(StringComparer.OrdinalIgnoreCase))
            {
                token.ThrowIfCancellationRequested();
                if (string.IsNullOrWhiteSpace(source) || !Path.IsPathFullyQualified(source))
                    throw new InvalidDataException("Table learning needs retained originals.");
                lease._handles.Add(new(source, FileMode.Open, FileAccess.Read, FileShare.Read));
            }
            Dictionary<string, IReadOnlyList<string>> pages = new(StringComparer.Ordinal);
            // Both this flattening and the loop below enumerate the same unchanged dictionary, so
            // the offset slicing lines each document up with its own identity pages.
            lease._originals = lease._documents.Values.SelectMany(x => x).ToArray();
            var identity = await BarcodeSourceIdentity.DescribeAsync(lease._originals, token);
            lease._identity = identity.Document;
            int offset = 0;
            HashSet<string> owned = new(StringComparer.OrdinalIgnoreCase);
            foreach ((string id, IReadOnlyList<PageResult> document) in lease._documents)
            {
                if (document.Count == 0)
                    throw new InvalidDataException("Table learning needs original pages for every document.");
                // For example, documents of 2 and 3 pages take identity pages 0–1 and then 2–4.
                var current = identity.Pages.Skip(offset).Take(document.Count).ToArray();
                // Throws if a page repeats within one document, or if it belongs to an earlier
                // document, unless this id is scalar collateral and an earlier document has
                // exactly the same page sequence.
                if (current.Distinct(StringComparer.OrdinalIgnoreCase).Count() != current.Length ||
                    (current.Any(owned.Contains) && (scalarCollateralIds?.Contains(id) != true ||
                        !pages.Values.Any(prior => prior.SequenceEqual(current, StringComparer.OrdinalIgnoreCase)))))
                    throw new InvalidDataException("Table learning needs independent original pages across its examples.");
                pages.Add(id, Array.AsReadOnly(current));
                owned.UnionWith(current);
                offset += document.Count;
            }
            token.ThrowIfCancellationRequested();
            lease.Pages = new System.Collections.ObjectModel.ReadOnlyDictionary<string, IReadOnlyList<string>>(pages);
            return lease;
        }
        catch
        {
            // Closes any handles already opened before the exception propagates.
            lease.Dispose();
            throw;
        }
    }

    /// <summary>Confirms no original changed while its comparison ran.</summary>
    internal async Task RequireUnchangedAsync(CancellationToken token)
    {
        if (await BarcodeSourceIdentity.ComputeAsync(_originals, token) != _identity)
            throw new InvalidDataException("Original table pages changed during learning.");
        token.ThrowIfCancellationRequested();
    }

    public void Dispose()
    {
        // Clearing the list makes a second Dispose call do nothing.
        foreach (FileStream handle in _handles) handle.Dispose();
        _handles.Clear();
    }
}
