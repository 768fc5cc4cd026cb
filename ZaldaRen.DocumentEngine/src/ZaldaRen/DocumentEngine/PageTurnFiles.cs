using System.IO;
using System.Text.RegularExpressions;
using SkiaSharp;

namespace ZaldaRen.DocumentEngine;

// Turned copies of a page image, written beside the file the scanner delivered.
internal static partial class PageTurnFiles
{
    // The suffix of a turned copy or of an as-scanned file.
    [GeneratedRegex(@"\.(?:turned-(?:90|180|270)|as-scanned)$", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex CopySuffix();

    // The page's path with any copy suffix removed.
    internal static string BasePathOf(string imagePath)
    {
        // A page already showing a copy maps back to its base name, so copies never stack
        // suffixes.
        string stem = CopySuffix().Replace(Path.GetFileNameWithoutExtension(imagePath), string.Empty);
        return Path.Combine(Path.GetDirectoryName(imagePath) ?? string.Empty, stem + Path.GetExtension(imagePath));
    }

    // The face the scanner delivered: the as-scanned file when one exists, otherwise the page itself.
    internal static string ScanPathOf(string basePath)
    {
        return File.Exists(PageRotation.AsScannedPathFor(basePath))
            ? PageRotation.AsScannedPathFor(basePath)
            : basePath;
    }

    internal static string TurnedPathFor(string basePath, int degrees)
    {
        return Path.Combine(
            Path.GetDirectoryName(basePath) ?? string.Empty,
            Path.GetFileNameWithoutExtension(basePath) + ".turned-" + degrees + Path.GetExtension(basePath));
    }

    internal readonly record struct Turned(string Path, int FromDegrees, int NetDegrees, bool Created);

    // Turns the scanned page by the given quarter turns from the face currently shown and writes
    // the result as a copy; its geometry swaps width and height at 90 and 270 degrees.
    internal static Turned Write(PageResult page, int quarterTurns)
    {
        string basePath = BasePathOf(page.PreviewPath);
        string scanPath = ScanPathOf(basePath);
        if (!File.Exists(scanPath))
        {
            throw new FileNotFoundException("The scanned page image is missing.", scanPath);
        }

        // A preview that is the scan file itself shows the delivered face, so it starts at 0
        // whatever rotation the page records.
        int fromDegrees = string.Equals(
            Path.GetFullPath(page.PreviewPath),
            Path.GetFullPath(scanPath),
            StringComparison.OrdinalIgnoreCase)
                ? 0
                : (page.RotationDegrees % 360 + 360) % 360;
        // Angles off a quarter turn cannot be composed with quarter turns, so they are treated as
        // the delivered face.
        if (fromDegrees is not (0 or 90 or 180 or 270))
        {
            fromDegrees = 0;
        }
        // For example, a page shown at 270 turned one quarter gives 0, the delivered face, and no
        // copy is written.
        int netDegrees = (fromDegrees + quarterTurns * 90) % 360;
        if (netDegrees == 0)
        {
            // Back to the face the scanner delivered.
            return new Turned(scanPath, fromDegrees, 0, false);
        }

        // Copies are named by their net angle from the scan, so the same result reuses and
        // overwrites one file.
        string turnedPath = TurnedPathFor(basePath, netDegrees);
        bool existed = File.Exists(turnedPath);
        using PageImageBudget.Lease lease = PageImageBudget.Admit(scanPath, 2.5);
        using SKBitmap original = PageImageFile.Decode(scanPath)
            ?? throw new IOException("The scanned page image could not be opened.");
        using SKBitmap turned = PageRotation.Rotate(original, netDegrees)
            ?? throw new IOException("The page image could not be turned.");
        using SKData encoded = turned.Encode(SKEncodedImageFormat.Png, 100)
            ?? throw new IOException("The turned page image could not be written.");

        // The image is written to a side file and moved into place, so a reader never sees a
        // half-written copy.
        string temporaryPath = turnedPath + ".turning";
        using (FileStream output = File.Create(temporaryPath))
        {
            encoded.SaveTo(output);
        }
        File.Move(temporaryPath, turnedPath, overwrite: true);

        // Point dimensions swap at 90 and 270 so the copy's geometry matches its turned pixels.
        var (pixelX, pixelY, pointWidth, pointHeight) = PageGeometry.Read(scanPath);
        PageGeometry.Write(
            turnedPath,
            netDegrees is 90 or 270 ? pointHeight : pointWidth,
            netDegrees is 90 or 270 ? pointWidth : pointHeight);

        // Created is true only when no copy existed before this write.
        return new Turned(turnedPath, fromDegrees, netDegrees, !existed);
    }

    // Deletes a turned copy with its temporary and geometry files; as-scanned files and files
    // named any other way are left alone.
    internal static void Discard(string turnedPath)
    {
        // The suffix test alone would also accept as-scanned files, so they are excluded
        // explicitly.
        if (!CopySuffix().IsMatch(Path.GetFileNameWithoutExtension(turnedPath)) ||
            Path.GetFileNameWithoutExtension(turnedPath).EndsWith(".as-scanned", StringComparison.OrdinalIgnoreCase))
        {
            return;
        }
        foreach (string path in new[]
        {
            turnedPath,
            turnedPath + ".turning",
            turnedPath + ".geometry.json",
        })
        {
            try
            {
                if (File.Exists(path))
                {
                    File.Delete(path);
                }
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
            {
                // A copy the operator has moved on from; the next write replaces it anyway.
            }
        }
    }
}
