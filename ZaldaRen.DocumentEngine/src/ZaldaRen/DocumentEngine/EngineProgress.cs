/*
 * Keeps a process-wide count of pages read, which any thread can bump and read atomically.
 */
namespace ZaldaRen.DocumentEngine;

internal static class EngineProgress
{
    private static long _pages;

    internal static long Pages => Interlocked.Read(ref _pages);

    internal static void PageRead() => Interlocked.Increment(ref _pages);
}
