namespace ZaldaRen.DocumentEngine;

internal sealed partial class DocumentPipeline
{
    /// <summary>
    /// A page's recognised lines as spatial text: the lines sharing a band of the page become one
    /// text line, bands top to bottom, each band's lines left to right joined by " | ", so a table
    /// row reads as its cells. A page read without line geometry keeps its plain text.
    /// </summary>
    internal static string BuildSpatialText(PageResult page)
    {
        var placed = (page.Lines ?? [])
            .Where(line => !string.IsNullOrWhiteSpace(line.Text) && line.Polygon is { Count: > 0 })
            .Select(line => (Text: line.Text.Trim(), Left: line.Polygon.Min(point => point.X),
                Top: line.Polygon.Min(point => point.Y), Bottom: line.Polygon.Max(point => point.Y)))
            .OrderBy(line => line.Top).ThenBy(line => line.Left)
            .ToList();
        if (placed.Count == 0) return page.Text ?? string.Empty;
        var bands = new List<List<(string Text, int Left, int Top, int Bottom)>>();
        int bandTop = 0, bandBottom = -1;
        foreach (var line in placed)
        {
            // A line belongs to the band its vertical middle falls in; otherwise it opens the next.
            var middle = (line.Top + line.Bottom) / 2;
            if (bands.Count > 0 && middle >= bandTop && middle <= bandBottom)
            {
                bands[^1].Add(line);
                bandBottom = Math.Max(bandBottom, line.Bottom);
                continue;
            }
            bands.Add([line]);
            (bandTop, bandBottom) = (line.Top, line.Bottom);
        }
        return string.Join('\n', bands.Select(band =>
            string.Join(" | ", band.OrderBy(line => line.Left).Select(line => line.Text))));
    }
}
