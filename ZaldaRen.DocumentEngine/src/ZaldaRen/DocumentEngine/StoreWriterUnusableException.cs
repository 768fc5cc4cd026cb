namespace ZaldaRen.DocumentEngine;

/// <summary>
/// The engine could not recover from a failed save; the caller that owns application lifetime
/// must stop and restart.
/// </summary>
internal sealed class StoreWriterUnusableException : Exception
{
    /// <summary>
    /// The inner exception is kept so the failed save's cause survives the restart report.
    /// </summary>
    public StoreWriterUnusableException(Exception inner)
        : base("ZaldaRen's engine could not recover from a failed save and is restarting.", inner)
    {
    }
}
