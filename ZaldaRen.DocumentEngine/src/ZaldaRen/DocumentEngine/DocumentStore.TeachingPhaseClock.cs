using System.Diagnostics;

namespace ZaldaRen.DocumentEngine;

/// <summary>The phase marks a traced teaching pass writes: each phase's time since the last mark.</summary>
internal static class TeachingPhaseClock
{
    internal static void Record(this Stopwatch clock, string area)
    {
        EngineLog.Write($"@@TEACHING-CHECKPOINT-PHASE@@ area={EngineLogTerm.Word(area)} duration_ms={clock.ElapsedMilliseconds}");
        clock.Restart();
    }
}
