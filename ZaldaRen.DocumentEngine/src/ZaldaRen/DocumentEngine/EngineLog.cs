using System.Runtime.CompilerServices;
using System.Text;

namespace ZaldaRen.DocumentEngine;

/// <summary>
/// One file the engine writes as it runs, in one line of text per event, shared by every
/// engine process.
/// </summary>
/// <remarks>
/// <para><b>Nothing a caller may send is written here.</b> A log line names an outcome; it
/// never carries document text, field values, file contents or an exception's message,
/// which for a SQLite error carries the SQL text that produced it. A line interpolates
/// <see cref="EngineLogTerm"/>, never a <see cref="string"/>, and <see cref="EngineLogLine"/>
/// refuses anything else at compile time. <see cref="EngineLogTerm.Word"/> checks an
/// identifier and <see cref="EngineLogTerm.Path"/> refuses a path that is not inside this
/// installation, so a "term" that names something else falls back to a fixed word.
/// </para>
/// <para>
/// <b>Write failures are swallowed.</b> A line that could not be written is counted, and the
/// count is reported with the next line that is written. Lines are formatted and appended
/// under the log's lock.
/// </para>
/// <para>
/// <b>Rotation is a rename.</b> When the file passes its cap it becomes
/// <c>zaldaren-engine.previous.log</c>, replacing the one before. If that cannot be done,
/// the file is emptied once it reaches twice the cap. Another process writes here too, so the
/// file's actual length is re-read every <c>ResyncEveryWrites</c> writes and whenever the
/// cap is passed.
/// </para>
/// </remarks>
internal static class EngineLog
{
    private const string LogFileName = "zaldaren-engine.log";
    // Where the log goes when it passes its cap, replacing the one before.
    private const string PreviousLogFileName = "zaldaren-engine.previous.log";
    private const long MaxBytes = 4L * 1024 * 1024;
    // How far the file may overshoot the cap while it cannot be rotated.
    private const long TruncateAtBytes = MaxBytes * 2;
    // How many writes pass before the file's length is re-read from disk.
    private const int ResyncEveryWrites = 256;

    private static readonly object Gate = new();
    private static string? _path;
    private static long _written;
    private static bool _initialised;
    private static int _sinceResync;
    private static int _dropped;
    // Called outside the log's lock.
    private static Action<string>? _sink;
    private static bool _sinkKeepsFile;

    /// <summary>
    /// Sends every line to <paramref name="sink"/>, instead of the file or, with
    /// <paramref name="alsoWriteFile"/>, as well as it.
    /// </summary>
    internal static void UseSink(Action<string> sink, bool alsoWriteFile = false)
    {
        Volatile.Write(ref _sinkKeepsFile, alsoWriteFile);
        Volatile.Write(ref _sink, sink);
    }

    internal static string? FilePath { get { lock (Gate) { Initialise(); return _path; } } }

    /// <summary>Write what happened to the SOFTWARE in one line - never paper content. Never throws.</summary>
    internal static void Write(EngineLogLine line)
    {
        var text = line.Text;
        var sink = Volatile.Read(ref _sink);
        if (sink is not null)
        {
            // A sink that throws is ignored, and the file write still goes ahead when it is kept.
            try { sink(text); } catch { }
            if (!Volatile.Read(ref _sinkKeepsFile)) return; // the sink alone is the whole destination
        }
        try
        {
            lock (Gate)
            {
                Initialise();
                if (_path is null) return;
                // A length already past the cap is read again before rotating, since another
                // process may have rotated already.
                if (++_sinceResync >= ResyncEveryWrites || _written > MaxBytes) Resync();
                if (_written > MaxBytes) Rotate();
                // Rotation can clear the path only by throwing inside Initialise, but the check
                // guards against a null path before appending.
                if (_path is null) return;
                var prefix = $"{DateTimeOffset.Now:yyyy-MM-ddTHH:mm:ss.fffzzz} [engine {Environment.ProcessId}] ";
                // The loss notice and the event go out in one append, so the two lines stay next
                // to each other.
                var record = _dropped > 0
                    ? $"{prefix}({_dropped} earlier line(s) could not be written and were lost.){Environment.NewLine}{prefix}{text}{Environment.NewLine}"
                    : prefix + text + Environment.NewLine;
                Append(record);
                // Cleared only after the append succeeds; a failed append keeps the earlier count
                // and adds one more.
                _dropped = 0;
                // Counts UTF-16 characters, not bytes, so non-ASCII text undercounts until the
                // next resync.
                _written += record.Length;
            }
        }
        catch
        {
            try { lock (Gate) { _dropped++; } } catch { }
        }
    }

