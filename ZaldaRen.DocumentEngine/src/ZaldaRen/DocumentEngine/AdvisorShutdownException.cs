namespace ZaldaRen.DocumentEngine;

/// <summary>
/// The filing advisor's process could not be shut down cleanly (it did not confirm it stopped),
/// so the session that owned it fails and the failure is reported to whoever releases it.
/// </summary>
internal sealed class AdvisorShutdownException : Exception
{
    public AdvisorShutdownException(string message, Exception? inner = null)
        : base(message, inner)
    {
    }
}
