using System.Collections.Generic;
using System.Linq;

namespace ZaldaRen.ScannerHost.Twain.Session;

/// <summary>
/// A capability as the source reports it: the current value, and either the
/// items it offers or the range they lie in.
/// </summary>
public sealed partial record CapReading(
    ushort ItemType,
    IReadOnlyList<double> Items,
    double Current,
    double? Min = null,
    double? Max = null,
    double? Step = null)
{
    /// <summary>
    /// Whether the source accepts <paramref name="value"/>; a source that lists
    /// nothing accepts anything.
    /// </summary>
    public bool Offers(double value)
    {
        // A range with no items is judged by Min and Max, both required to be set whenever IsRange
        // is true.
        if (!IsRange)
            return Items.Count == 0 || Items.Contains(value);
        return value >= Min!.Value && value <= Max!.Value;
    }

    /// <summary>Whether the source reported a range (TW_RANGE) rather than items.</summary>
    public bool IsRange => Min is not null && Max is not null;

    /// <summary>A reading holding a single value.</summary>
    public static CapReading One(ushort itemType, double value)
        => new(itemType, [value], value);
}
