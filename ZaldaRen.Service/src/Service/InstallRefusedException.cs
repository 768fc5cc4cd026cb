namespace ZaldaRen.Service;

/// <summary>
/// Raised when the installer refuses to proceed because the user declined a
/// prompt that would have been part of an unattended install (W-3-005: the
/// ACL-less preflight HARD-FAIL). Carries an operator-facing message.
/// </summary>
internal sealed class InstallRefusedException : Exception
{
    /// <summary>
    /// Only the message is stored, so the operator-facing text must be complete and
    /// self-explanatory when thrown.
    /// </summary>
    public InstallRefusedException(string message) : base(message) { }
}
