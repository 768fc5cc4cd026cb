/*
 * Immutable InstallStep record that carries only a DataRoot path and compares by value.
 */
using System.Text.Json;

namespace ZaldaRen.Service
{
    internal sealed record ClearOwnerLock(string DataRoot) : InstallStep;
}
