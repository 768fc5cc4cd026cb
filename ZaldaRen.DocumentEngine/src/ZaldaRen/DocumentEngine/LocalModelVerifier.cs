using System.Security.Cryptography;

namespace ZaldaRen.DocumentEngine;

/// <summary>A mark's square box on the page, in pixel coordinates.</summary>
/// <remarks>
/// <c>Round</c> tells whether the mark is round rather than square; <c>Typed</c> tells
/// whether it is printed rather than handwritten.
/// </remarks>
internal sealed record MarkBox(int X, int Y, int Size, bool Round = false, bool Typed = false)
{
    public int Right => X + Size - 1;
    public int Bottom => Y + Size - 1;
    public double CenterX => X + (Size - 1) / 2.0;
    public double CenterY => Y + (Size - 1) / 2.0;

    public double Overlap(MarkBox other)
    {
        ArgumentNullException.ThrowIfNull(other);
        // Right and Bottom are inclusive, hence the +1; boxes that only touch at one edge pixel
        // still overlap by one column.
        var width = Math.Min(Right, other.Right) - Math.Max(X, other.X) + 1;
        var height = Math.Min(Bottom, other.Bottom) - Math.Max(Y, other.Y) + 1;
        // Disjoint boxes would otherwise give a negative width times a negative height, a positive
        // false area.
        if (width <= 0 || height <= 0) return 0;
        var intersection = (double)width * height;
        // Intersection over union: two 10-pixel boxes offset by 5 in X share 5×10=50 pixels,
        // giving 50/(100+100−50) ≈ 0.33. Identical boxes give 1.
        return intersection / ((double)Size * Size + (double)other.Size * other.Size - intersection);
    }
}

/// <summary>One distinct boxed caption: its box, its words, and where those words meet the text layer.</summary>
internal sealed record BoxedCaption(MarkBox Box, string Caption, IReadOnlyList<int> LineIndexes);

internal static class ModelPlaceholders
{
    /// <summary>
    /// Words that describe the value's shape rather than name a mark: schema vocabulary and
    /// empty spellings. These never read as a written choice.
    /// </summary>
    private static readonly string[] Scaffolding =
    [
        "string", "null", "undefined", "nil", "verbatim-string", "verbatim string", "verbatim"
    ];

    /// <summary>
    /// Shape-kind words a model echoes where it ought to give the answer: "number", "n/a",
    /// "none" and the rest name the value's shape or the absence of an answer, never a
    /// written response.
    /// </summary>
    private static readonly string[] NonAnswerKinds =
    [
        "n/a", "none", "unknown", "number", "integer", "float", "double",
        "boolean", "bool", "array", "object", "date", "datetime", "date-time", "time"
    ];

    internal static bool IsPlaceholder(string? value)
        => IsScaffolding(value) || value is not null && NonAnswerKinds.Contains(value.Trim().ToLowerInvariant());

    /// <summary>True for the always-noise subset: empty values, scaffolding words and bracket-wrapped types.</summary>
    internal static bool IsScaffolding(string? value)
    {
        if (string.IsNullOrWhiteSpace(value)) return true;
        var normalized = value.Trim().ToLowerInvariant();
        if (Scaffolding.Contains(normalized)) return true;
        // "<…>", "{…}" and "[…]" wrapped values are a declared type the model repeats,
        // never a written answer.
        if (normalized.Length >= 2
            && (normalized[0] == '<' && normalized[^1] == '>'
                || normalized[0] == '{' && normalized[^1] == '}'
                || normalized[0] == '[' && normalized[^1] == ']'))
        {
            return true;
        }

        // A declared type spelled with hyphens ending in "-string". A value ending in
        // "-string" that holds uppercase letters, digits or other characters is never matched.
        var compact = value.Trim();
        // Case-sensitive on purpose: the check runs on the trimmed but not lowered value, so
        // "Free-String" stays a real answer.
        if (compact.EndsWith("-string", StringComparison.Ordinal)
            && compact.All(character => char.IsAsciiLetterLower(character) || character == '-'))
        {
            return true;
        }
        return false;
    }
}

/// <summary>
/// A vision reader turn that could not be completed because the reader could not be
/// reached or talked to, as opposed to refusing to answer.
/// </summary>
public class ModelUnreachableException : Exception
{
    public ModelUnreachableException(string message, Exception? innerException = null)
        : base(message, innerException)
    {
    }
}

/// <summary>
/// The local reader's device was held by folder preparation, so the document was not read
/// yet and is read again later.
/// </summary>
public sealed class LocalReaderDeviceBusyException : ModelUnreachableException
{
    internal const string DeviceBusyReason = "Not read yet. The processor reader waited for the device that folder preparation holds; this document is read again automatically.";

    public LocalReaderDeviceBusyException()
        : base(DeviceBusyReason)
    {
    }
}

/// <summary>
/// Stable failure codes beside an engine batch's narrative log, so the service keeps the code and the UI
/// maps it to its own wording.
/// </summary>
public static class ModelUnreachableCause
{
    /// <summary>The local vision host could not be reached.</summary>
    public const string ReaderUnreachable = "reader-unreachable";

    /// <summary>The connection was interrupted after work began.</summary>
    public const string ConnectionInterrupted = "reader-connection-interrupted";

