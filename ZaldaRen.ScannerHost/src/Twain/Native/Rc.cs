/*
 * Holds the ushort return codes that a TWAIN entry call can yield, so that results are compared by
 * name; the codes from event processing, DsEvent and NotDsEvent, sit in the same list.
 */
namespace ZaldaRen.ScannerHost.Twain.Native;

/// <summary>
/// Return codes from DSM_Entry.
/// </summary>
public static class Rc
{
    public const ushort Success = 0x0000;
    public const ushort Failure = 0x0001;
    public const ushort CheckStatus = 0x0002;
    public const ushort Cancel = 0x0003;
    public const ushort DsEvent = 0x0004;
    public const ushort NotDsEvent = 0x0005;
    public const ushort XferDone = 0x0006;
    public const ushort EndOfList = 0x0007;
    public const ushort Busy = 0x000A;
    public const ushort ScannerLocked = 0x000B;
}
