/*
 * InstallStep record that holds Root, What and a UsersMayCreate flag and has no logic.
 */
namespace ZaldaRen.Service
{
    internal sealed record EnsureAdministratorsParent(string Root, string What, bool UsersMayCreate) : InstallStep;
}