    /// <summary>The code the engine would stamp for this failure, or <c>null</c> if it is not an unreachability.</summary>
    public static string? Of(Exception exception)
    {
        // Failures that are not outages get no code, so only reachability problems are stamped on
        // a batch.
        if (ModelReachability.WhyUnreachable(exception) is null) return null;
        return ModelReachability.WasInterrupted(exception) ? ConnectionInterrupted : ReaderUnreachable;
    }
}

internal static class ModelReachability
{
    /// <summary>
    /// The reason when the model could not be reached, or null when the failure is not an outage.
    /// </summary>
    public static string? WhyUnreachable(Exception exception)
    {
        // The walk goes through inner exceptions, so an outage wrapped by another layer is still
        // recognised; the outermost matching cause wins.
        for (var current = exception; current is not null; current = current.InnerException)
        {
            switch (current)
            {
                // Listed before the transport cases, so a busy-device exception reports its own
                // message, including the re-read notice.
                case ModelUnreachableException outage:
                    return outage.Message;
                case TransientHeavySemanticTransportException:
                    return EngineText.ReadingRuntimeInterrupted;
                case HttpRequestException exhausted:
                    return Unreachable(exhausted.Message);
                case System.Net.Sockets.SocketException refused:
                    return Unreachable($"{refused.SocketErrorCode} ({refused.Message})");
                case System.Net.WebException failed:
                    return Unreachable(failed.Message);
                // Each inner failure of an aggregate is checked in order and the first outage
                // reason wins; if none is an outage the walk carries on to the aggregate's own
                // inner exception.
                case AggregateException aggregate:
                    foreach (var inner in aggregate.InnerExceptions)
                    {
                        var why = WhyUnreachable(inner);
                        if (why is not null) return why;
                    }
                    break;
            }
        }
        return null;
    }

    private static string Unreachable(string transportText)
        => EngineText.AppendsTransportText
            ? EngineText.ReadingRuntimeUnreachable + ": " + transportText
            : EngineText.ReadingRuntimeUnreachable;

    /// <summary>
    /// True when a reachability failure is an interrupted model transport rather than a
    /// host that could not be reached.
    /// </summary>
    internal static bool WasInterrupted(Exception exception)
    {
        for (var current = exception; current is not null; current = current.InnerException)
        {
            switch (current)
            {
                case TransientHeavySemanticTransportException:
                    return true;
                // Any recognised outage other than the transport interruption means the host was
                // never reached.
                case ModelUnreachableException:
                case HttpRequestException:
                case System.Net.Sockets.SocketException:
                case System.Net.WebException:
                    return false;
                case AggregateException aggregate:
                    foreach (var inner in aggregate.InnerExceptions)
                        if (WhyUnreachable(inner) is not null) return WasInterrupted(inner);
                    break;
            }
        }
        return false;
    }
}

/// <summary>
/// The account the engine keeps of one batch's reader: how many turns were attempted, how
/// many could not reach it, and the first reason given.
/// </summary>
internal sealed class ModelReachabilityLedger
{
    private readonly object _sync = new();
    private string _batchId = "";
    private DateTimeOffset _startedAt;
    private readonly List<string> _names = [];
    private int _attempted;
    private int _unreachable;
    private string? _firstReason;
    private string? _firstReasonCode;
    private bool _started;

    // At most this many unreachable document names are kept.
    private const int NamesKept = 20;

    public void BeginBatch(string batchId)
    {
        lock (_sync)
        {
            _batchId = batchId;
            _startedAt = DateTimeOffset.Now;
            _attempted = 0;
            _unreachable = 0;
            _firstReason = null;
            _firstReasonCode = null;
            _names.Clear();
            _started = true;
        }
    }

    public void RecordReached()
    {
        lock (_sync) _attempted++;
    }

    public void RecordUnreachable(string documentName, string reason, string cause = ModelUnreachableCause.ReaderUnreachable)
    {
        lock (_sync)
        {
            _attempted++;
            _unreachable++;
            // The code is set only with the first reason, so reason and code always describe the
            // same failure.
            if (_firstReason is null) _firstReasonCode = cause;
            _firstReason ??= reason;
            // Names beyond the first twenty are dropped, but the count keeps growing; the count
            // can exceed the list length.
            if (_names.Count < NamesKept) _names.Add(documentName);
        }
    }

    /// <summary>
    /// Withdraws names that were read in a later attempt of the same run. Once no
    /// unreachable name remains, the first reason is cleared too.
    /// </summary>
    public void Settle(IEnumerable<string> readAgain)
    {
        lock (_sync)
        {
            // Before the first batch there is nothing to settle, and Snapshot returns null for the
            // same reason.
            if (!_started) return;
            foreach (var document in readAgain)
            {
                // Only a name still held can be withdrawn, so a document past the twenty-name
                // limit that is read again leaves the count unchanged.
                if (_unreachable > 0 && _names.Remove(document)) _unreachable--;
            }
            // Once every unreachable read is settled, the batch no longer reports a cause, so a
            // recovered run shows no outage.
            if (_unreachable == 0)
            {
                _firstReason = null;
                _firstReasonCode = null;
            }
        }
    }

    public ModelReachabilityReport? Snapshot()
    {
        lock (_sync)
            return !_started
                ? null
                : new ModelReachabilityReport(_batchId, _startedAt, _attempted, _unreachable, _firstReason, _names.ToArray(), _firstReasonCode);
    }
}
