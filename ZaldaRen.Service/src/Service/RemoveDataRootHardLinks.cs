namespace ZaldaRen.Service;

/// <summary>Undo step: remove the hard links recorded under a data root.</summary>
internal sealed record RemoveDataRootHardLinks(string DataRoot) : InstallStep;
