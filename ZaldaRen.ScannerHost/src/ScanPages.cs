namespace ZaldaRen.ScannerHost;

/// The directory's page files, in number order. The number is read from the name rather than the alphabet so that
/// page 10 sorts after page 2 whatever the zero-padding.
internal static class ScanPages
{
    public const string PartialSuffix = ".partial";
    public const string UnfinishedSheetSuffix = ".unfinished-sheet";

    /// Rename the last published sheet aside under .unfinished-sheet so it is not left among the pages.
    /// Returns whether one was there.
    public static bool SetAsideLast(string directory)
    {
        var last = Published(directory).LastOrDefault();
        if (last is null)
        {
            return false;
        }
        // The sheet keeps its number in the new name, so the next scan does not reuse it; an older
        // set-aside file of that name is overwritten.
        File.Move(last, last + UnfinishedSheetSuffix, overwrite: true);
        return true;
    }

    public static string PagePath(string directory, int number) =>
        Path.Combine(directory, $"scan-{number:0000}.png");

    /// Write a page so a torn one never looks whole: to a .partial file first and renamed onto the published name only
    /// once the bytes are written and flushed. On any failure the .partial file is removed — a write that dies mid-way
    /// leaves nothing behind for the caller to clean up after.
    public static string WriteComplete(string directory, int number, Action<Stream> write)
    {
        // Derived from the number, so a fresh number per page is the caller's job; an existing
        // published page makes the move throw.
        var published = PagePath(directory, number);
        var partial = published + PartialSuffix;
        try
        {
            using (var stream = new FileStream(partial, FileMode.Create, FileAccess.Write, FileShare.None))
            {
                write(stream);
                // Flushing to disk before the rename means a crash leaves either the whole page or
                // only the .partial file.
                stream.Flush(flushToDisk: true);
            }
            // No overwrite, so a page already published under this number is never replaced; the
            // failure goes through the cleanup below.
            File.Move(partial, published, overwrite: false);
            return published;
        }
        catch
        {
            // A failed delete must not mask the original exception, which is rethrown unchanged.
            try
            {
                File.Delete(partial);
            }
            catch
            {
            }
            throw;
        }
    }

    /// The directory's published pages, in number order: `<c>scan-0007.png</c>`'s 7. A half-written page is its
    /// `scan-*.png.partial` and does not finish in `.png`, so it never appears here.
    public static string[] Published(string directory)
    {
        if (!Directory.Exists(directory))
        {
            return [];
        }
        // The file pattern alone is loose (scan-x.png matches), so the number filter drops
        // anything whose middle is not all digits.
        return Directory.GetFiles(directory, "scan-*.png")
            .Select(path => (path, number: PageNumber(path)))
            .Where(entry => entry.number is not null)
            .OrderBy(entry => entry.number)
            .Select(entry => entry.path)
            .ToArray();
    }

    /// Create the working directory and remove half-written pages left behind by an earlier scan. Returns the highest
    /// published page number, or 0 when there is none.
    public static int PrepareForScan(string directory)
    {
        Directory.CreateDirectory(directory);
        foreach (var partial in Directory.GetFiles(directory, "scan-*.png" + ScanPages.PartialSuffix))
        {
            try
            {
                File.Delete(partial);
            }
            catch
            {
                // A fragment that cannot be removed stays; scanning must not die for it.
            }
        }
        // Max over an empty sequence of int? gives null rather than throwing, so an empty
        // directory yields 0.
        return Published(directory).Select(PageNumber).Max() ?? 0;
    }

    /// The page number in a published file name, or none for anything else.
    private static int? PageNumber(string path)
    {
        var name = Path.GetFileName(path);
        if (!name.StartsWith("scan-", StringComparison.OrdinalIgnoreCase) || !name.EndsWith(".png", StringComparison.OrdinalIgnoreCase))
        {
            return null;
        }
        // Strips the 5-character "scan-" prefix and 4-character ".png" suffix: scan-0007.png gives
        // 0007, which parses to 7.
        var padded = name[5..^4];
        // The digit check rejects signs and spaces that int.TryParse would accept; an overflowing
        // run of digits gives none.
        return padded.Length > 0 && padded.All(char.IsAsciiDigit) && int.TryParse(padded, out var number)
            ? number
            : null;
    }
}
