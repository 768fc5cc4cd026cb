namespace ZaldaRen.DocumentEngine;

/// <summary>
/// What a discovery result carries as proof that its stages completed. Only the reader that
/// wrote it can read it back (SemanticExtractionClient's private ChampionDiscoveryCompletion),
/// so the proof travels on the public result without being readable or forgeable elsewhere.
/// </summary>
internal interface IChampionDiscoveryCompletion;
