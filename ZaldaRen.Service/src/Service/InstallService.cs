using System;
using System.Collections.Generic;
using System.ServiceProcess;

namespace ZaldaRen.Service;

/// <summary>The install/upgrade step that stops the named service before deploy, waiting at
/// most the given timeout.</summary>
internal sealed record StopService(string Name, TimeSpan Timeout) : InstallStep;

/// <summary>The install/upgrade step that restarts the service after the deploy (migration
/// up, new bin in place).</summary>
internal sealed record StartService(string Name) : InstallStep;

/// <summary>
/// The install/upgrade step that waits, up to the given timeout, until the running service
/// under the given data root is serving endpoint administration.
/// </summary>
internal sealed record WaitForEndpoint(string DataRoot, TimeSpan Timeout) : InstallStep;

/// <summary>
/// One pass of the install/uninstall sequence.
/// </summary>
/// <remarks>
/// Records <c>HandInWaitSeconds</c> carries the bounded optional wait (account-restart-handin.md):
/// the time a hands-in-enabled delayed-auto service gets to hand off before the orchestrator
/// continues; 0 skips the wait.
///
/// Records <c>JobsRoot</c> carries the configured jobs root (account-restart-handin.md):
/// the live <c>jobsRoot</c> from the endpoint row. Null on runs that have none.
/// </remarks>
internal sealed record InstallRequest(
    string DataRoot,
    string InstallRoot,
    string Version,
    // The staged payload folder for this run (install/upgrade only; uninstall has no payload).
    string Payload,
    // SID of the Windows account installing/uninstalling (standard/isolated install models).
    string? InstallingUserSid,
    // SIDs for the InstallGroup-model member set on first install.
    IReadOnlyList<string>? MemberSids,
    // Hands-in: when set, install assumes endpoint administration from this running service
    // instead of stopping it (account-restart-handin.md). Null on the ordinary paths.
    string? HandInId,
    // Whether the service was found registered.
    bool ServiceIsRegistered,
    // Whether a registered updater was found.
    bool UpdaterIsRegistered,
    // Whether the service is started after install.
    bool Start = true,
    // Startup type for a newly registered service.
    string StartType = "delayed-auto",
    // Fixed update stream (internal/stable); null for an in-between build.
    string? Channel = null,
    int HandInWaitSeconds = 0,
    string? JobsRoot = null,
    // True when the prior data root was set aside under a sibling name (set-aside.md) before
    // this install; false on every other path.
    bool SetAsideDataRoot = false);
