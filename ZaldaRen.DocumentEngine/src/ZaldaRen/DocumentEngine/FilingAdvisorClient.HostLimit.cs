namespace ZaldaRen.DocumentEngine;

internal sealed partial class FilingAdvisorClient
{
    /// <summary>The advisor's time limit on this host: the session limit stretched by the host's time scale.</summary>
    internal static TimeSpan HostLimit(TimeSpan limit, double timeScale) => limit * Math.Max(1, timeScale);

    /// <summary>
    /// How much a step's time limit stretches for the host's reasoner. As for an advisor session,
    /// nothing stretches it, connected or not.
    /// </summary>
    internal static double HostTimeScale(IReasonerConnection? reasoner) => 1;
}
