namespace ZaldaRen.DocumentEngine;

internal sealed partial class DocumentPipeline
{
    /// <summary>Whether an OCR line stands on the page with all four of its edges.</summary>
    private static bool HasCompleteGeometry(IndexedOcrLine line) =>
        line.Left.HasValue && line.Top.HasValue && line.Right.HasValue && line.Bottom.HasValue;

    /// <summary>
    /// Groups positioned lines into printed rows, top to bottom, each row left to right. The page's
    /// lean is the median of the lines' own box slopes, followed only where it is steep enough to
    /// matter and not past the cap, then refined from the rows it gives; every line is placed by its
    /// centre corrected for that lean. A line joins the row above when their spans overlap by at
    /// least half of the shorter; a line far taller than the typical line (a column artifact) stands
    /// in a row of its own.
    /// </summary>
    private static List<List<PositionedOcrLine>> BandIntoPrintedRows(IReadOnlyList<PositionedOcrLine> positioned)
    {
        if (positioned.Count == 0) return [];
        var typicalHeight = Median(positioned.Select(line => (double)line.Height));
        var measured = Median(positioned.Select(line => line.BoxSlope).OfType<double>());
        if (Math.Abs(measured) < MinimumBaselineSlope || Math.Abs(measured) > MaximumBaselineSlope
            || !WorthFollowing(measured, typicalHeight, positioned))
            return Band(0);
        var rows = Band(measured);
        var refined = RefineSlopeFromRows(rows, measured, typicalHeight, positioned);
        return refined == measured ? rows : Band(refined);

        List<List<PositionedOcrLine>> Band(double slope)
        {
            var bands = new List<(double Top, double Bottom, bool Artifact, List<PositionedOcrLine> Lines)>();
            foreach (var line in positioned.OrderBy(line => line.CenterY - slope * line.CenterX).ThenBy(line => line.Left))
            {
                var center = line.CenterY - slope * line.CenterX;
                double top = center - line.Height / 2d, bottom = center + line.Height / 2d;
                var artifact = line.Height > typicalHeight * ColumnArtifactHeightFactor;
                if (!artifact && bands.Count > 0 && !bands[^1].Artifact)
                {
                    var above = bands[^1];
                    var overlap = Math.Min(bottom, above.Bottom) - Math.Max(top, above.Top);
                    if (overlap >= StackedOverlapShare * Math.Min(line.Height, above.Bottom - above.Top))
                    {
                        above.Lines.Add(line);
                        bands[^1] = (Math.Min(top, above.Top), Math.Max(bottom, above.Bottom), false, above.Lines);
                        continue;
                    }
                }
                bands.Add((top, bottom, artifact, [line]));
            }
            return bands.Select(band => band.Lines.OrderBy(line => line.Left).ToList()).ToList();
        }
    }
}
