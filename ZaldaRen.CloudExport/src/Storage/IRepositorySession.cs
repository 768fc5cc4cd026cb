using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace ZaldaRen.CloudExport.Storage;


/// <summary>
/// One open batch of filings into one location. Everything the destination must do at close belongs
/// here, which is why a batch is a session and not a list of single filings: a batch that
/// creates its library asks once, where filing item by item would ask once per item.
///
/// Whether a document is already filed is answered where its fields are read — within one open, or
/// across several — and never asked again by the filing it already refused.
/// </summary>
public interface IRepositorySession
{
    /// <summary>What the repository's fields there are now, by the names a mapping points at.</summary>
    Task<IReadOnlyList<RepositoryField>> FieldsAsync(
        StorageFolder location, CancellationToken cancellationToken);

    /// <summary>What in the repository would adopt the fields the display names, and what would not. A cloud repository has nothing to prepare; a field the repository has no column under reads empty and not adoptable.</summary>
    Task<IReadOnlyList<RepositoryField>> CheckAsync(
        StorageFolder location, IReadOnlyList<FieldMapping> map, CancellationToken cancellationToken);

    /// <summary>Files one document. A name that is taken is never a filing: the destination gets a name of
    /// its own for what it filed, and files what is already there when the document is already there.
    /// <paramref name="committing"/> is where the delivery is remembered as sent, so the two
    /// cannot differ.</summary>
    Task<RepositoryReceipt> AddAsync(
        RepositoryDocument document, Action committing, CancellationToken cancellationToken);
}
