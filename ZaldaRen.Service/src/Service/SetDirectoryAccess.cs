namespace ZaldaRen.Service;

using System.Collections.Generic;


/// <summary>Undo step: re-apply a saved trustee list to a directory.</summary>
internal sealed record SetDirectoryAccess(string Path, bool InheritFromParent, IReadOnlyList<AccessEntry> Entries)
	: InstallStep;
