namespace ZaldaRen.CloudExport.Microsoft365;

/// <summary>Reads and writes the locations a Microsoft 365 service's places are remembered by.</summary>
/// <remarks>
/// A location is opaque to everything else in ZaldaRen, so a place carries the kind of id it is
/// as a prefix: a site, a drive, or an item inside a drive.
/// </remarks>
public static class GraphLocations
{
    public const string SitePrefix = "site:";
    public const string DrivePrefix = "drive:";
    public const string ItemPrefix = "item:";

    /// <summary>Separates the two ids of an item.</summary>
    public const char Separator = '|';

    /// <summary>Microsoft's longest id is well under this; a longer answer is one this code was not written against.</summary>
    private const int MaxPart = 400;

    /// <summary>Reads a location; an empty or malformed one is none.</summary>
    public static GraphPlace Parse(string id)
    {
        // An absent or blank location is none rather than an error, so callers test for null.
        if (string.IsNullOrWhiteSpace(id))
            return null;

        // Ordinal comparison keeps the prefix match exact and independent of culture.
        if (id.StartsWith(SitePrefix, StringComparison.Ordinal))
        {
            var site = Valid(id[SitePrefix.Length..]);
            return site is null ? null : new GraphPlace(site, null, null);
        }

        if (id.StartsWith(DrivePrefix, StringComparison.Ordinal))
        {
            var drive = Valid(id[DrivePrefix.Length..]);
            return drive is null ? null : new GraphPlace(null, drive, null);
        }

        if (!id.StartsWith(ItemPrefix, StringComparison.Ordinal))
            return null;

        // The item's two ids are split on the separator; any extra separator gives more than two
        // parts and the location is none.
        var parts = id[ItemPrefix.Length..].Split(Separator);
        // Both parts must pass Valid; an empty part, as in "item:|x", makes the whole location
        // none.
        return parts is [var drivePart, var itemPart] && Valid(drivePart) is { } d && Valid(itemPart) is { } i
            ? new GraphPlace(null, d, i)
            : null;
    }

    /// <summary>A part of the location as it may be taken, or none.</summary>
    private static string Valid(string part)
    {
        // An empty part or one over MaxPart characters is refused, e.g. "drive:" alone reads as
        // none.
        if (part.Length is <= 0 or > MaxPart)
            return null;

        // A character an id may not carry means the location was misread.
        return part.Any(c => char.IsControl(c) || c is '/' or '\\' or '?' or '#') ? null : part;
    }
}
