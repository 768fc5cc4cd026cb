using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

namespace ZaldaRen.DocumentEngine;

/// <summary>
/// One recognized word of the line-item table: its text and its box as fractions of the
/// page (0..1 of width and height), so a location is resolution-independent and can live
/// inside a declarative rule.
/// </summary>
internal sealed record TableWord(string Text, double Left, double Right, double Top, double Bottom)
{
    /// <summary>The word's horizontal middle, the axis columns are measured along.</summary>
    public double Center => (Left + Right) / 2;
}

/// <summary>One row's-worth of a band: its words in reading order and its joined text.</summary>
internal sealed class TableBand
{
    public required IReadOnlyList<TableWord> Words { get; init; }
    public required string Text { get; init; }
    /// <summary>Normalized key for anchor matching; padded with spaces for word-boundary tests.</summary>
    public required string Key { get; init; }
    public double Top { get; init; }
    public double Bottom { get; init; }
    public double Mid => (Top + Bottom) / 2;
}

/// <summary>One page prepared for table reading: normalized words grouped into bands.</summary>
internal sealed class TablePage
{
    public required int Number { get; init; }
    public required IReadOnlyList<TableBand> Bands { get; init; }

    /// <summary>
    /// Prepares a page once: every word reduced to page fractions and grouped into bands
    /// along the page's line slope. The slope is measured locally first; when too few
    /// word pairs are found, a grid (±0.03 in steps of 0.0025) takes the slope that
    /// yields the fewest bands, preferring the flatter slope on a tie.
    /// </summary>
    internal static TablePage Prepare(PageResult page)
    {
        // Without a pixel size the page extent is taken from the farthest word edge, and at least
        // 1, so the division below never divides by zero on an empty page.
        double width = page.PixelWidth > 0 ? page.PixelWidth : Math.Max(1, page.Words.Count == 0 ? 1 : page.Words.Max(w => w.Box.X + w.Box.Width));
        double height = page.PixelHeight > 0 ? page.PixelHeight : Math.Max(1, page.Words.Count == 0 ? 1 : page.Words.Max(w => w.Box.Y + w.Box.Height));

        // Blank words and zero-size boxes are dropped before measuring, so every kept word has a
        // positive height for the band tests.
        List<TableWord> words = page.Words
            .Where(w => !string.IsNullOrWhiteSpace(w.Text) && w.Box.Width > 0 && w.Box.Height > 0)
            .Select(w => new TableWord(w.Text.Trim(),
                w.Box.X / width, (w.Box.X + w.Box.Width) / width,
                w.Box.Y / height, (w.Box.Y + w.Box.Height) / height))
            .ToList();

        double? slope = LocalSlope(words);
        if (slope is null)
        {
            // Sparse fallback: the global grid that takes the fewest bands.
            int bestCount = int.MaxValue;
            slope = 0.0;
            for (double candidate = -0.030;
                 candidate <= 0.0301;
                 candidate += 0.0025)
            {
                int count = Group(words, candidate).Count;
                // On a tie the flatter candidate wins, so a page with no clear slope is grouped
                // level.
                if (count < bestCount || (count == bestCount && Math.Abs(candidate) < Math.Abs(slope.Value)))
                {
                    bestCount = count;
                    slope = candidate;
                }
            }
        }

        TableBand[] bands = Group(words, slope.Value)
            .OrderBy(key => key.MidKey)
            .Select(key =>
            {
                // A word that overlaps the previous word of the band by more than half
                // the narrower width is a second reading of the same spot and is dropped.
                List<TableWord> band = [];
                foreach (TableWord word in key.Words.OrderBy(w => w.Left))
                {
                    TableWord? last = band.Count == 0 ? null : band[^1];
                    // The overlap is the shared width of the two boxes; zero or negative means
                    // they do not touch, and then the word is always kept.
                    double shared = last is null ? 0 : Math.Min(last.Right, word.Right) - Math.Max(last.Left, word.Left);
                    if (last is null || shared <= 0.5 * Math.Min(last.Right - last.Left, word.Right - word.Left))
                    {
                        band.Add(word);
                    }
                }
                return new TableBand
                {
                    Words = band,
                    Text = string.Join(' ', band.Select(w => w.Text)),
                    Key = TableRuleText.PaddedKey(string.Join(' ', band.Select(w => w.Text))),
                    Top = band.Min(w => w.Top),
                    Bottom = band.Max(w => w.Bottom),
                };
            })
            .ToArray();

        return new TablePage { Number = page.Number, Bands = bands };
    }

