using System.Collections.Generic;

namespace ZaldaRen.Service
{
	/// <summary>
	/// Base of a closed set of install steps; each derived record carries only the data one step
	/// needs, so a list of them describes an install as plain values that compare by content.
	/// Records give value equality, so two steps with the same fields are equal, including the same
	/// Arguments list instance for RunCommand.
	/// </summary>
	internal abstract record InstallStep;

	/// <summary>Creates a local computer group when it does not already exist.</summary>
	internal sealed record EnsureLocalGroup(string Name, string Description) : InstallStep;

	/// <summary>Adds an account to a local group by security identifier.</summary>
	internal sealed record AddGroupMember(string Group, string Sid) : InstallStep;

	/// <summary>Copies the payload into the versioned install folder.</summary>
	internal sealed record CopyPayload(string Payload, string InstallRoot, string Version) : InstallStep;

	/// <summary>Points the version-independent junction at the new folder.</summary>
	internal sealed record SetJunction(string Path, string Target) : InstallStep;

	/// <summary>Writes the service settings.</summary>
	internal sealed record WriteServiceSettings(string Folder, string DataRoot) : InstallStep;

	/// <summary>Runs an executable.</summary>
	internal sealed record RunCommand(string FileName, IReadOnlyList<string> Arguments, bool IgnoreExitCode = false)
		: InstallStep;

	/// <summary>Lets an account start the service.</summary>
	internal sealed record GrantServiceStart(string Service, string Sid) : InstallStep;

	/// <summary>Registers an event source.</summary>
	internal sealed record RegisterEventSource(string Source) : InstallStep;

	/// <summary>Creates a directory if it does not already exist.</summary>
	internal sealed record EnsureDirectory(string Path, string DataRoot = null) : InstallStep;

	/// <summary>Asserts that a path the service acts on is safe to use.</summary>
	internal sealed record GuardFolder(string Path, string What) : InstallStep;
}
