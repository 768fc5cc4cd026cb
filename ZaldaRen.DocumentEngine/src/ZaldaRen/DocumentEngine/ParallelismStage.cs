namespace ZaldaRen.DocumentEngine;

/// <summary>The stages a parallelism profile tunes, each by the name its driver asks for.</summary>
internal static class ParallelismStage
{
    internal static IReadOnlyList<string> All { get; } = ["tables", "layout-fields", "ocr", "setup-model", "reader"];
}
