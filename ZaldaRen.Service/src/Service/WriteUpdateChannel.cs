/*
 * InstallStep record that carries a DataRoot path and a Channel string, as data only.
 */
namespace ZaldaRen.Service
{
    internal sealed record WriteUpdateChannel(string DataRoot, string Channel) : InstallStep;
}
