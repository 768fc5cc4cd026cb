using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using SkiaSharp;

namespace ZaldaRen.DocumentEngine;

/// <summary>
/// Reads a page image as a coarse visual signature for recognizing
/// a document by what it LOOKS like once the watermark is gone:
/// the page is turned back upright, a margin is trimmed off its edges, and
/// the ink COVERAGE (pixels darker than grey 176) of each cell of a
/// 60 x 46 grid is measured, so the same document reads much the same on
/// every day it is scanned.
/// </summary>
public static class PageInkGrid
{
    /// <summary>The printed size of a cell, the resolution the signatures live at.</summary>
    private const double BlockInches = 0.175;

    /// <summary>The smallest tilt, in degrees, that is turned back before the grid is read.</summary>
    private const double InsetInches = 0.25;

    private const int Columns = 46;
    private const int Rows = 60;

    private const byte InkBelow = 176;

    /// <summary>The number of cells in the default grid.</summary>
    public static int Size => Columns * Rows;

    /// <summary>
    /// The page's ink-coverage grid, 60 rows x 46 columns (read order,
    /// left to right, top to bottom), coverage densities in
    /// [0,1], empty cells zero. Null when the image cannot be read.
    /// </summary>
    public static float[]? Read(string imagePath, double skewDegrees = 0)
        => Read(imagePath, Columns, Rows, skewDegrees);

    /// <summary>
    /// The same signature at an explicit resolution.
    /// </summary>
    public static float[]? Read(string imagePath, int columns, int rows, double skewDegrees = 0)
    {
        if (string.IsNullOrWhiteSpace(imagePath) || !File.Exists(imagePath))
        {
            return null;
        }

        // The lease is disposed when the method returns, so it stays held through decoding and the
        // grid pass.
        using var lease = PageImageBudget.Admit(imagePath, 1.25);
        using var original = PageImageFile.Decode(imagePath);
        if (original is null || original.Width <= 0 || original.Height <= 0)
        {
            return null;
        }

        using var grey = ToGrey(original, skewDegrees);
        if (grey is null)
        {
            return null;
        }
        var pixels = grey.GetPixelSpan();
        var rowBytes = grey.RowBytes;
        // The trim is proportional to the page size. A 2550 x 3300 page loses 75 pixels from each
        // side and 75 from top and bottom.
        var margin = (int)(grey.Width * (1d / 34));
        var top = (int)(grey.Height * (1d / 44));
        var width = grey.Width - 2 * margin;
        var height = grey.Height - 2 * top;
        // The trimmed area must be larger than the grid so that every cell receives pixels. The
        // zero check on seen still guards the division.
        if (width <= columns || height <= rows)
        {
            return null;
        }

        var ink = new int[columns * rows];
        var seen = new int[columns * rows];
        for (var y = 0; y < height; y++)
        {
            // This maps each trimmed row to a grid row below rows. Pixel rows are split between
            // grid rows as evenly as integer division allows.
            var row = y * rows / height;
            // This offset assumes one byte per pixel, as in the Gray8 bitmap. The row stride comes
            // from RowBytes, which may be wider than the image.
            var at = (y + top) * rowBytes + margin;
            for (var x = 0; x < width; x++)
            {
                // Neither index can reach the bound, because x < width. With width 920 and 46
                // columns, x = 919 gives 919 * 46 / 920 = 45, the last column.
                var cell = row * columns + x * columns / width;
                seen[cell]++;
                if (pixels[at + x] < InkBelow)
                {
                    ink[cell]++;
                }
            }
        }

        var density = new float[columns * rows];
        for (var cell = 0; cell < density.Length; cell++)
        {
            density[cell] = seen[cell] == 0 ? 0f : (float)ink[cell] / seen[cell];
        }
        return density;
    }

