using System.Collections.Concurrent;
using ZaldaRen.CloudExport.Egress;

namespace ZaldaRen.CloudExport.NucleusOne;

/// <summary>
/// Makes sure one path of a Nucleus One project exists, level by level, without
/// making a second folder where one of the same name is already there.
/// </summary>
/// <remarks>
/// Each level lists its parent and keeps the oldest folder whose trimmed name matches
/// case-insensitively; only when there is none does it ask the service to make one.
/// Answers are remembered for <see cref="Lifetime" />, and one level is resolved by one
/// caller at a time.
/// </remarks>
public sealed class NucleusOneFolders
{
    /// <summary>
    /// How long one answer about the place's tree is trusted.
    /// </summary>
    public static readonly TimeSpan Lifetime = TimeSpan.FromMinutes(10);

    private readonly TimeProvider _clock;

    /// <summary>
    /// Cache of resolved folder ids by level key, with each entry's expiry time.
    /// </summary>
    private readonly ConcurrentDictionary<string, (string Id, DateTimeOffset Expires)> _known;

    /// <summary>
    /// One single-entry gate per level key. Gates are never removed, so they grow with the distinct
    /// levels seen.
    /// </summary>
    private readonly ConcurrentDictionary<string, SemaphoreSlim> _makers;

    public NucleusOneFolders(TimeProvider clock)
    {
        _clock = clock;
        _known = new(StringComparer.Ordinal);
        _makers = new(StringComparer.Ordinal);
    }

    /// <summary>
    /// A memory that uses the system clock.
    /// </summary>
    public NucleusOneFolders()
        : this(TimeProvider.System)
    {
    }

    /// <summary>
    /// Resolves (creating where needed) each folder in <paramref name="path"/> in turn,
    /// and returns the final one's identifier.
    /// </summary>
    /// <exception cref="EgressException">
    /// Propagated from each level's own read or create.
    /// </exception>
    public async Task<string> EnsureAsync(
        NucleusOneFolders.Project project,
        string? baseId,
        IReadOnlyList<string> path,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(project);
        ArgumentNullException.ThrowIfNull(path);

        // A null baseId starts at the field's root. An empty path returns baseId unchanged, which
        // may be null.
        string? parent = baseId;
        foreach (var name in path)
        {
            parent = await LevelAsync(project, parent, name, cancellationToken);
        }

        return parent;
    }

    private async Task<string> LevelAsync(
        NucleusOneFolders.Project project,
        string? parent,
        string name,
        CancellationToken cancellationToken)
    {
        var (client, key, place) = project;

        /*
         * The same name under the same parent is asked for once across every caller;
         * case is folded here, and the trim belongs to the comparison in Oldest.
         */
        var id = $"{place.OrganizationId}/{place.ProjectId}/{parent}/{name.ToUpperInvariant()}";
        // A fast path with no lock. It is checked again under the gate because another caller may
        // have filled the entry while this one waited.
        var asked = Known(id);
        if (asked is not null)
        {
            return asked;
        }

        /*
         * One caller making this folder at a time, so two levels asking for one name while
         * their answers are still in flight do not both read "none yet" and both create it.
         */
        var maker = _makers.GetOrAdd(id, static _ => new(1, 1));
        await maker.WaitAsync(cancellationToken);
        try
        {
            var refound = Known(id);
            if (refound is not null)
            {
                return refound;
            }

            var reply = await client.ListFoldersAsync(
                key,
                place,
                parent,
                cancellationToken);
            var found = Oldest(reply.Folders, name);
            // A name missing from a truncated listing may still exist, so creating it is refused
            // rather than risking a duplicate.
            if (found is null && !reply.Complete)
            {
                throw new EgressException(
                    EgressFailure.Invalid,
                    $"{NucleusOneClient.Product} has too many folders where {name} goes for " +
                    "ZaldaRen to look through them all. Choose a folder with fewer folders " +
                    $"in it, or make {name} there yourself.");
            }

            if (found is null)
            {
                var made = await client.CreateFolderAsync(
                    key,
                    place,
                    parent,
                    name,
                    cancellationToken);

                /*
                 * Not the created copy: the oldest one the service will show now, however
                 * it got there.
                 */
                var reread = await client.ListFoldersAsync(
                    key,
                    place,
                    parent,
                    cancellationToken);
                // Falls back to the folder the create answered with when the re-read does not show
                // it yet.
                found = Oldest(reread.Folders, name) ?? made;
            }

            // Both a found and a made folder are cached, under the case-folded key.
            _known[id] = (found.Id, _clock.GetUtcNow() + Lifetime);
            return found.Id;
        }
        finally
        {
            maker.Release();
        }
    }

    private string? Known(string id)
    {
        if (_known.TryGetValue(id, out var entry) && entry.Expires > _clock.GetUtcNow())
        {
            return entry.Id;
        }

        return null;
    }

    /// <summary>
    /// The oldest of <paramref name="folders" /> that has an identifier and whose
    /// <see cref="NucleusOneFolder.Name" />, trimmed, matches <paramref name="name" />
    /// case-insensitively, or <see langword="null" /> if there is none.
    /// </summary>
    public static NucleusOneFolder? Oldest(
        IReadOnlyList<NucleusOneFolder> folders,
        string name)
    {
        ArgumentNullException.ThrowIfNull(folders);

        /*
         * Two-sided trim: a folder a person created with a trailing space still matches.
         * The identity memory above keys on UpperInvariant without trimming; this is the
         * comparison alone.
         */
        return folders
            .Where(f => !string.IsNullOrEmpty(f.Id) &&
                        string.Equals(
                            f.Name?.Trim(),
                            name.Trim(),
                            StringComparison.OrdinalIgnoreCase))
            .OrderBy(f => f.CreatedOn ?? DateTimeOffset.MaxValue)
            .ThenBy(f => f.Id, StringComparer.Ordinal)
            .FirstOrDefault();
    }

    /// <summary>
    /// What one resolution works against: the client, the API key, and the place.
    /// </summary>
    public sealed record Project(
        NucleusOneClient Client,
        string Key,
        NucleusOneLocation Place);
}
