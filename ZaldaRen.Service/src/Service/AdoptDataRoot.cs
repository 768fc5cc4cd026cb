namespace ZaldaRen.Service;

/// <summary>Step record: adopt a staged or retained data root to finish replacement.</summary>
internal sealed record AdoptDataRoot(
	string HandInId, string DataRoot, string InstallRoot,
	string UserSid = null, int WaitSeconds = 0, bool SetAside = false) : InstallStep;
