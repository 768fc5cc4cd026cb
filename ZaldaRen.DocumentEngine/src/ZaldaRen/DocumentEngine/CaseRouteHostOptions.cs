/*
 * Init-only settings with defaults for hosting case routing: training, memory cap and first-route
 * waits.
 */
namespace ZaldaRen.DocumentEngine;

internal sealed record CaseRouteHostOptions
{
    public bool Trains { get; init; } = true;
    public int Trainings { get; init; } = 1;
    public long MemoryBytes { get; init; } = 512L * 1024 * 1024;
    public TimeSpan FirstRouteWait { get; init; } = TimeSpan.FromSeconds(20);
    public TimeSpan LongestFirstRouteWait { get; init; } = TimeSpan.FromMinutes(30);
    /// <summary>
    /// A quarter of the processor count, held between 1 and 4; 8 processors give 2.
    /// </summary>
    public int TrainingThreads { get; init; } = Math.Clamp(Environment.ProcessorCount / 4, 1, 4);
}