    /// <summary>
    /// Estimates the page's line slope by LOCAL measurement: for every word, the nearest
    /// word to its right at roughly its height, and the rise of that line per unit of run.
    /// Adjacent columns of an invoice share a printed baseline, so this reads the slope of
    /// the DOCUMENT rather than spreading its words into many bins the way a global
    /// projection does. Returns null when fewer than twelve such pairs are found.
    /// </summary>
    internal static double? LocalSlope(IReadOnlyList<TableWord> words)
    {
        List<double> rises = [];
        foreach (TableWord origin in words)
        {
            double height = origin.Bottom - origin.Top;
            double level = (origin.Top + origin.Bottom) / 2;
            TableWord? neighbor = null;
            foreach (TableWord other in words)
            {
                // A neighbor must start to the right of the origin's right edge, less 0.002 of
                // page width of allowed overlap, and no more than 0.030 beyond it.
                if (other.Left <= origin.Right - 0.002) continue;
                if (other.Left - origin.Right > 0.030) continue;
                double otherLevel = (other.Top + other.Bottom) / 2;
                // Words whose mids differ by more than half the shorter height lie on a different
                // line and are not paired.
                if (Math.Abs(otherLevel - level) > 0.5 * Math.Min(height, other.Bottom - other.Top)) continue;
                if (neighbor is null || other.Left < neighbor.Left) neighbor = other;
            }
            if (neighbor is null) continue;
            double run = neighbor.Center - origin.Center;
            // Pairs closer than 0.010 of page width are skipped, since a tiny run turns a small
            // height error into a steep slope.
            if (run < 0.010) continue;
            rises.Add(((neighbor.Top + neighbor.Bottom) / 2 - level) / run);
        }

        if (rises.Count < 12) return null;
        rises.Sort();
        // The median resists stray pairs from adjacent lines, and the clamp keeps the result
        // inside the same ±0.03 range the fallback grid searches.
        return Math.Clamp(rises[rises.Count / 2], -0.030, 0.030);
    }

    private static List<(double MidKey, double Height, List<TableWord> Words)> Group(IReadOnlyList<TableWord> all, double slope)
    {
        // Each word is ranked by its mid minus slope times its center, which levels a tilted line:
        // with slope 0.01, a word at center 0.8 and mid 0.508 projects to 0.500.
        List<TableWord> projected = all.OrderBy(w => (w.Top + w.Bottom) / 2 - slope * w.Center).ToList();
        List<(double MidKey, double Height, List<TableWord> Words)> bands = [];
        foreach (TableWord word in projected)
        {
            double key = (word.Top + word.Bottom) / 2 - slope * word.Center;
            double height = word.Bottom - word.Top;
            bool joined = false;
            // Only the last two bands are tried, because words arrive sorted by projected mid and
            // an older band lies too far above to match; a word within half the taller height
            // joins the nearest of the two.
            for (int i = bands.Count - 1; i >= Math.Max(0, bands.Count - 2); i--)
            {
                (double midKey, double bandHeight, List<TableWord> bandWords) = bands[i];
                if (Math.Abs(midKey - key) <= 0.5 * Math.Max(height, bandHeight))
                {
                    bandWords.Add(word);
                    int n = bandWords.Count;
                    // The band's key becomes the running mean of its members' projected mids, and
                    // its height the tallest word so far, so later words are matched against the
                    // whole band rather than its first word.
                    bands[i] = ((midKey * (n - 1) + key) / n, Math.Max(bandHeight, height), bandWords);
                    joined = true;
                    break;
                }
            }
            if (!joined)
            {
                bands.Add((key, height, [word]));
            }
        }
        return bands;
    }
}

/// <summary>Normalization shared by every rule, line item, and note.</summary>
internal static class TableRuleText
{
    /// <summary>
    /// A cell's ITEM CODE alone: one to six capital letters, an optional dash, and up to
    /// four digits ("ST-10", "XTD5").
    /// </summary>
    private static readonly Regex BareCode = new(@"^[A-Z]{1,6}-?\d{0,4}$", RegexOptions.CultureInvariant);

    internal static string Key(string? text)
    {
        var builder = new StringBuilder();
        bool pendingSpace = false;
        foreach (char c in (text ?? "").ToUpperInvariant())
        {
            if (char.IsLetterOrDigit(c))
            {
                // Any run of non-alphanumeric characters collapses to one space, and none is
                // written at the start or end: "st-10, box" becomes "ST 10 BOX".
                if (pendingSpace && builder.Length > 0) builder.Append(' ');
                builder.Append(c);
                pendingSpace = false;
            }
            else
            {
                pendingSpace = true;
            }
        }
        return builder.ToString();
    }

