using System.Text.Json;

namespace ZaldaRen.DocumentEngine;

/// <summary>
/// A job's pages read off the wire: each page as its number and lines, the box around
/// each line held at fractions of the page so training can read them whatever picture
/// they came from. A line without corners is left out.
/// </summary>
internal static class CaseReading
{
    public static List<(long Number, CasePage Page)> Pages(JsonElement document)
    {
        List<(long, CasePage)> result = new();
        // A document without a pages array gives an empty list rather than failing.
        if(!document.TryGetProperty("pages", out JsonElement pages) || pages.ValueKind!=JsonValueKind.Array)
        {
            return result;
        }
        foreach(JsonElement page in pages.EnumerateArray())
        {
            // Width and height default to 1 and are floored at 1 by Number, so a missing, zero or
            // negative size never divides by zero.
            double width = Number(page, "pixelWidth", 1), height = Number(page, "pixelHeight", 1);
            List<CaseLine> lines = new();
            if(page.TryGetProperty("lines", out JsonElement texts) && texts.ValueKind==JsonValueKind.Array)
            {
                foreach(JsonElement text in texts.EnumerateArray())
                {
                    if(!text.TryGetProperty("polygon", out JsonElement corners) || corners.ValueKind!=JsonValueKind.Array)
                    {
                        continue;
                    }
                    // Right and bottom start at 0, so corners with negative coordinates still
                    // report an edge no lower than 0.
                    double left = double.MaxValue, top = double.MaxValue, right = 0, bottom = 0;
                    foreach(JsonElement corner in corners.EnumerateArray())
                    {
                        double x = Number(corner, "x", 0), y = Number(corner, "y", 0);
                        left = Math.Min(left, x); right = Math.Max(right, x);
                        top = Math.Min(top, y); bottom = Math.Max(bottom, y);
                    }
                    // Left stays at its start value only when the polygon had no corners, so such
                    // a line is skipped.
                    if(left == double.MaxValue)
                    {
                        continue;
                    }
                    // Boxes are stored as fractions of the page: a line from x 100 to 300 on a
                    // 1000-pixel-wide page gives left 0.1 and width 0.2.
                    lines.Add(new CaseLine(text.TryGetProperty("text", out JsonElement joined) ? joined.GetString() ?? "" : "", left/width, top/height, (right-left)/width, (bottom-top)/height));
                }
            }
            // A page without a number comes back as page 0.
            result.Add(((long)Number(page, "number", 0), new CasePage(lines)));
        }
        return result;
    }

    /// <summary>
    /// A number off an element, or the value given back when it is not there or not a
    /// number.
    /// </summary>
    private static double Number(JsonElement element, string name, double missing)
        => element.TryGetProperty(name, out JsonElement number) && number.ValueKind==JsonValueKind.Number ? Math.Max(number.GetDouble(), missing==1 ? 1 : double.MinValue) : missing;
}