    private static void Append(string record)
    {
        // Opened shared, and retried because another writer in the same instant can hold the
        // file for a moment.
        var bytes = Encoding.UTF8.GetBytes(record);
        for (var attempt = 0; ; attempt++)
        {
            try
            {
                // ReadWrite sharing lets other engine processes append to, and readers open, the
                // file at the same moment.
                using var stream = new FileStream(_path!, FileMode.Append, FileAccess.Write, FileShare.ReadWrite, 4096, FileOptions.None);
                stream.Write(bytes, 0, bytes.Length);
                return;
            }
            catch (IOException) when (attempt < 2)
            {
                Thread.Sleep(15);
            }
        }
    }

    private static void Initialise()
    {
        if (_initialised) return;
        // Set before the work, so an exception here is not retried on every write.
        _initialised = true; // a path that cannot be prepared once stays unset for the run
        try
        {
            Directory.CreateDirectory(ZaldaRenPaths.LogsDirectory);
            _path = Path.Combine(ZaldaRenPaths.LogsDirectory, LogFileName);
            Resync();
            if (_written > MaxBytes) Rotate();
        }
        catch
        {
            _path = null;
        }
    }

    /// <summary>Reads the file's actual length: another process writes here and rotates, so a length tracked in this process alone would drift without bound.</summary>
    private static void Resync()
    {
        _sinceResync = 0;
        // A missing file counts as zero, as right after another process has rotated it.
        try { _written = _path is not null && File.Exists(_path) ? new FileInfo(_path).Length : 0; }
        catch { }
    }

    /// <summary>
    /// Renames the log over the previous one. If that cannot be done, the log is emptied once
    /// it has passed <see cref="TruncateAtBytes"/>, and below that it is left to grow.
    /// </summary>
    private static void Rotate()
    {
        try
        {
            var previous = Path.Combine(ZaldaRenPaths.LogsDirectory, PreviousLogFileName);
            // Delete does not fail on a missing file, so the first rotation needs no previous log
            // to exist.
            File.Delete(previous); // fails only if SOMEONE holds it - retried at the next rotation
            File.Move(_path!, previous);
            _written = 0;
            return;
        }
        catch { }
        // With a 4 MiB cap, a file that cannot be rotated grows to 8 MiB before it is emptied.
        if (_written <= TruncateAtBytes) return;
        try
        {
            File.WriteAllText(_path!,
                $"{DateTimeOffset.Now:yyyy-MM-ddTHH:mm:ss.fffzzz} [engine {Environment.ProcessId}] " +
                $"Truncated: this log passed {TruncateAtBytes} bytes and could not be rotated, " +
                $"which usually means another program is holding the previous log file open.{Environment.NewLine}",
                Encoding.UTF8);
            Resync();
        }
        catch { }
    }
}

