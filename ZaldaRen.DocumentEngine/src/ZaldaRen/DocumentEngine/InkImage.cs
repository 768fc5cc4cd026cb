using SkiaSharp;

namespace ZaldaRen.DocumentEngine;

/// <summary>
/// Two-tone ink map of a page image with running ink counts along every row and every
/// column, so the ink along a band of a row or a column is answered in constant time
/// instead of scanning the page image once per question.
/// </summary>
internal sealed class InkImage
{
    public int Width { get; }
    public int Height { get; }

    /// <summary>Running ink counts per pixel row, with one leading zero entry per row.</summary>
    private readonly ushort[] _rows;
    /// <summary>Running ink counts per pixel column, with one leading zero entry per column.</summary>
    private readonly ushort[] _columns;

    private InkImage(int width, int height, bool[] dark)
    {
        Width = width;
        Height = height;
        // Past-the-end sums.
        _rows = new ushort[height * (width + 1)];
        // Each column has height+1 entries with entry 0 left at zero. For example, a 3x2 page
        // gives _rows 2*4 = 8 entries and _columns 3*3 = 9 entries.
        _columns = new ushort[width * (height + 1)];
        for (int y = 0; y < height; y++)
        {
            int rowBase = y * (width + 1);
            for (int x = 0; x < width; x++)
            {
                int inked = dark[y * width + x] ? 1 : 0;
                // The counts are 16-bit, so a row of at most 65534 pixels always fits. Load
                // refuses sides at or above MaximumSide to keep that true.
                _rows[rowBase + x + 1] = (ushort)(_rows[rowBase + x] + inked);
                int columnBase = x * (height + 1);
                _columns[columnBase + y + 1] = (ushort)(_columns[columnBase + y] + inked);
            }
        }
    }

    /// <summary>
    /// From a row-major luminance plane, 0 ink to 255 blank paper. Ink is whatever is
    /// at or below Otsu's split of this page's own gray levels.
    /// </summary>
    public static InkImage FromLuminance(int width, int height, byte[] luminance)
    {
        ArgumentNullException.ThrowIfNull(luminance);
        int threshold = OtsuThreshold(luminance);
        bool[] dark = new bool[width * height];
        // The threshold level itself counts as ink, because Otsu's split is the last gray level in
        // the dark class.
        for (int i = 0; i < dark.Length; i++) dark[i] = luminance[i] <= threshold;
        return new(width, height, dark);
    }

    /// <summary>Sides at or above this are refused: the running counts are 16-bit.</summary>
    internal const int MaximumSide = ushort.MaxValue;

    /// <summary>
    /// Decodes a details page under the page image budget, then flattens whatever was
    /// decoded over opaque white before converting it to a gray plane, so a transparent
    /// page reads as its white paper, not black.
    /// </summary>
    public static InkImage Load(string path)
    {
        // A missing file yields null instead of an exception.
        if (string.IsNullOrWhiteSpace(path) || !File.Exists(path)) return null;
        using PageImageBudget.Lease lease = PageImageBudget.Admit(path, 1.5);
        using SKBitmap decoded = PageImageFile.Decode(path);
        if (decoded is null || decoded.Width <= 0 || decoded.Height <= 0
            || decoded.Width >= MaximumSide || decoded.Height >= MaximumSide) return null;
        // With an opaque Gray8 target, drawing composites the decoded pixels over the white clear,
        // so transparent areas become 255, which reads as paper.
        SKImageInfo flat = new(decoded.Width, decoded.Height, SKColorType.Gray8, SKAlphaType.Opaque);
        using SKBitmap gray = new(flat);
        using (SKCanvas canvas = new(gray))
        {
            canvas.Clear(SKColors.White);
            canvas.DrawBitmap(decoded, 0f, 0f);
            canvas.Flush();
        }
        Span<byte> pixels = gray.GetPixelSpan();
        int width = gray.Width, height = gray.Height, stride = gray.RowBytes;
        byte[] luminance = new byte[width * height];
        // Rows are copied one at a time because RowBytes can be wider than Width because of
        // padding.
        for (int y = 0; y < height; y++) pixels.Slice(y * stride, width).CopyTo(luminance.AsSpan(y * width, width));
        return FromLuminance(width, height, luminance);
    }

    /// <summary>Fraction of the inclusive pixel range along a row that is ink; the rest of the image is not involved.</summary>
    public double RowInk(int y, int x0, int x1)
    {
        if (y < 0 || y >= Height) return 0;
        int left = Math.Max(0, x0), right = Math.Min(Width - 1, x1);
        if (right < left) return 0;
        int at = y * (Width + 1);
        // Both ends are inclusive: the sum up to right+1 minus the sum up to left. For example,
        // x0=2 and x1=4 gives (S[5]-S[2])/3.
        return (_rows[at + right + 1] - _rows[at + left]) / (double)(right - left + 1);
    }

    /// <summary>Fraction of the inclusive pixel range along a column that is ink.</summary>
    public double ColumnInk(int x, int y0, int y1)
    {
        if (x < 0 || x >= Width) return 0;
        int top = Math.Max(0, y0), bottom = Math.Min(Height - 1, y1);
        if (bottom < top) return 0;
        int at = x * (Height + 1);
        return (_columns[at + bottom + 1] - _columns[at + top]) / (double)(bottom - top + 1);
    }

    /// <summary>Fraction of an inclusive pixel rectangle that is ink.</summary>
    public double AreaInk(int x0, int y0, int x1, int y1)
    {
        int left = Math.Max(0, x0), top = Math.Max(0, y0);
        int right = Math.Min(Width - 1, x1), bottom = Math.Min(Height - 1, y1);
        if (right < left || bottom < top) return 0;
        long total = 0;
        for (int y = top; y <= bottom; y++)
        {
            int at = y * (Width + 1);
            total += _rows[at + right + 1] - _rows[at + left];
        }
        // The cost grows with the rectangle's height, one row lookup per row, and not with its
        // area.
        return total / (double)((right - left + 1) * (bottom - top + 1));
    }

    /// <summary>
    /// Otsu's maximum-between-class-variance threshold over the 256 gray levels, so the
    /// ink test follows the page's own two tones instead of a fixed "darker than 128".
    /// Exhaustive over a fixed 256-bin histogram, so its cost does not grow with the page.
    /// </summary>
    internal static int OtsuThreshold(byte[] luminance)
    {
        long[] histogram = new long[256];
        foreach (byte value in luminance) histogram[value]++;
        double total = luminance.Length;
        double sumAll = 0;
        for (int level = 0; level < 256; level++) sumAll += level * (double)histogram[level];
        double weightBelow = 0, sumBelow = 0, best = -1;
        int threshold = 127;
        // Level 255 is left out because splitting there would put every pixel below and nothing
        // above.
        for (int level = 0; level < 255; level++)
        {
            weightBelow += histogram[level];
            // An empty class on either side has no mean. A single-tone page skips every level and
            // keeps the default of 127.
            if (weightBelow == 0 || weightBelow == total) continue;
            sumBelow += level * (double)histogram[level];
            double weightAbove = total - weightBelow;
            double between = weightBelow * weightAbove
                * Math.Pow(sumBelow / weightBelow - (sumAll - sumBelow) / weightAbove, 2);
            if (between > best) { best = between; threshold = level; }
        }
        return threshold;
    }
}
