/*
 * Turns a page's text-layer sidecar file into an OCR result whose text, lines and words all carry
 * confidence 1.0. TryRead deserializes the JSON word boxes, hands them to Lines for grouping, then
 * builds each line's bounding polygon, per-word boxes and newline-joined page text. Lines first
 * gathers words into rows by vertical overlap, then splits each row wherever the horizontal gap is
 * wide, so one visual row can become several lines.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;

namespace ZaldaRen.DocumentEngine;

public sealed record TextLayerWord(string Text, int X, int Y, int Width, int Height);
public sealed record TextLayerPage(string Source, IReadOnlyList<TextLayerWord> Words);

internal static class PageTextLayer
{
    // On by default; set ZALDAREN_TEXT_LAYER=0 to disable the embedded text layer.
    internal static bool Enabled { get; } = Environment.GetEnvironmentVariable("ZALDAREN_TEXT_LAYER")?.Trim() != "0";

    /// <summary>
    /// The suffix is appended to the full page path, extension included.
    /// </summary>
    internal static string SidecarPath(string pagePath) => pagePath + ".textlayer.json";

    internal static OcrPageResult? TryRead(string pagePath)
    {
        if (!Enabled) { return null; }
        var sidecar = SidecarPath(pagePath);
        if (!File.Exists(sidecar)) { return null; }
        TextLayerPage? layer;
        try { layer = JsonSerializer.Deserialize<TextLayerPage>(File.ReadAllText(sidecar)); }
        catch (JsonException) { return null; }
        // An empty layer returns null, just as a missing, disabled or malformed one does.
        if (layer is null || layer.Words.Count == 0) { return null; }

        var started = DateTime.UtcNow;
        var lines = Lines(layer.Words);
        var ocrLines = new List<OcrLine>(lines.Count);
        var ocrWords = new List<OcrWord>(layer.Words.Count);
        var text = new StringBuilder();
        foreach (var (line, lineIndex) in lines.Select((line, index) => (line, index)))
        {
            var left = line.Min(word => word.X);
            var top = line.Min(word => word.Y);
            var right = line.Max(word => word.X + word.Width);
            var bottom = line.Max(word => word.Y + word.Height);
            var lineText = string.Join(" ", line.Select(word => word.Text));
            // Corners run top-left, top-right, bottom-right, bottom-left around the union of the
            // line's word boxes.
            ocrLines.Add(new OcrLine(lineText, 1.0, [new OcrPoint(left, top), new OcrPoint(right, top), new OcrPoint(right, bottom), new OcrPoint(left, bottom)]));
            foreach (var word in line) { ocrWords.Add(new OcrWord(word.Text, 1.0, lineIndex, new OcrBox(word.X, word.Y, word.Width, word.Height))); }
            if (text.Length > 0) { text.Append('\n'); }
            text.Append(lineText);
        }
        return new OcrPageResult(
            new OcrEngineInfo("pdf-text-layer", "none", "none", "none", layer.Source, "none", true),
            0, text.ToString(), 1.0, ocrLines, ocrWords,
            (DateTime.UtcNow - started).TotalMilliseconds, 1.0, false);

    }

    internal static List<List<TextLayerWord>> Lines(IReadOnlyList<TextLayerWord> words)
    {
        var rows = new List<List<TextLayerWord>>();
        // Words are visited by vertical centre, then left edge, so rows fill roughly top to
        // bottom.
        foreach (var word in words.OrderBy(word => word.Y + word.Height / 2.0).ThenBy(word => word.X))
        {
            // A word joins the first row that matches, not necessarily the one it overlaps most.
            var row = rows.FirstOrDefault(candidate =>
            {
                var rowTop = candidate.Min(item => item.Y);
                var rowBottom = candidate.Max(item => item.Y + item.Height);
                var overlap = Math.Min(rowBottom, word.Y + word.Height) - Math.Max(rowTop, word.Y);
                // For example, a row spanning 10–30 and a word spanning 22–34 overlap by 8, which
                // meets the required 0.5 × min(20, 12) = 6, so the word joins.
                return overlap >= 0.5 * Math.Min(rowBottom - rowTop, word.Height);
            });
            if (row is null) { rows.Add([word]); }
            else { row.Add(word); }
        }

        var groups = new List<List<TextLayerWord>>();
        foreach (var row in rows.OrderBy(row => row.Min(word => word.Y)))
        {
            var sorted = row.OrderBy(word => word.X).ToList();
            // The median word height, or the upper median for an even count, scales the gap rule
            // below.
            var threshold = sorted.Select(word => word.Height).OrderBy(h => h).ElementAt(sorted.Count / 2);
            var group = new List<TextLayerWord> { sorted[0] };
            for (var index = 1; index < sorted.Count; index++)
            {
                // With a median of 10, a gap wider than 20 starts a new group, which keeps
                // side-by-side columns apart.
                if (sorted[index].X - (sorted[index - 1].X + sorted[index - 1].Width) > 2 * threshold)
                {
                    groups.Add(group);
                    group = [];
                }
                group.Add(sorted[index]);
            }
            groups.Add(group);
        }
        return groups;
    }
}
