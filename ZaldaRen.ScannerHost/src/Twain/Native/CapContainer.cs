using System.Linq;
using System.Runtime.InteropServices;
using ZaldaRen.ScannerHost.Twain.Session;

namespace ZaldaRen.ScannerHost.Twain.Native;

/// <summary>
/// Reads and writes the locked memory a capability's values live in. Parsing is written against raw
/// bytes rather than marshalled structs so the shapes are testable without a scanner attached.
/// </summary>
internal static class CapContainer
{
    /// <summary>Bytes taken by the ones-value container: the item type, then the value.</summary>
    public const int OneValueSize = sizeof(ushort) + sizeof(int);

    /// <summary>Width in bytes of a TW_FIX32 item, which is held as parts rather than a value.</summary>
    private const int Fix32Size = 2 * sizeof(short);

    /// <summary>
    /// Zero marks an item type that is not read; callers treat it as unreadable rather than a
    /// zero-width item.
    /// </summary>
    public static int ItemSize(ushort itemType) => itemType switch
    {
        Twty.Int8 or Twty.UInt8 => sizeof(byte),
        Twty.Int16 or Twty.UInt16 or Twty.Bool => sizeof(ushort),
        Twty.Int32 or Twty.UInt32 => sizeof(int),
        Twty.Fix32 => Fix32Size,
        _ => 0,
    };

    /// <summary>
    /// The supported values of a locked capability container and its current element, with the bounds
    /// and step for a range. Null when the container or its item type is not one that is read.
    /// </summary>
    public static CapReading? Read(nint container, ushort conType)
    {
        // The item type is the first 16-bit word in every container shape.
        ushort itemType = unchecked((ushort)Marshal.ReadInt16(container));
        return conType switch
        {
            Twon.OneValue => ReadOneValue(container, itemType),
            // The enumeration's current index sits after its count word; the list follows the default index.
            Twon.Enumeration => ReadList(container, itemType, listOffset: sizeof(ushort)
                + sizeof(int) + sizeof(int) + sizeof(int), currentIndex: Marshal.ReadInt32(container, sizeof(ushort) + sizeof(int))),
            Twon.Array => ReadList(container, itemType, listOffset: sizeof(ushort)
                + sizeof(int), currentIndex: -1),
            Twon.Range => ReadRange(container, itemType),
            _ => null,
        };
    }

    public static void WriteOneValue(nint container, ushort itemType, double value)
    {
        Marshal.WriteInt16(container, (short)itemType);
        // The value is written through the following 32 bits; this clears them first, so a 16-bit
        // or 8-bit value leaves no stale bytes.
        Marshal.WriteInt32(container, sizeof(ushort), 0);
        WriteValue(container + sizeof(ushort), itemType, value);
    }

    public static double ReadValue(nint at, ushort itemType) => itemType switch
    {
        Twty.Int8 => (sbyte)Marshal.ReadByte(at),
        Twty.UInt8 => Marshal.ReadByte(at),
        Twty.Int16 => Marshal.ReadInt16(at),
        Twty.UInt16 or Twty.Bool => unchecked((ushort)Marshal.ReadInt16(at)),
        Twty.Int32 => Marshal.ReadInt32(at),
        Twty.UInt32 => unchecked((uint)Marshal.ReadInt32(at)),
        Twty.Fix32 => Marshal.ReadInt16(at) + unchecked((ushort)Marshal.ReadInt16(at, sizeof(short))) / 65536.0,
        _ => double.NaN,
    };

    public static void WriteValue(nint at, ushort itemType, double value)
    {
        switch (itemType)
        {
            case Twty.Int8 or Twty.UInt8:
                // Doubles are cut toward zero first, so 2.7 writes 2; values out of range wrap
                // rather than throw.
                Marshal.WriteByte(at, unchecked((byte)(int)value));
                return;
            case Twty.Int32 or Twty.UInt32:
                Marshal.WriteInt32(at, unchecked((int)(long)value));
                return;
            case Twty.Fix32:
                // Whole part, then the fraction scaled over the 16-bit width.
                double whole = Math.Floor(value);
                Marshal.WriteInt16(at, unchecked((short)whole));
                // A fraction that rounds to 65536 wraps to 0 through the ushort cast rather than
                // carrying into the whole part.
                Marshal.WriteInt16(at, sizeof(short), unchecked((short)(ushort)Math.Round((value - whole) * 65536)));
                return;
            default:
                // Covers the 16-bit and bool types; any other item type is written as a 16-bit
                // value as well.
                Marshal.WriteInt16(at, unchecked((short)(int)value));
                return;
        }
    }

    private static CapReading? ReadOneValue(nint container, ushort itemType)
    {
        double value = ReadValue(container + sizeof(ushort), itemType);
        return double.IsNaN(value) ? null : CapReading.One(itemType, value);
    }

    private static CapReading? ReadList(nint container, ushort itemType, int listOffset, int currentIndex)
    {
        int size = ItemSize(itemType);
        int numItems = Marshal.ReadInt32(container, sizeof(ushort));
        // More than 4096 items is taken as a garbled container, so a bad count cannot drive a huge
        // read.
        if (size == 0 || numItems is < 0 or > 4096)
        {
            return null;
        }

        var values = new List<double>(numItems);
        for (int i = 0; i < numItems; i++)
        {
            values.Add(ReadValue(container + listOffset + (i * size), itemType));
        }

        double current = currentIndex >= 0 && currentIndex < numItems ? values[currentIndex] : values.FirstOrDefault();
        return new CapReading(itemType, values, current);
    }

    private static CapReading? ReadRange(nint container, ushort itemType)
    {
        int size = ItemSize(itemType);
        if (size == 0)
        {
            return null;
        }

        // Range fields sit one 32-bit slot apart after the item type, whatever the item width; the
        // default value slot between step and current is skipped.
        const int at = sizeof(ushort);
        double min = ReadValue(container + at, itemType);
        double max = ReadValue(container + at + sizeof(int), itemType);
        double step = ReadValue(container + at + (2 * sizeof(int)), itemType);
        double current = ReadValue(container + at + (4 * sizeof(int)), itemType);
        return new CapReading(itemType, System.Array.Empty<double>(), current, min, max, step);
    }
}
