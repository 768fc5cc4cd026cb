namespace ZaldaRen.DocumentEngine;

/// <summary>Whether the processor ceiling is held and whether the engine runs at low priority;
/// the default holds neither.</summary>
internal readonly record struct CeilingPosture(bool Ceiling, bool LowPriority);
