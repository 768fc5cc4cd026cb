/*
 * InstallStep record that holds a Path and an optional Planned list of SetDirectoryAccess, which
 * is null when omitted.
 */
using System.Collections.Generic;
using System.ServiceProcess;
using System.Text.Json;

namespace ZaldaRen.Service
{
    internal sealed record TakeOverTree(string Path, IReadOnlyList<SetDirectoryAccess>? Planned = null) : InstallStep;
}
