/*
 * Tracks which pages of a prepared page stream have finished recognition and reports each source
 * span once all of its pages are done. The constructor maps every page to at most one span,
 * rejecting spans that leave the stream or overlap. CompletePage may run concurrently and uses
 * interlocked operations so each page counts once.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json.Serialization;
using System.Threading;

namespace ZaldaRen.DocumentEngine;

internal sealed class SourceRecognitionCompletion
{
    private readonly SourceRecognitionSpan[] _spans;
    private readonly int[] _spanByPage;
    /// <summary>
    /// Pages still outstanding per span, starting at the span's Count.
    /// </summary>
    private readonly int[] _remaining;
    private readonly int[] _completed;

    internal SourceRecognitionCompletion(
        int pageCount,
        IReadOnlyList<SourceRecognitionSpan> spans)
    {
        _spans = spans.ToArray();
        // -1 marks a page that belongs to no span.
        _spanByPage = Enumerable.Repeat(-1, pageCount).ToArray();
        _remaining = new int[_spans.Length];
        _completed = new int[pageCount];
        for (int index = 0; index < _spans.Length; index++)
        {
            SourceRecognitionSpan span = _spans[index];
            if (span.Start < 0 || span.Count <= 0 ||
                span.Start + span.Count > pageCount)
                throw new InvalidDataException(
                    "A source recognition span is outside the prepared page stream.");
            _remaining[index] = span.Count;
            for (int page = span.Start; page < span.Start + span.Count; page++)
            {
                if (_spanByPage[page] != -1)
                    throw new InvalidDataException(
                        "Two source recognition spans claim the same page.");
                _spanByPage[page] = index;
            }
        }
    }

    internal SourceRecognitionSpan? CompletePage(int pageIndex)
    {
        if (pageIndex < 0 || pageIndex >= _spanByPage.Length)
            return null;
        // Repeat calls for the same page return null here, so a span's counter drops only once per
        // page.
        if (Interlocked.Exchange(ref _completed[pageIndex], 1) != 0)
            return null;
        int spanIndex = _spanByPage[pageIndex];
        if (spanIndex < 0)
            return null;
        // Only the call that reaches zero returns the span; for Start 4, Count 2, completing page
        // 4 gives null and page 5 returns the span.
        return Interlocked.Decrement(ref _remaining[spanIndex]) == 0
            ? _spans[spanIndex]
            : null;
    }
}

internal sealed record SourceRecognitionSpan(
    int Start,
    int Count);

internal sealed record LabelReadSpec(
    IReadOnlyList<string> Labels,
    string Pattern)
{
    /// <summary>
    /// Kind is left out of written JSON when it is null.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public FieldPagePrior? Kind { get; init; }
}
