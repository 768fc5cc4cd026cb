/*
 * Mirrors TWAIN native structures with sequential, 2-byte-packed layouts so they can be marshaled
 * to and from the source manager, and adds constant tables for flags, item types and capability
 * values. Nested structs are laid out inline, and pointer-sized fields (nint, nuint) make some
 * struct sizes differ between 32-bit and 64-bit processes.
 */
using System.Runtime.InteropServices;

namespace ZaldaRen.ScannerHost.Twain.Native;

/// <summary>
/// With Pack = 2, Version starts at offset 4, right after Id, and each 34-character string is an
/// inline buffer whose last slot holds the terminating null.
/// </summary>
[StructLayout(LayoutKind.Sequential, Pack = 2)]
internal struct TwIdentity
{
    public uint Id;
    public TwVersion Version;
    public ushort ProtocolMajor;
    public ushort ProtocolMinor;
    public uint SupportedGroups;

    [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 34)]
    public string Manufacturer;

    [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 34)]
    public string ProductFamily;

    [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 34)]
    public string ProductName;
}

[StructLayout(LayoutKind.Sequential, Pack = 2)]
internal struct TwVersion
{
    public ushort MajorNum;
    public ushort MinorNum;
    public ushort Language;
    public ushort Country;

    [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 34)]
    public string Info;
}

[StructLayout(LayoutKind.Sequential, Pack = 2)]
internal struct TwUserInterface
{
    public ushort ShowUi;
    public ushort ModalUi;
    /// <summary>
    /// This field is pointer-sized, so under Pack = 2 it sits at offset 4, and the struct is 8
    /// bytes in a 32-bit process and 12 bytes in a 64-bit one.
    /// </summary>
    public nint Parent;
}

[StructLayout(LayoutKind.Sequential, Pack = 2)]
internal struct TwEvent
{
    public nint Event;
    public ushort Message;
}

// 16.16 fixed point: Whole is signed, Frac is unsigned.
[StructLayout(LayoutKind.Sequential, Pack = 2)]
internal struct TwFix32
{
    /// <summary>
    /// The value is Whole + Frac / 65536, so Whole = 300 and Frac = 32768 give 300.5.
    /// </summary>
    public short Whole;
    public ushort Frac;
}

[StructLayout(LayoutKind.Sequential, Pack = 2)]
internal struct TwImageInfo
{
    public TwFix32 XResolution;
    public TwFix32 YResolution;
    public int ImageWidth;
    public int ImageLength;
    public short SamplesPerPixel;

    /// <summary>
    /// This is an inline array of eight entries, of which only the first SamplesPerPixel are
    /// meaningful; for example, RGB uses three entries of 8 bits.
    /// </summary>
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 8)]
    public short[] BitsPerSample;

    public short BitsPerPixel;
    public ushort Planar;
    public short PixelType;
    public ushort Compression;
}

[StructLayout(LayoutKind.Sequential, Pack = 2)]
internal struct TwPendingXfers
{
    public ushort Count;
    /// <summary>
    /// Pack = 2 places EndOfJob at offset 2, directly after Count, which gives a 6-byte struct.
    /// </summary>
    public uint EndOfJob;
}

[StructLayout(LayoutKind.Sequential, Pack = 2)]
internal struct TwSetupMemXfer
{
    public uint MinBufSize;
    public uint MaxBufSize;
    public uint Preferred;
}

// Memory block descriptor used in buffered mode.
[StructLayout(LayoutKind.Sequential, Pack = 2)]
internal struct TwMemory
{
    /// <summary>
    /// Takes TwainFlags bits such as MemAppOwns and MemPointer, which tell the source who owns
    /// TheMem and that it is a plain pointer.
    /// </summary>
    public uint Flags;
    public uint Length;
    public nint TheMem;
}

// One band of a buffered transfer (TW_IMAGEMEMXFER).
[StructLayout(LayoutKind.Sequential, Pack = 2)]
internal struct TwImageMemXfer
{
    public ushort Compression;
    public uint BytesPerRow;
    public uint Columns;
    public uint Rows;
    public uint XOffset;
    public uint YOffset;
    public uint BytesWritten;
    public TwMemory Memory;
}

[StructLayout(LayoutKind.Sequential, Pack = 2)]
internal struct TwCapability
{
    public ushort Cap;
    public ushort ConType;
    /// <summary>
    /// Handle to a container whose layout is set by ConType, which holds one of the Twon codes.
    /// </summary>
    public nint Container;
}

[StructLayout(LayoutKind.Sequential, Pack = 2)]
internal struct TwStatus
{
    public ushort ConditionCode;
    public ushort Data;
}

[StructLayout(LayoutKind.Sequential, Pack = 2)]
internal struct TwEntryPoint
{
    /// <summary>
    /// Must be set to the marshaled size of this struct before it is passed, because that size
    /// changes with pointer width.
    /// </summary>
    public uint Size;
    public nint DsmEntry;
    public nint MemAllocate;
    public nint MemFree;
    public nint MemLock;
    public nint MemUnlock;
}

// DG_IMAGE / DAT_EXTIMAGEINFO one-attribute buffer.
[StructLayout(LayoutKind.Sequential, Pack = 2)]
internal struct TwExtImageInfoOne
{
    public uint NumInfos;
    public ushort InfoId;
    public ushort ItemType;
    public ushort NumItems;
    public ushort ReturnCode;
    /// <summary>
    /// This field is pointer-sized and holds the value itself when it fits, such as a page side
    /// compared against TwainValue.SideTop or SideBottom.
    /// </summary>
    public nuint Item;
}

internal static class TwainFlags
{
    /// <summary>
    /// The first three bits go in TwIdentity.SupportedGroups; MemPointer and MemAppOwns go in
    /// TwMemory.Flags.
    /// </summary>
    public const uint DsmTwo = 0x1000_0000;
    public const uint AppTwo = 0x2000_0000;
    public const uint DsTwo = 0x4000_0000;
    public const uint MemPointer = 0x0000_0008;
    public const uint MemAppOwns = 0x0000_0001;
}

/// <summary>
/// TWAIN item type codes (TWTY_).
/// </summary>
public static class Twty
{
    public const ushort Int8 = 0x0000;
    public const ushort Int16 = 0x0001;
    public const ushort Int32 = 0x0002;
    public const ushort UInt8 = 0x0003;
    public const ushort UInt16 = 0x0004;
    public const ushort UInt32 = 0x0005;
    public const ushort Bool = 0x0006;
    public const ushort Fix32 = 0x0007;
}

public static class TwainValue
{
    public const int PixelBlackWhite = 0;
    public const int PixelGray = 1;
    public const int PixelRgb = 2;
    public const int XferNative = 0;
    public const int XferMemory = 2;
    public const int UnitsInches = 0;
    public const int CompressionNone = 0;
    public const int BlankPagesKeep = -2;
    public const ushort InfoPageSide = 0x1245; // TWEI_PAGESIDE
    public const int SideTop = 1;
    public const int SideBottom = 2;
}