    /// <summary>
    /// The padding lets Contains test for a whole-word anchor with a plain substring search,
    /// including at the first and last word.
    /// </summary>
    internal static string PaddedKey(string? text) => " " + Key(text) + " ";

    internal static bool IsBareCode(string? text) => BareCode.IsMatch((text ?? "").Trim());

    /// <summary>
    /// The item code that starts a cell of two or more words, or null when the cell has a
    /// single word or its first word is not a bare code.
    /// </summary>
    internal static string? CodeStart(string? text)
    {
        string[] parts = (text ?? "").Split(' ', 2, StringSplitOptions.RemoveEmptyEntries);
        return parts.Length == 2 && IsBareCode(parts[0]) ? parts[0] : null;
    }

    /// <summary>
    /// A continuation-note fragment, compared digit-blind: every word that holds a digit
    /// is dropped, so notes compare on their stable words only.
    /// </summary>
    internal static string NoteKey(string? text) =>
        string.Join(' ', Key(text).Split(' ', StringSplitOptions.RemoveEmptyEntries)
            .Where(word => !word.Any(char.IsDigit)));

    internal static bool IsNote(TableRule rule, string text)
    {
        if (rule.Notes.Count == 0) return false;
        string key = NoteKey(text);
        return key.Length > 0 && rule.Notes.Any(note =>
            note == key || (key.Length >= 8 && note.StartsWith(key + " ", StringComparison.Ordinal)));
    }

    internal static bool Contains(TableBand band, string anchor) =>
        anchor.Length > 0 && band.Key.Contains(" " + anchor + " ", StringComparison.Ordinal);

    internal static string Fingerprint(TableRule rule)
    {
        byte[] bytes = SHA256.HashData(Encoding.UTF8.GetBytes(System.Text.Json.JsonSerializer.Serialize(rule, SerializerOptions)));
        // The first 16 hex characters, 64 bits of the SHA-256, identify the rule by its web-style
        // JSON form.
        return Convert.ToHexString(bytes)[..16];
    }

    internal static readonly System.Text.Json.JsonSerializerOptions SerializerOptions = new(System.Text.Json.JsonSerializerDefaults.Web);
}

/// <summary>Number shapes, character repair, and conversion for price and count fields.</summary>
internal static class TableNumbers
{
    /// <summary>The shape a printed field reads as: "money", "integer", "number", or "text".</summary>
    internal static string ShapeOf(string printed)
    {
        string cleaned = Clean(printed);
        if (Money.IsMatch(cleaned)) return "money";
        if (Integer.IsMatch(cleaned)) return "integer";
        return AnyNumber.IsMatch(cleaned) ? "number" : "text";
    }

    /// <summary>True when the text matches the declared shape.</summary>
    internal static bool Fits(string text, string shape) => shape switch
    {
        "money" => Money.IsMatch(text),
        "integer" => Integer.IsMatch(text),
        _ => AnyNumber.IsMatch(text),
    };

    /// <summary>The printed field, cleaned of spaces, trailing punctuation, and the trailing "/C" or "/M" many invoices append.</summary>
    private static string Clean(string printed) => PerUnit.Replace(printed.Trim().TrimEnd('.', ',', ';', ':').Replace(" ", ""), "");

    /// <summary>
    /// The units a price is quoted per, read from the printed form: "$50.00/C" is per
    /// hundred (100), "55.125/M" is per thousand (1000), an ordinary price is per each (1).
    /// </summary>
    internal static int PriceUnits(string printed)
    {
        string trimmed = printed.Trim().TrimEnd('.', ',', ';', ':').Replace(" ", "");
        if (!PerUnit.IsMatch(trimmed)) return 1;
        // The per-unit pattern ends in C or M, matched case-insensitively, so anything but C is
        // per thousand.
        return char.ToUpperInvariant(trimmed[^1]) == 'C' ? 100 : 1000;
    }

    /// <summary>
    /// True when the price field is printed as a deduction: wrapped in parentheses, or
    /// led or trailed by a minus sign.
    /// </summary>
    internal static bool PrintedNegative(string printed)
    {
        // The dollar sign is removed first so that "$(12.00)" still reads as wrapped in
        // parentheses.
        string t = printed.Trim().TrimEnd('.', ',', ';', ':').Replace(" ", "").Replace("$", "");
        return (t.StartsWith('(') && t.EndsWith(')')) || t.StartsWith('-') || t.EndsWith('-');
    }

