using System.Text.Json;
using UglyToad.PdfPig;
using UglyToad.PdfPig.Content;

namespace ZaldaRen.DocumentEngine;

/// <summary>
/// Takes the text a PDF already carries instead of looking for it. A page that
/// still has a page-sized image on it is left to OCR. On a rotated page only
/// horizontal words are taken.
/// </summary>
internal static class PdfTextLayer
{
    /// <summary>
    /// Below this there isn't enough of a layer to call the page read. A blank
    /// form or a signature is not one, and OCR still has to make sense of it.
    /// </summary>
    private const int MinimumLetters = 150;
    /// <summary>
    /// A flipped decode scatters U+FFFD, private-use and control characters over
    /// a page that is otherwise fine. More than two percent of them and the layer
    /// is not trusted.
    /// </summary>
    private const double MaximumBadShare = 0.02;
    /// <summary>
    /// An image covering this share of the page makes it a scan, and its text
    /// layer is left to OCR rather than trusted.
    /// </summary>
    private const double ScanImageShare = 0.85;

    internal static void Write(PdfDocument pdf, int pageNumber, string pagePath, double dpi)
    {
        try
        {
            Page page = pdf.GetPage(pageNumber);
            // On a rotated page, words in other orientations are dropped before counting letters.
            bool turned = page.Rotation.Value != 0;
            List<Word> words = page.GetWords().Where(word => !string.IsNullOrWhiteSpace(word.Text)
                && (!turned || word.TextOrientation == UglyToad.PdfPig.Content.TextOrientation.Horizontal)).ToList();
            string text = string.Concat(words.Select(word => word.Text));
            int letters = text.Count(char.IsLetterOrDigit);
            int bad = text.Count(ch => ch == '\uFFFD' || ch is >= '\uE000' and <= '\uF8FF' || char.IsControl(ch));
            // The bad-character limit scales with text length, at least one, so 1000 characters
            // allow up to 20.
            if (letters < MinimumLetters || bad > MaximumBadShare * Math.Max(1, text.Length))
            {
                return;
            }

            double area = page.Width * page.Height;
            if (area <= 0)
            {
                return;
            }

            // A page that carries a page-sized image is left to OCR, even when
            // its words read back.
            if (page.GetImages().Any(image => image.Bounds.Width * image.Bounds.Height >= ScanImageShare * area))
            {
                return;
            }

            // PDF points are 1/72 inch, so at 300 dpi a point becomes 4.1667 pixels.
            double scale = dpi / 72.0;
            List<TextLayerWord> layer = words.Select(word => new TextLayerWord(
                word.Text,
                (int)Math.Round(word.BoundingBox.Left * scale),
                (int)Math.Round((page.Height - word.BoundingBox.Top) * scale),
                Math.Max(1, (int)Math.Round(word.BoundingBox.Width * scale)),
                Math.Max(1, (int)Math.Round(word.BoundingBox.Height * scale)))).ToList();
            File.WriteAllText(PageTextLayer.SidecarPath(pagePath),
                JsonSerializer.Serialize(new TextLayerPage("pdf-text-layer", layer)));
        }
        catch (Exception fault) when (fault is not OperationCanceledException)
        {
        }
    }
}
