/*
 * InstallStep record that wraps one Path; two instances are equal when their paths match.
 */
namespace ZaldaRen.Service
{
    internal sealed record RemoveInstallRoot(string Path) : InstallStep;
}
