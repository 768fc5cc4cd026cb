using System.Text;
using System.Threading;

namespace ZaldaRen.DocumentEngine;

/// <summary>
/// Keeps the words a dying worker wrote to its error stream, so the client can show something
/// better than a bare exit code.
/// </summary>
internal static class WorkerDiagnostics
{
    private const char Escape = '\u001B';

    /// <summary>
    /// The most characters <see cref="Readable"/> keeps of a line.
    /// </summary>
    private const int LineCharacterCap = 200;

    /// <summary>
    /// The most lines <see cref="Summarise"/> keeps.
    /// </summary>
    private const int LinesKept = 12;

    private const int SummaryCharacterCap = 500;
    private const string Separator = " | ";

    /// <summary>
    /// The most bytes kept of one line, so a buffer can never grow without bound; the rest of an
    /// overlong line is dropped.
    /// </summary>
    private const int LineByteCap = 8192;

    /// <summary>
    /// Reads the worker's error stream to its end, handing over each complete line as it arrives.
    /// Ends when the stream does.
    /// </summary>
    internal static async Task PumpAsync(
        Stream errors,
        Action<string> onLine,
        CancellationToken cancellationToken)
    {
        var block = new byte[4096];
        // Fixed at LineByteCap; bytes past it are dropped until the next newline, so an endless
        // line costs no more memory.
        var pending = new byte[LineByteCap];
        var length = 0;

        while (true)
        {
            var read = await errors.ReadAsync(block, cancellationToken);
            if (read == 0)
            {
                break;
            }

            for (var index = 0; index < read; index++)
            {
                if (block[index] != (byte)'\n')
                {
                    if (length < pending.Length)
                    {
                        pending[length++] = block[index];
                    }

                    continue;
                }

                // A carriage return before the newline stays in the bytes; Readable turns it into
                // a space and then trims it.
                Emit(pending.AsSpan(0, length), onLine);
                length = 0;
            }
        }

        // Flushes a last line that had no trailing newline; an empty one is dropped by Emit.
        Emit(pending.AsSpan(0, length), onLine);
    }

    /// <summary>
    /// What the client can say about a worker's last words. Stack frames are dropped unless
    /// nothing else was written.
    /// </summary>
    internal static string Summarise(IEnumerable<string> tail)
    {
        var lines = tail.Where(line => !string.IsNullOrWhiteSpace(line)).ToList();

        // Stack frames say where, not what; they are kept only if nothing else was written.
        var causes = lines.Where(line => !IsStackFrame(line)).ToList();
        if (causes.Count == 0)
        {
            // Falls back to the frames so a trace-only output still yields something rather than
            // an empty string.
            causes = lines;
        }

        // From the bottom up: the last thing said is the thing that ended it, so the summary is
        // the tail of the output joined with its own separator rather than a clipped head.
        var kept = new List<string>();
        var length = 0;

        // The first line taken is always kept, even when longer than the cap, so the summary is
        // never empty while there is output.
        for (var index = causes.Count - 1; index >= 0 && kept.Count < LinesKept; index--)
        {
            if (kept.Count > 0 && length + causes[index].Length > SummaryCharacterCap)
            {
                break;
            }

            kept.Insert(0, causes[index]);
            // The separator is counted with each line, which overstates the joined length by one
            // separator and keeps the total under the cap.
            length += causes[index].Length + Separator.Length;
        }

        return string.Join(Separator, kept);
    }

    private static bool IsStackFrame(string line)
        => line.StartsWith("at ", StringComparison.Ordinal);

    /// <summary>
    /// Strips terminal control sequences out of a line the worker wrote.
    /// </summary>
    internal static string Readable(string line)
    {
        // Capacity is capped near the limit since anything beyond it is truncated anyway.
        var text = new StringBuilder(Math.Min(line.Length, LineCharacterCap + 1));

        for (var index = 0; index < line.Length; index++)
        {
            var character = line[index];

            if (character == Escape)
            {
                // SkipEscape returns the index of the last character to drop; the loop's increment
                // then steps past it.
                index = SkipEscape(line, index);
                continue;
            }

            // A bell, a shift, a delete and a line feeding the middle of one - every control
            // character and every character already decoded as U+FFFD - becomes a space rather than
            // the notdef box a console or a viewer draws for anything its font lacks. Joining two
            // words where the text had none is the rarer error of the two, and this field is read,
            // not parsed.
            var visible = char.IsControl(character) || character == '\uFFFD' ? ' ' : character;

            // Leading spaces are dropped and runs of spaces collapse to one.
            if (visible != ' ' || (text.Length > 0 && text[^1] != ' '))
            {
                text.Append(visible);
            }
        }

        while (text.Length > 0 && text[^1] == ' ')
        {
            text.Length--;
        }

        if (text.Length <= LineCharacterCap)
        {
            return text.ToString();
        }

        // The ellipsis is what tells a reader the text is cut off rather than complete; the cut
        // never splits a surrogate pair.
        var end = LineCharacterCap - 1;
        // If the cut would leave a high surrogate without its low half, the pair is dropped whole.
        if (char.IsHighSurrogate(text[end - 1]))
        {
            end--;
        }

        return text.ToString(0, end) + '…';
    }

    private static void Emit(ReadOnlySpan<byte> bytes, Action<string> onLine)
    {
        // In UTF-16LE output the newline's second byte, a NUL, opens the next line.
        if (bytes.Length > 0 && bytes[0] == 0)
        {
            bytes = bytes[1..];
        }

        var line = Readable(Decode(bytes));
        if (line.Length > 0)
        {
            onLine(line);
        }
    }

    /// <summary>
    /// Output with no NUL - which ASCII-compatible output has none of - is taken as UTF-8. Where
    /// NULs appear, the stretch they span is decoded as UTF-16LE and what lies on either side as
    /// UTF-8.
    /// </summary>
    private static string Decode(ReadOnlySpan<byte> bytes)
    {
        // The first and last NUL bound the span taken as UTF-16LE.
        var first = bytes.IndexOf((byte)0);
        if (first < 0)
        {
            return Encoding.UTF8.GetString(bytes);
        }

        // Starts one byte before the first NUL, since in UTF-16LE an ASCII character's NUL follows
        // its low byte.
        var even = Math.Max(first - 1, 0);
        var end = bytes.LastIndexOf((byte)0) + 1;
        // Trimmed to an even length so the UTF-16 decoder sees only whole code units; the odd byte
        // goes to the UTF-8 tail.
        if ((end - even) % 2 != 0)
        {
            end--;
        }

        return Encoding.UTF8.GetString(bytes[..even])
            + Encoding.Unicode.GetString(bytes[even..end])
            + Encoding.UTF8.GetString(bytes[end..]);
    }

    private static int SkipEscape(string line, int start)
    {
        // A lone escape or one not followed by '[' drops only the escape character itself.
        if (start + 1 >= line.Length || line[start + 1] != '[')
        {
            return start;
        }

        var index = start + 2;
        // Parameter and intermediate bytes run from space to '?'; the loop stops on the final
        // byte, which the caller's increment skips.
        while (index < line.Length && line[index] is >= ' ' and <= '?')
        {
            index++;
        }

        return index;
    }
}
