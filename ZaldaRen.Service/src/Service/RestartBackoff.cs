using System;
using System.Collections.Generic;

namespace ZaldaRen.Service;

/// <summary>
/// Pacing decisions for restarting the service after it exits: the delay grows with
/// consecutive quick failures, a run that lasted resets it, and an alarm is raised once when
/// the failures within the alarm window reach the threshold. Unbounded by design; the
/// decision carries the count of recent failures.
/// </summary>
internal sealed class RestartBackoff
{
    internal static readonly TimeSpan[] Delays =
    {
        TimeSpan.FromSeconds(1), TimeSpan.FromSeconds(5), TimeSpan.FromSeconds(15), TimeSpan.FromSeconds(60),
    };
    internal static readonly TimeSpan HealthyRun = TimeSpan.FromMinutes(10);
    internal static readonly TimeSpan AlarmWindow = TimeSpan.FromMinutes(10);
    internal const int AlarmFailures = 5;

    private int consecutive;   // since the last healthy run — paces the delay
    private readonly Queue<DateTimeOffset> recent = new();   // counted for alarms
    private bool alarmed;

    /// <summary>The delay before restarting, whether to raise the alarm, and how many failures
    /// fell within the alarm window.</summary>
    internal readonly record struct Decision(TimeSpan Delay, bool RaiseAlarm, int RecentFailures);

    internal Decision OnExit(DateTimeOffset startedAt, DateTimeOffset exitedAt)
    {
        // A run that lasted resets both the delay and the count.
        if (exitedAt - startedAt >= HealthyRun)
        {
            consecutive = 0;
            recent.Clear();
        }
        // Counting starts at 1 after a healthy run, so the first failure waits 1 s. Failures then
        // wait 5 s, 15 s, and 60 s from the fourth onward.
        consecutive++;
        recent.Enqueue(exitedAt);
        // The current exit was just enqueued, so the queue is never empty here. An exit exactly 10
        // minutes old no longer counts.
        while (recent.Peek() <= exitedAt - AlarmWindow)
            recent.Dequeue();
        var failing = recent.Count >= AlarmFailures;
        var raiseAlarm = failing && !alarmed;   // once per run of failures
        // The flag clears once the count drops below 5, so a later burst of failures raises the
        // alarm again.
        alarmed = failing;
        // For example, with consecutive at 7, the index is min(7,4)-1 = 3, which gives 60 s.
        return new(Delays[Math.Min(consecutive, Delays.Length) - 1], raiseAlarm, recent.Count);
    }
}
