using SkiaSharp;

namespace ZaldaRen.DocumentEngine.Tests;

/// <summary>The environment that points the engine at the stand-ins in stubs/, for EngineProcess.Run.</summary>
internal static class StandIns
{
    /// <summary>The OCR stand-in (stubs/PaddleOcr/worker.py, over tesseract) as the engine's page reader.</summary>
    public static IReadOnlyDictionary<string, string> Ocr { get; } = new Dictionary<string, string>
    {
        ["ZALDAREN_PADDLE_PYTHON"] = OnPath("python3"),
        ["ZALDAREN_PADDLE_WORKER"] = Path.Combine(EngineProcess.RepoRoot, "stubs", "PaddleOcr", "worker.py"),
    };

    /// <summary>The field readers' stand-ins: the fast field reader's worker (stubs/FastScalar) with its interpreter
    /// (a real file, not a link) and model folder, and the lab switch. The semantic reader's stand-in is laid as a
    /// provisioned pack by stubs/LlamaServer/lay-pack.py; the supplemental table worker's (stubs/TableEvidence) is laid beside
    /// the engine by its build and runs on the fast field reader's interpreter.</summary>
    public static IReadOnlyDictionary<string, string> Readers { get; } = new Dictionary<string, string>
    {
        ["ZALDAREN_FAST_EXTRACTION_PYTHON"] = File.ResolveLinkTarget(OnPath("python3"), true)?.FullName ?? OnPath("python3"),
        ["ZALDAREN_FAST_EXTRACTION_WORKER"] = Path.Combine(EngineProcess.RepoRoot, "stubs", "FastScalar", "fast_scalar.py"),
        ["ZALDAREN_FAST_EXTRACTION_MODEL_DIRECTORY"] = Path.Combine(EngineProcess.RepoRoot, "stubs", "FastScalar", "model"),
        ["ZALDAREN_LAB_HEADER_GROUP_CLASSIFICATION"] = "1",
    };

    private static string OnPath(string program) =>
        (Environment.GetEnvironmentVariable("PATH") ?? "").Split(Path.PathSeparator)
            .Select(folder => Path.Combine(folder, program)).FirstOrDefault(File.Exists)
        ?? throw new FileNotFoundException(program + " is not on the PATH.");
}

/// <summary>Scanned pages made for a test: printed lines drawn as pixels, with no text layer.</summary>
internal static class ScannedPages
{
    /// <summary>A 1275x1650 (letter at 150 dpi) white page with the lines printed on it, as PNG.</summary>
    public static string Png(string path, params string[] lines)
    {
        using var page = Draw(lines);
        using var data = page.Encode(SKEncodedImageFormat.Png, 100);
        File.WriteAllBytes(path, data.ToArray());
        return path;
    }

    /// <summary>A PDF whose pages are only images of the given pages' lines.</summary>
    public static string Pdf(string path, params string[][] pages)
    {
        using (var file = File.Create(path))
        using (var document = SKDocument.CreatePdf(file))
        {
            foreach (var lines in pages)
            {
                using var page = Draw(lines);
                using var image = SKImage.FromBitmap(page);
                document.BeginPage(612, 792).DrawImage(image, new SKRect(0, 0, 612, 792), SKSamplingOptions.Default);
                document.EndPage();
            }
            document.Close();
        }
        return path;
    }

    private static SKBitmap Draw(string[] lines)
    {
        var page = new SKBitmap(1275, 1650);
        using var canvas = new SKCanvas(page);
        using var font = new SKFont(SKTypeface.Default, 30);
        using var ink = new SKPaint { Color = SKColors.Black, IsAntialias = true };
        canvas.Clear(SKColors.White);
        for (var index = 0; index < lines.Length; index++)
            canvas.DrawText(lines[index], 120, 160 + index * 60, font, ink);
        return page;
    }
}
