namespace ZaldaRen.DocumentEngine;

/// <summary>
/// The public accelerator verdict token vocabulary.
/// Each word is used exactly as published.
/// </summary>
public static class AcceleratorVerdicts
{
    /// <summary>
    /// These words are published tokens, so renaming any value breaks readers that compare the
    /// exact text.
    /// </summary>
    public const string VerifiedGpu = "verified-gpu";

    public const string RunningOnCpu = "running-on-cpu";

    /// <summary>
    /// Unavailable and by-design-cpu are separate words, so callers can tell a missing accelerator
    /// from a deliberate CPU choice.
    /// </summary>
    public const string Unavailable = "unavailable";

    public const string ByDesignCpu = "by-design-cpu";
}
