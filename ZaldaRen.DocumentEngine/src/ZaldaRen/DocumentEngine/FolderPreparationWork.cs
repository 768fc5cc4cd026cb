using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace ZaldaRen.DocumentEngine;

/// <summary>
/// Holds claims in the <see cref="DocumentStore"/> on the work roots that a folder
/// preparation call creates for a job, so that they are not treated as orphans while
/// the preparation is still running.
/// </summary>
internal static class FolderPreparationWork
{
    /// <summary>
    /// Runs <paramref name="prepare"/> with a claim registered for every work root it
    /// reports through its first callback, releasing a claim when the root is reported
    /// through the second callback and releasing all remaining claims once the call
    /// returns or faults.
    /// </summary>
    internal static async Task<T> PrepareAsync<T>(
        DocumentStore store,
        string jobId,
        Func<Action<string>, Action<string>, Task<T>> prepare)
    {
        var held = new List<string>();
        // The claim is taken before the name is recorded, so a failing claim leaves nothing in the
        // list for the release pass to undo.
        Action<string> onRootCreated = rootName =>
        {
            store.ClaimJobWorkRoot(jobId, rootName);
            lock (held)
            {
                held.Add(rootName);
            }
        };
        Action<string> onRootDisposed = rootName =>
        {
            bool wasHeld;
            lock (held)
            {
                // Remove returns false for a root that was never claimed or was already released,
                // so a second dispose of the same root, or the final sweep, releases it only once.
                wasHeld = held.Remove(rootName);
            }
            if (wasHeld)
            {
                store.ReleaseJobWorkRoot(jobId, rootName);
            }
        };
        try
        {
            return await prepare(onRootCreated, onRootDisposed);
        }
        finally
        {
            // The list is copied under the lock, because onRootDisposed removes entries and would
            // otherwise modify the collection while it is being enumerated.
            string[] outstanding;
            lock (held)
            {
                outstanding = held.ToArray();
            }
            foreach (var rootName in outstanding)
            {
                onRootDisposed(rootName);
            }
        }
    }
}
