namespace ZaldaRen.DocumentEngine;

/// <summary>
/// Writes a path that is not meant to come into existence in two halves.
/// </summary>
/// <remarks>
/// <para>
/// The write goes to a name no caller asks for and arrives with one rename, so nothing that reads
/// the final path can take hold of a file that is still being written.
/// </para>
/// <para>
/// The suffix is spelled once here so the writer and the places that tell a finished file from
/// an unfinished one cannot drift apart.
/// </para>
/// </remarks>
internal static class WholeFile
{
    internal const string UnfinishedSuffix = ".writing";

    /// <summary>
    /// Runs <paramref name="write"/> against a temporary file beside <paramref name="path"/> and
    /// brings the result into place with one rename, discarding the temporary file if that never
    /// happened.
    /// </summary>
    /// <remarks>
    /// The temporary file is in the destination's own directory because only that is reliably the
    /// same volume as <paramref name="path"/>, which is what makes the move one atomic step rather
    /// than a copy and a delete. Under a temporary directory instead, the move would cross volumes
    /// on any ordinary install and silently stop being atomic.
    /// </remarks>
    internal static void Write(string path, Action<string> write, bool replace = true)
    {
        // The GUID keeps concurrent writers to the same path from sharing a temporary file, and
        // the suffix marks it as unfinished.
        var temporary = $"{path}.{Guid.NewGuid():N}{UnfinishedSuffix}";
        var placed = false;
        try
        {
            write(temporary);
            // With replace false, an existing destination makes the move throw, and the finally
            // block removes the temporary file.
            File.Move(temporary, path, replace);
            // Set only after the move, so any failure in write or in the move leads to cleanup.
            placed = true;
        }
        finally
        {
            if (!placed)
            {
                // Cleanup errors are swallowed so they never hide the exception that caused the
                // failure.
                try { File.Delete(temporary); }
                catch (Exception cleanup) when (cleanup is IOException or UnauthorizedAccessException) { }
            }
        }
    }
}
