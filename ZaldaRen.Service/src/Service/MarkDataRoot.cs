/*
 * Positional InstallStep record that holds a DataRoot path and defines no behavior.
 */
namespace ZaldaRen.Service
{
    internal sealed record MarkDataRoot(string DataRoot) : InstallStep;
}
