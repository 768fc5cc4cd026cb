namespace ZaldaRen.DocumentEngine;

/// <summary>The host's settings for the understanding stages (EngineHostDefaults.UnderstandingStages); a batch
/// cursor holds the ones in force when it began.</summary>
internal sealed class UnderstandingStageHostOptions
{
}
