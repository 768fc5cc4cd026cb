/*
 * Positional InstallStep record that holds a single Path; equality compares that value.
 */
namespace ZaldaRen.Service
{
    internal sealed record GuardInstallRoot(string Path) : InstallStep;
}
