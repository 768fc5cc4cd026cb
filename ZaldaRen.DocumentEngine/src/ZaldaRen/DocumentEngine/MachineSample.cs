namespace ZaldaRen.DocumentEngine;

/// <summary>
/// One controller tick's reading of the machine: processor use, memory, whether a person is at
/// it, and the processor ceiling's state (held, its level and whether it just cut).
/// </summary>
internal sealed record MachineSample(
    double CpuPercent,
    long TotalMemoryBytes,
    long AvailableMemoryBytes,
    bool PersonPresent,
    bool CeilingHeld,
    double? Level,
    bool LevelCut);
