/*
 * InstallStep record that pairs a Path with a read-only list of AccessEntry values.
 */
using System.Collections.Generic;

namespace ZaldaRen.Service
{
    internal sealed record EnsureJobsFolder(string Path, IReadOnlyList<AccessEntry> Entries) : InstallStep;
}
