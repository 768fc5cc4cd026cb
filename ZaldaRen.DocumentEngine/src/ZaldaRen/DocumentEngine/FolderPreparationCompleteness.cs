namespace ZaldaRen.DocumentEngine;

/// <summary>The folder, OCR, or record work could not become fully usable.</summary>
public sealed class FolderPreparationIncompleteException : Exception
{
    public FolderPreparationIncompleteException()
        : base("Folder OCR preparation is incomplete. Completed pages remain saved for retry.") { }
}

/// <summary>
/// Refuses the same incomplete acquisition phase twice, then accepts it.
/// A complete state is accepted immediately; the cap bounds the map.
/// </summary>
internal static class FolderPreparationCompleteness
{
    internal const int RefusalsBeforeAccepting = 2;
    private const int MaximumTrackedAcquisitions = 4096;
    private static readonly Dictionary<string, int> Refusals = new(StringComparer.Ordinal);

    /// <summary>
    /// "and" binds tighter than "or", so this reads: null, or UnauthorizedAccessException, or an
    /// IOException that is not an EndOfStreamException.
    /// </summary>
    internal static bool MayRecover(Exception? exception) => exception is null
        || exception is UnauthorizedAccessException or IOException and not EndOfStreamException;

    internal static bool Accept(string acquisitionId, string phase,
        int recoverableDrops, int unreadPages, out int refusedBefore)
    {
        var key = acquisitionId + "|" + phase;
        lock (Refusals)
        {
            Refusals.TryGetValue(key, out refusedBefore);
            // A complete state clears any refusal count and is accepted at once.
            if (recoverableDrops <= 0 && unreadPages <= 0)
            {
                Refusals.Remove(key);
                return true;
            }
            // After two refusals the same acquisition and phase are accepted on the third call,
            // and the count is removed.
            if (refusedBefore >= RefusalsBeforeAccepting)
            {
                Refusals.Remove(key);
                return true;
            }
            // At the cap every count is dropped, so tracked acquisitions restart their refusals
            // rather than the map growing without bound.
            if (Refusals.Count >= MaximumTrackedAcquisitions) Refusals.Clear();
            Refusals[key] = refusedBefore + 1;
            return false;
        }
    }
}
