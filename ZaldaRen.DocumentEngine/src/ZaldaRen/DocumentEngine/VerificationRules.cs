namespace ZaldaRen.DocumentEngine;

/// <summary>
/// The acceptance rules a stored settle was made under, as one stamp (named like
/// <see cref="DocumentStore.StartupRepairLogic"/>): a settle stamped under other rules is made again.
/// </summary>
internal static class VerificationRules
{
    internal const string Fingerprint = "2026-11-26 review-settle";
}
