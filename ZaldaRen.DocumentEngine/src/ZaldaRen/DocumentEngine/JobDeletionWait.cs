namespace ZaldaRen.DocumentEngine;

/// <summary>
/// The failure of a job's deletion waiting too long for the
/// background removal of its unkept backup copies to finish.
/// </summary>
public sealed class JobBackupCopiesBeingRemovedException(
    int remaining,
    string message) : InvalidOperationException(message)
{
    /// <summary>
    /// The backup copies still being removed when the caller
    /// stopped waiting.
    /// </summary>
    public int Remaining { get; } = remaining;
}

/// <summary>
/// Bounded, repeatable deletion of a disposable job.
/// </summary>
public static class JobDeletionWait
{
}
