namespace ZaldaRen.Service;

/// <summary>Undo step: remove the machine record.</summary>
internal sealed record RemoveMachineRecord : InstallStep;
