/*
 * These values go in TwCapability.ConType and select the layout of the container it points to.
 */
namespace ZaldaRen.ScannerHost.Twain.Native;

// TWAIN container type codes (TWON_).
internal static class Twon
{
    public const ushort Array = 0x0003;
    public const ushort Enumeration = 0x0004;
    public const ushort OneValue = 0x0005;
    public const ushort Range = 0x0006;

    // TWON_DONTCARE16.
    public const ushort DontCare16 = 0xFFFF;
}
