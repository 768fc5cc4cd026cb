namespace ZaldaRen.Service;

using System.Collections.Generic;


/// <summary>Step: add access entries to a directory.</summary>
internal sealed record AddDirectoryAccess(
	string Path, IReadOnlyList<AccessEntry> Entries, string DataRoot) : InstallStep;
