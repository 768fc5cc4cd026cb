namespace ZaldaRen.Service;

/// <summary>Undo step: remove a local group created during the install.</summary>
/// <param name="Name">The local group name.</param>
internal sealed record RemoveLocalGroup(string Name) : InstallStep;
