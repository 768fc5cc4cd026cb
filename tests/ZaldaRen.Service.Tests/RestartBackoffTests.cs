/*
 * Feeds RestartBackoff six one-second runs started ten seconds apart and expects delays of 1, 5,
 * 15, 60, 60 and 60 seconds with a single alarm; an eleven-minute run then resets the delay to one
 * second and counts one recent failure.
 */
using ZaldaRen.Service;

namespace ZaldaRen.Service.Tests;

public class RestartBackoffTests
{
    [Fact]
    public void Quick_failures_slow_down_and_raise_the_alarm_once_and_a_healthy_run_resets()
    {
        var backoff = new RestartBackoff();
        var start = DateTimeOffset.UnixEpoch;
        var delays = new List<TimeSpan>();
        var alarms = 0;
        for (var i = 0; i < 6; i++)
        {
            var decision = backoff.OnExit(start.AddSeconds(i * 10), start.AddSeconds(i * 10 + 1));
            delays.Add(decision.Delay);
            if (decision.RaiseAlarm) alarms++;
        }
        Assert.Equal(new[] { 1, 5, 15, 60, 60, 60 }, delays.Select(d => (int)d.TotalSeconds));
        Assert.Equal(1, alarms);
        var healthy = backoff.OnExit(start.AddMinutes(20), start.AddMinutes(31));
        Assert.Equal(TimeSpan.FromSeconds(1), healthy.Delay);
        Assert.Equal(1, healthy.RecentFailures);
    }
}
