/*
 * InstallStep record that carries a Path and a separate InstallRoot path, and nothing else.
 */
namespace ZaldaRen.Service
{
    internal sealed record GuardDataRootContents(string Path, string InstallRoot) : InstallStep;
}