    /// <summary>The printed debit (positive decimal) behind a field <see cref="PrintedNegative"/>
    /// calls a deduction, or null when the field is not money.</summary>
    internal static decimal? PrintedDeduction(string printed)
    {
        if (!PrintedNegative(printed) || !Fits(Clean(printed), "money")) return null;
        // Parse drops signs and parentheses, so the value is always the positive amount.
        return Parse(Clean(printed));
    }

    /// <summary>
    /// Reads a printed cell under a declared shape. <paramref name="repair"/> applies the
    /// letter-for-digit and punctuation repairs of <see cref="Repair"/> when the cell does
    /// not fit as printed; a money cell that is then a bare run of three to seven digits
    /// is read with its last two digits as cents.
    /// </summary>
    internal static decimal? Read(string printed, string shape, bool repair)
    {
        string cleaned = Clean(printed);
        if (cleaned.Length == 0) return null;
        if (!Fits(cleaned, shape))
        {
            if (!repair) return null;
            cleaned = Repair(cleaned);
            // This runs only after a repair, so a printed "12.50" is never reshaped; a bare "1250"
            // becomes "12.50", while two digits or eight or more are left to fail the shape test.
            if (shape == "money" && Regex.IsMatch(cleaned, @"^\d{3,7}$"))
            {
                // The last two digits are the cents.
                cleaned = cleaned[..^2] + "." + cleaned[^2..];
            }
            if (!Fits(cleaned, shape)) return null;
        }
        return Parse(cleaned);
    }

    internal static string Repair(string text)
    {
        var repaired = new StringBuilder(text.Length);
        foreach (char c in text)
        {
            repaired.Append(c switch
            {
                'D' or 'O' or 'Q' or 'o' => '0',          // round letters read as zero
                '!' or 'I' or 'i' or 'l' or '|' => '1',   // stroke letters and the exclamation read as one
                'S' or 's' => '5',
                'B' => '8',
                'Z' or 'z' => '2',
                'G' => '6',
                _ => c,
            });
        }
        // Strip the punctuation the reader leaves around a number.
        string cleaned = repaired.ToString().Trim('.', ',', '\'', '`', '‘', '’', '"', '*', '_', '~', '-', '—')
            .Replace(",.", ".").Replace(".,", ".");
        // A single comma followed by two digits is a decimal comma; three digits after
        // the comma could be thousands and are left alone.
        if (Regex.IsMatch(cleaned, @"^\$?\(?\d{1,3},\d{2}\)?$")) cleaned = cleaned.Replace(',', '.');
        // Points used as thousands separators ahead of a final two-digit cents group
        // become commas: "3.915.00" reads as 3,915.00.
        else if (Regex.IsMatch(cleaned, @"^\$?\(?\d{1,3}(?:\.\d{3})+\.\d{2}\)?$"))
        {
            // Every point but the last becomes a comma, keeping the final point as the decimal
            // separator.
            int cut = cleaned.LastIndexOf('.');
            cleaned = cleaned[..cut].Replace('.', ',') + cleaned[cut..];
        }
        return cleaned;
    }

    internal static decimal? Parse(string text) =>
        decimal.TryParse(text.Replace("$", "").Replace("(", "").Replace(")", "").Replace(",", "").Trim('-'),
            System.Globalization.NumberStyles.AllowDecimalPoint, System.Globalization.CultureInfo.InvariantCulture, out decimal value)
            ? value : null;

    /// <summary>
    /// Money needs exactly two decimals, and thousands groups must be complete sets of three after
    /// a first group of one to three digits.
    /// </summary>
    private static readonly Regex Money = new(@"^\$?\(?-?\$?(?:\d{1,3}(?:,\d{3})+|\d+)\.\d{2}\)?-?$", RegexOptions.CultureInvariant);
    private static readonly Regex Integer = new(@"^\(?-?\d{1,3}(?:,\d{3})*\)?$|^\(?-?\d+\)?$", RegexOptions.CultureInvariant);
    private static readonly Regex AnyNumber = new(@"^\$?\(?-?\$?(?:\d{1,3}(?:,\d{3})+|\d+)(?:\.\d+)?\)?-?$", RegexOptions.CultureInvariant);
    /// <summary>
    /// The lookbehind requires a digit just before the slash, so a bare "/C" on a text cell is not
    /// treated as per-unit pricing.
    /// </summary>
    private static readonly Regex PerUnit = new(@"(?<=\d)/[CM]$", RegexOptions.CultureInvariant | RegexOptions.IgnoreCase);
}