/// <summary>
/// One log line, built where an <c>$"..."</c> literal would be - it has the same shape at the
/// call site - but formatted through <see cref="AppendFormatted{T}"/>, so anything
/// interpolated besides an <see cref="EngineLogTerm"/> or a number, flag or duration draws
/// CS0619 at compile time. A <c>string</c> is exactly what a log line must not carry.
/// </summary>
[InterpolatedStringHandler]
internal struct EngineLogLine
{
    private readonly System.Text.StringBuilder _text;
    public EngineLogLine(int literalLength, int formattedCount) =>
        _text = new System.Text.StringBuilder(literalLength + formattedCount * 8);
    /// <summary>A line built from another line, as <c>new($"...")</c> writes it.</summary>
    public EngineLogLine(EngineLogLine line) => _text = line._text;
    public readonly void AppendLiteral(string value) => _text.Append(value);
    public readonly void AppendFormatted(int value) =>
        _text.Append(value.ToString(System.Globalization.CultureInfo.InvariantCulture));
    /// <summary>
    /// Longs get thousands separators, so 4194304 appears as 4,194,304; ints do not.
    /// </summary>
    public readonly void AppendFormatted(long value) =>
        _text.Append(value.ToString("#,##0", System.Globalization.CultureInfo.InvariantCulture));
    public readonly void AppendFormatted(double value) =>
        _text.Append(value.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture));
    public readonly void AppendFormatted(bool value) => _text.Append(value ? "yes" : "no");
    /// <summary>
    /// Shown in seconds with one decimal, so 90 ms appears as 0.1s.
    /// </summary>
    public readonly void AppendFormatted(TimeSpan value) =>
        _text.Append(value.TotalSeconds.ToString("0.0", System.Globalization.CultureInfo.InvariantCulture)).Append('s');
    public readonly void AppendFormatted(EngineLogTerm value) => _text.Append(value.Text);

    /// <remarks>
    /// Formatting anything else is a compile error.
    /// </remarks>
    [Obsolete("A log line may not carry free text. Log what happened to the SOFTWARE, never what was on the PAPER: no document text, no field values, no file contents, and no exception messages. Use EngineLogTerm.Kind(exception) for a failure, EngineLogTerm.Word(...) for an identifier such as a command or backend name, or EngineLogTerm.Path(...) for a file inside the installation.", error: true)]
    public readonly void AppendFormatted<T>(T value) => _text.Append(value);

    internal readonly string Text => _text.ToString();
}

/// <summary>
/// One token safe to place in a log line. There is no way to construct one from an arbitrary
/// string: <see cref="Word"/> refuses anything that does not look like an identifier,
/// <see cref="Path"/> anything outside the installation, and <see cref="Kind"/> takes only
/// an exception's .NET type.
/// </summary>
internal readonly struct EngineLogTerm
{
    internal string Text { get; }

    private EngineLogTerm(string text) => Text = text;

    /// <summary>The exception's TYPE - never its message, which for a SQLite error carries the SQL that produced it.</summary>
    internal static EngineLogTerm Kind(Exception? exception) => new(exception?.GetType().FullName ?? "(none)");

    internal static EngineLogTerm Method(string name, int? sqliteCode)
    {
        var method = Word(name);
        return sqliteCode is { } code
            ? new EngineLogTerm(method.Text + " sqlite=" + code.ToString(System.Globalization.CultureInfo.InvariantCulture))
            : method;
    }

    internal static EngineLogTerm Word(string? value)
    {
        if (string.IsNullOrWhiteSpace(value)) return new EngineLogTerm("(none)");
        var trimmed = value.Trim();
        // A value longer than 64 characters or containing any character outside the set becomes
        // one fixed word, instead of a shortened or cleaned copy of the input.
        if (trimmed.Length > 64 || trimmed.Any(character =>
            // Letters, digits and _ - . : + only: nothing newline-shaped and no spaces.
            !(char.IsAsciiLetterOrDigit(character) || character is '_' or '-' or '.' or ':' or '+')))
        {
            return new EngineLogTerm("(unprintable)");
        }
        return new EngineLogTerm(trimmed);
    }

    internal static EngineLogTerm Path(string? value)
    {
        if (string.IsNullOrWhiteSpace(value)) return new EngineLogTerm("(none)");
        try
        {
            // The path is resolved fully before the check, so relative segments cannot move a path
            // out of the installation.
            var full = System.IO.Path.GetFullPath(value);
            return ZaldaRenPaths.IsSoftwarePath(full)
                ? new EngineLogTerm(full)
                : new EngineLogTerm("(path outside the installation)");
        }
        catch { return new EngineLogTerm("(unreadable path)"); }
    }
}
