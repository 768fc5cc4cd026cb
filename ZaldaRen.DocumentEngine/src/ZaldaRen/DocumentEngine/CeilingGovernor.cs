using System.Diagnostics;

namespace ZaldaRen.DocumentEngine;

/// <summary>
/// Applies the processor ceiling on each tick: the posture <see cref="WorkstationCeiling.Decide"/>
/// gives for the profile, the time since the person's last input and whether a measurement runs;
/// while the ceiling is held the job is capped at the machine level, otherwise the cap is lifted,
/// and the process runs at below-normal priority while low priority is held.
/// </summary>
internal sealed class CeilingGovernor(
    WindowsCeilingJob job, Func<string> profile, Func<TimeSpan?> sinceInput, Func<bool> measuring, Func<int> level)
{
    private int _applied = 100;
    private bool _lowered;

    internal CeilingPosture Posture { get; private set; }

    internal void Tick()
    {
        var posture = WorkstationCeiling.Decide(profile(), sinceInput(), Posture, measuring());
        var percent = posture.Ceiling ? Math.Clamp(level(), 1, 100) : 100;
        if (percent != _applied && job.SetCeiling(percent)) _applied = percent;
        if (posture.LowPriority != _lowered)
        {
            using var process = Process.GetCurrentProcess();
            process.PriorityClass = posture.LowPriority ? ProcessPriorityClass.BelowNormal : ProcessPriorityClass.Normal;
            _lowered = posture.LowPriority;
        }
        Posture = posture;
    }
}