    private static SKBitmap? ToGrey(SKBitmap source, double skewDegrees)
    {
        var output = new SKBitmap(new SKImageInfo(source.Width, source.Height, SKColorType.Gray8, SKAlphaType.Opaque));
        using (var canvas = new SKCanvas(output))
        {
            canvas.Clear(SKColors.White);
            // Tilts below 0.25 degrees are drawn unrotated. The threshold compares InsetInches
            // against degrees.
            if (Math.Abs(skewDegrees) >= InsetInches)
            {
                // The canvas turns by the negative of the measured skew, about the page centre, to
                // set the page upright. Corners uncovered by the turn keep the white clear colour,
                // so they count as no ink.
                canvas.RotateDegrees((float)-skewDegrees, source.Width / 2f, source.Height / 2f);
            }

            canvas.DrawBitmap(source, 0, 0);
            canvas.Flush();
        }

        var pixels = output.GetPixelSpan();
        return pixels.Length == 0 ? null : output;
    }

    /// <summary>
    /// How far the page is tilted, from the rows the OCR already read off it:
    /// each line whose outline shows a slope gives the tilt of that row, other
    /// lines with three or more words give it from their first and last word,
    /// and the median over the page is the page's skew.
    /// Zero when fewer than three rows give a tilt, or when the median is
    /// steeper than 10 degrees.
    /// </summary>
    public static double SkewOf(PageResult page)
    {
        var angles = new List<double>();
        var trusted = new HashSet<int>();
        for (var line = 0; line < page.Lines.Count; line++)
        {
            if (OutlineSlope(page.Lines[line].Polygon) is { } slope)
            {
                angles.Add(slope);
                trusted.Add(line);
            }
        }

        // A line whose outline gave no slope is measured by its words:
        // the centres of its first and last word give the slope of its row.
        foreach (var runs in page.Words.GroupBy(word => word.LineIndex))
        {
            // Rows already measured from their outline are skipped so that no row is counted
            // twice.
            if (trusted.Contains(runs.Key))
            {
                continue;
            }

            var words = runs.OrderBy(word => word.Box.X).ToList();
            if (words.Count < 3)
            {
                continue;
            }

            var left = words[0];
            var right = words[^1];
            // Image Y grows downward, so a positive lift means the right end sits lower on the
            // page.
            var lift = right.Box.Y + right.Box.Height / 2d - (left.Box.Y + left.Box.Height / 2d);
            var run = right.Box.X + right.Box.Width - left.Box.X;
            // Spans under 200 pixels are skipped, the same limit the outline slope uses.
            if (run < 200)
            {
                continue;
            }

            angles.Add(Math.Atan2(lift, run) * 180d / Math.PI);
        }

        if (angles.Count < 3)
        {
            return 0;
        }

        angles.Sort();
        // For an even count this takes the upper of the two middle angles. With four angles it
        // takes index 2.
        var tilt = angles[angles.Count / 2];
        // A median steeper than 10 degrees is not used, and the page is read unrotated.
        return Math.Abs(tilt) <= 10d ? tilt : 0;
    }

    /// <summary>
    /// The slope of a line, in degrees, from the outline it was read under:
    /// the midpoint of its two leftmost corners to the midpoint of its two
    /// rightmost corners. Null when the outline is not four points, is an
    /// axis-aligned box, or is shorter than 200 pixels.
    /// </summary>
    private static double? OutlineSlope(IReadOnlyList<OcrPoint> outline)
    {
        if (outline.Count != 4)
        {
            return null;
        }
        // An outline with only two distinct X and two distinct Y values is an upright box and
        // carries no slope.
        if (outline.Select(point => point.X).Distinct().Count() <= 2 &&
            outline.Select(point => point.Y).Distinct().Count() <= 2)
        {
            return null;
        }

        // Sorting by X puts the two leftmost corners first and the two rightmost last.
        var corners = outline.OrderBy(point => point.X).ThenBy(point => point.Y).ToArray();
        var leftX = (corners[0].X + corners[1].X) / 2d;
        var leftY = (corners[0].Y + corners[1].Y) / 2d;
        var rightX = (corners[2].X + corners[3].X) / 2d;
        var rightY = (corners[2].Y + corners[3].Y) / 2d;
        var run = rightX - leftX;
        if (run < 200d)
        {
            return null;
        }
        return Math.Atan2(rightY - leftY, run) * 180d / Math.PI;
    }
}
