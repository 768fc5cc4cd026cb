using System;
using System.IO;
using System.Text;

namespace ZaldaRen.Service;

/// <summary>
/// A log file at <c>&lt;dir&gt;/&lt;name&gt;.log</c> that never grows past its maximum size:
/// when a line would not fit, the files are rotated (<c>&lt;name&gt;.1.log</c> and on), and the
/// oldest is deleted, so at most the given number of files is kept.
/// </summary>
internal sealed class RollingLog : IDisposable
{
    internal const long DefaultMaxBytes = 5L * 1024 * 1024;   // bytes a file may hold before it is rotated
    internal const int DefaultFiles = 5;

    private readonly string directory;
    private readonly string name;
    private readonly long maxBytes;
    private readonly int files;
    private readonly object gate = new();
    private FileStream? stream;

    internal RollingLog(string directory, string name, long maxBytes = DefaultMaxBytes, int files = DefaultFiles)
    {
        this.directory = directory;
        this.name = name;
        this.maxBytes = Math.Max(1, maxBytes);
        this.files = Math.Max(1, files);
    }

    /// <summary>The file being written now.</summary>
    internal string CurrentPath => PathOf(0);

    internal void Write(string line)
    {
        var bytes = Utf8.GetBytes($"{DateTimeOffset.UtcNow:yyyy-MM-ddTHH:mm:ss.fffZ} {line}\r\n");
        // For example, with a 100-byte cap a 150-byte line keeps its first 100 bytes. The cut can
        // split a multi-byte character.
        var length = (int)Math.Min(bytes.Length, maxBytes);   // A line longer than a whole file is cut to fit.
        lock (gate)
        {
            try
            {
                stream ??= Open();
                // An empty file is never rotated, so a line as large as the whole cap still gets
                // written instead of rotating every time.
                if (stream.Length > 0 && stream.Length + length > maxBytes)
                    stream = Roll(stream);
                stream.Write(bytes, 0, length);
                stream.Flush();
            }
            catch (Exception caught)
            {
                // A full disk or a file without write access: the line is lost and the file is
                // opened again on the next write.
                if (caught is not (IOException or UnauthorizedAccessException)) throw;
                // Disposing here drops the broken handle. The next write opens the file again
                // through the ??= above.
                stream?.Dispose();
                stream = null;
            }
        }
    }

    public void Dispose()
    {
        lock (gate)
        {
            stream?.Dispose();
            stream = null;
        }
    }

    private string PathOf(int age) => Path.Combine(directory, age == 0 ? name + ".log" : $"{name}.{age}.log");

    private FileStream Open()
    {
        Directory.CreateDirectory(directory);
        // FileShare.Delete lets other readers keep the file open while rotation moves it aside.
        return new FileStream(CurrentPath, FileMode.Append, FileAccess.Write, FileShare.Read | FileShare.Delete);
    }

    /// <summary>The oldest file is deleted, every other file moves up one age, and the next
    /// writes start a fresh <c>&lt;name&gt;.log</c>.</summary>
    private FileStream Roll(FileStream full)
    {
        full.Dispose();
        // With files at 1, this deletes the current log itself and the loop below does nothing, so
        // only one file is ever kept.
        File.Delete(PathOf(files - 1));
        // Files are moved from oldest to newest, so each move goes to a name that has already been
        // freed.
        for (var age = files - 2; age >= 0; age--)
            if (File.Exists(PathOf(age)))
                File.Move(PathOf(age), PathOf(age + 1), overwrite: true);
        return Open();
    }

    private static readonly UTF8Encoding Utf8 = new(false);
}
