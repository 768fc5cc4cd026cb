/*
 * Times answers within a scope. Begin installs a watch as the current one for the async flow,
 * remembering the previous one. Asked starts a clock only while a watch is current. Answered
 * reports the elapsed milliseconds to that watch's callback.
 */
using System.Diagnostics;
using System.Threading;

namespace ZaldaRen.DocumentEngine;

internal sealed class SetupAnswerWatch : IDisposable
{
  static readonly AsyncLocal<SetupAnswerWatch?> CurrentWatch = new();

  readonly Action<long> _answered;
  readonly SetupAnswerWatch? _outer;
  int _disposed;

  SetupAnswerWatch(Action<long> answered, SetupAnswerWatch? outer)
  {
    _answered = answered;
    _outer = outer;
  }

  public static SetupAnswerWatch Begin(Action<long> answered)
  {
    var watch = new SetupAnswerWatch(answered, CurrentWatch.Value);
    CurrentWatch.Value = watch;
    return watch;
  }

  public static Stopwatch? Asked() => CurrentWatch.Value is null
    ? null
    : Stopwatch.StartNew();

  public static void Answered(Stopwatch? clock)
  {
    if (clock is null || CurrentWatch.Value is not { } watch ||
      Volatile.Read(ref watch._disposed) != 0) return;
    // Any exception from the callback is swallowed, so reporting a time never fails the caller.
    try { watch._answered(clock.ElapsedMilliseconds); }
    catch { }
  }

  public void Dispose()
  {
    // Only the first Dispose does anything. The outer watch is restored only if this watch is
    // still current, so disposing out of order leaves a newer watch in place.
    if (Interlocked.Exchange(ref _disposed, 1) != 0) return;
    if (ReferenceEquals(CurrentWatch.Value, this)) CurrentWatch.Value = _outer;
  }
}
