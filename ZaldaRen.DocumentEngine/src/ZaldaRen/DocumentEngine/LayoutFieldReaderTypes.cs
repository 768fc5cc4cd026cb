/*
 * Plain data records for layout question answering: a request carries pages of boxed words, named
 * questions and an optional model directory with its SHA-256 hash, while a result carries answer
 * spans plus model, device, thread and timing details.
 */
namespace ZaldaRen.DocumentEngine;

internal sealed record LayoutQaField(string Name, string Question);

internal sealed record LayoutQaWord(string Text, int[] Box);

internal sealed record LayoutQaPage(int Number, IReadOnlyList<LayoutQaWord> Words);

internal sealed record LayoutQaModel(string Directory, string Sha256);

internal sealed record LayoutQaRequest(
    IReadOnlyList<LayoutQaPage> Pages,
    IReadOnlyList<LayoutQaField> Fields,
    LayoutQaModel? Model = null);

/// <summary>
/// A span names one page and a range of word positions on it, from FirstWord to LastWord.
/// </summary>
internal sealed record LayoutQaSpan(int Page, int FirstWord, int LastWord, double Probability);

internal sealed record LayoutQaResult(
    string Model,
    string Revision,
    string Export,
    string ModelSha256,
    string Device,
    int Threads,
    double LoadMilliseconds,
    double ExtractionMilliseconds,
    Dictionary<string, List<LayoutQaSpan>> Answers);

/// <summary>
/// Because it derives from InvalidOperationException, handlers catching that type also catch this
/// one.
/// </summary>
internal sealed class LayoutFieldReaderUnavailableException(string message) : InvalidOperationException(message);
