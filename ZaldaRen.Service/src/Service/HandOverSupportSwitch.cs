namespace ZaldaRen.Service;

/// <summary>
///     Step record: write the support switch that lets the support apps take over the held shares and
///     pipes until the new service starts.
/// </summary>
internal sealed record HandOverSupportSwitch(string DataRoot) : InstallStep;
