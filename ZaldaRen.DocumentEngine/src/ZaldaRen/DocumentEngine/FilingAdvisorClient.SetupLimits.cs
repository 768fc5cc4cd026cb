namespace ZaldaRen.DocumentEngine;

internal sealed partial class FilingAdvisorClient : IDisposable
{
    /// <summary>The time one setup step may take: the processor's stage limit on the processor
    /// recipe, else the session limit, stretched for every design that shares the reasoner and by
    /// the session's time scale.</summary>
    internal static TimeSpan SetupStepLimit(bool processorLimits, int designsAtOnce, double timeScale) =>
        (processorLimits ? ProcessorStageTimeout : SessionTimeout) * Math.Max(1, designsAtOnce) * Math.Max(1, timeScale);

    /// <summary>The time one setup ask may take: the processor's call limit on the processor
    /// recipe, else the session limit, stretched the same way as a step.</summary>
    private static TimeSpan SetupAskTimeout(bool processorLimits, int designsAtOnce, double timeScale) =>
        (processorLimits ? ProcessorCallTimeout : SessionTimeout) * Math.Max(1, designsAtOnce) * Math.Max(1, timeScale);
}
