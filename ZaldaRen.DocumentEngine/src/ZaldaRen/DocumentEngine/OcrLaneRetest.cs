namespace ZaldaRen.DocumentEngine;

/// <summary>
/// When a page that failed on a lane is allowed back onto it. A mistake in
/// machine learning is not a fact about the lane that made it, and a lane that
/// went wrong on one page is partway through the most interesting part of its
/// learning, so it is never given the next one. A page held off for that reason
/// is not waiting on a fault; it gets a quieter moment instead.
/// </summary>
internal static class OcrLaneRetest
{
    /// <summary>
    /// The wait before a page may return to the lane that failed: a minute, then
    /// five, then a quarter hour, then once an hour. A failing stretch therefore
    /// costs one extra try at each step, rather than one every few seconds the
    /// way re-admitting a page straight away would turn it into.
    /// </summary>
    internal static readonly IReadOnlyList<TimeSpan> Steps = new[]
    {
        TimeSpan.FromMinutes(1),
        TimeSpan.FromMinutes(5),
        TimeSpan.FromMinutes(15),
    };

    /// <summary>
    /// Once the steps run out, every later wait is this hour.
    /// </summary>
    internal static readonly TimeSpan Every = TimeSpan.FromHours(1);

    /// <summary>
    /// A negative count is treated as none, so it gets the first step, and the fourth failure
    /// onward waits an hour.
    /// </summary>
    internal static TimeSpan WaitAfter(int failuresBefore) =>
        failuresBefore < Steps.Count ? Steps[Math.Max(0, failuresBefore)] : Every;

    /// <summary>
    /// Earlier failures are forgiven once the lane has been on the card for a
    /// full hour. Ticks rather than minutes, so a test can supply the passage of
    /// time instead of standing inside it.
    /// </summary>
    internal static int FailuresBefore(int failuresSoFar, long onCardSinceTicks, long nowTicks) =>
        onCardSinceTicks > 0 && nowTicks - onCardSinceTicks >= Every.Ticks ? 0 : failuresSoFar;

    /// <summary>
    /// Whether a lane may be taken for a retest: nobody is at the workstation,
    /// no page is waiting, no lane is already lent, and at least one other lane
    /// remains, or the only lane has no page in flight.
    /// </summary>
    internal static bool MayTakeALane(bool personHere, int pagesWaiting, bool pagesInFlight, int usableLanes, int lanesLent) =>
        !personHere && pagesWaiting == 0 && lanesLent == 0
        && (usableLanes > 1 || (usableLanes == 1 && !pagesInFlight));
}
