namespace ZaldaRen.DocumentEngine;

/// <summary>Why a batch stopped on pages nothing could read: the reader, the pages it lost and the main cause.</summary>
public sealed record UnreadPagesStop(string Reader, int PagesNotRead, int PagesLost, string? DominantCause);

/// <summary>A batch stopped because its reader failed page after page; nothing was kept or written.</summary>
internal sealed class UnreadPagesStopException(string message, string reader, int pagesNotRead, int pagesLost, string? dominantCause)
    : InvalidOperationException(message)
{
    internal UnreadPagesStop Detail { get; } = new(reader, pagesNotRead, pagesLost, dominantCause);

    /// <summary>The stop inside a failure, however it was wrapped; null when there is none.</summary>
    internal static UnreadPagesStopException? In(Exception? error) => error switch
    {
        null => null,
        UnreadPagesStopException stop => stop,
        AggregateException aggregate => aggregate.InnerExceptions.Select(In).FirstOrDefault(stop => stop is not null),
        _ => In(error.InnerException),
    };
}
