/*
 * Declares how a child is started from a ChildCommand, with separate string callbacks for output
 * and error lines.
 */
namespace ZaldaRen.Service;

internal interface IChildLauncher
{
    IChild Start(
        ChildCommand command,
        Action<string> onOutputLine,
        Action<string> onErrorLine);
}
