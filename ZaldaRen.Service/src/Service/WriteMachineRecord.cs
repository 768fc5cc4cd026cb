namespace ZaldaRen.Service;

/// <summary>Step: write the machine record with the install paths and version.</summary>
/// <param name="DataRoot">The applied data root.</param>
/// <param name="InstallRoot">The version folder the service runs from.</param>
/// <param name="Version">The version of the payload.</param>
internal sealed record WriteMachineRecord(string DataRoot, string InstallRoot, string Version) : InstallStep;
