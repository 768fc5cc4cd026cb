using System.Diagnostics;
using System.IO.Pipes;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text;
using System.Text.Json;
using Microsoft.Win32.SafeHandles;
using ZaldaRen.ServiceHost;

namespace ZaldaRen.Updater;

/// <summary>The one request the updater takes, in two lines: a request naming
/// where a package of a version is, and the reply that says what
/// happened.</summary>
internal sealed class UpdaterPipeServer(
    Func<UpdateRequest, UpdateResult> apply,
    string pipeName = "ZaldaRen.Updater",
    bool restricted = true)
{
    /// <summary>How long a connected caller has to send its request.</summary>
    private static readonly TimeSpan RequestTimeout = TimeSpan.FromSeconds(30);

    private readonly Func<UpdateRequest, UpdateResult> apply = apply;
    private readonly string pipeName = pipeName;
    private readonly bool restricted = restricted;

    /// <summary>
    /// A request line of 16384 bytes or more with no line feed is rejected.
    /// </summary>
    private const int MaxRequestBytes = 16 * 1024;

    /// <summary>
    /// Web defaults read property names case-insensitively and write them in camel case, so
    /// "package" binds to Package.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    /// <summary>One line in, one line out. Taking the request as a line keeps
    /// the reply a line.</summary>
    internal string Answer(string line)
    {
        Envelope? request;
        try
        {
            // Malformed JSON gets the same refusal as an unknown request, never an exception.
            request = JsonSerializer.Deserialize<Envelope>(line, Json);
        }
        catch (JsonException)
        {
            return Line(new UpdateResult(UpdateOutcome.Refused,
                "The only request is {\"request\":\"apply\",\"package\":…,\"sha256\":…,\"version\":…}."));
        }

        // The request name is compared exactly, so "Apply" is refused.
        if (request is null || request.Request != "apply")
            return Line(new UpdateResult(UpdateOutcome.Refused,
                "The only request is {\"request\":\"apply\",\"package\":…,\"sha256\":…,\"version\":…}."));

        // Missing fields become empty strings, so Validate refuses them. Rollback and
        // AcceptSettingLoss are always false here, so no downgrade can be asked for over the pipe.
        return Line(apply(new UpdateRequest(request.Package ?? "", request.Sha256 ?? "", request.Version ?? "",
            false, FromPipe: true, false)));
    }

    /// <summary>Serves one request: waits at most <paramref name="idle"/> for a caller, reads its
    /// line within the request timeout, and answers it.</summary>
    /// <exception cref="InvalidOperationException">Another process holds the pipe's name.</exception>
    internal async Task RunAsync(CancellationToken stop, TimeSpan idle)
    {
        NamedPipeServerStream pipe;
        try
        {
            pipe = Open();
        }
        catch (IOException fault)
        {
            throw new InvalidOperationException($"The pipe {pipeName} is held by another process{Holder(pipeName)}: {fault.Message}", fault);
        }

        await using (pipe)
        {
            using var waiting = CancellationTokenSource.CreateLinkedTokenSource(stop);
            waiting.CancelAfter(idle);
            string? line;
            try
            {
                await pipe.WaitForConnectionAsync(waiting.Token);
                using var reading = CancellationTokenSource.CreateLinkedTokenSource(stop);
                reading.CancelAfter(RequestTimeout);
                line = await ReadLineAsync(pipe, reading.Token);
            }
            catch (Exception fault) when (fault is OperationCanceledException or InvalidDataException or IOException)
            {
                return;
            }

            if (line is null)
                return;
            try
            {
                await pipe.WriteAsync(Encoding.UTF8.GetBytes(Answer(line) + "\n"), stop);
                await pipe.FlushAsync(stop);
            }
            catch (Exception fault) when (fault is OperationCanceledException or IOException)
            {
                // The caller went away before its answer; the result stays in the event log.
            }
        }
    }

    internal static string Line(UpdateResult result)
    {
        var outcome = result.Outcome switch
        {
            UpdateOutcome.Applied => "applied",
            UpdateOutcome.RolledBack => "rolled-back",
            _ => "refused",
        };
        // Ok is true only for Applied. Any outcome other than Applied or RolledBack is reported as
        // "refused".
        return JsonSerializer.Serialize(new Response(result.Outcome == UpdateOutcome.Applied, outcome, result.Message), Json);
    }

    private sealed record Envelope(string Request, string? Package, string? Sha256, string? Version);
    private sealed record Response(bool Ok, string? Outcome, string? Message);

    private NamedPipeServerStream Open()
    {
        // Unrestricted only when restricted is false; otherwise the name is
        // claimed with a descriptor that grants LocalSystem, local
        // Administrators and the product service's own account.
        if (!restricted)
            return new NamedPipeServerStream(pipeName, PipeDirection.InOut, 1,
                PipeTransmissionMode.Byte, PipeOptions.Asynchronous | PipeOptions.FirstPipeInstance);

        // FirstPipeInstance lets a second instance fail where the first holds
        // the name.
        return NamedPipeServerStreamAcl.Create(pipeName, PipeDirection.InOut, 1,
            PipeTransmissionMode.Byte, PipeOptions.Asynchronous | PipeOptions.FirstPipeInstance,
            0, 0, Security());
    }

    /// <summary>
    /// No account other than these three is granted access to the pipe.
    /// </summary>
    private static PipeSecurity Security()
    {
        var security = new PipeSecurity();
        // Only LocalSystem gets full control. The other two may read and write but cannot change
        // the descriptor.
        security.AddAccessRule(new PipeAccessRule(
            new SecurityIdentifier("S-1-5-18"), // LocalSystem
            PipeAccessRights.FullControl, AccessControlType.Allow));
        security.AddAccessRule(new PipeAccessRule(
            new SecurityIdentifier("S-1-5-32-544"), // Builtin Administrators
            PipeAccessRights.ReadWrite, AccessControlType.Allow));
        security.AddAccessRule(new PipeAccessRule(
            ServiceNames.ServiceSid("ZaldaRen"),
            PipeAccessRights.ReadWrite, AccessControlType.Allow));
        return security;
    }

    private const uint OpenExisting = 3;

    [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern SafeFileHandle CreateFileW(
        string name, uint access, uint share, nint security, uint disposition, uint flags, nint template);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool GetNamedPipeServerProcessId(SafeFileHandle pipe, out uint processId);

    /// <summary>Who holds the pipe's name, for a message: the server process
    /// id and, where it can be read, its name. Empty when the pipe cannot be
    /// opened or asked.</summary>
    private static string Holder(string pipeName)
    {
        try
        {
            using var pipe = CreateFileW(@"\\.\pipe\" + pipeName,
                /*GENERIC_READ*/ 0x80000000, 0, nint.Zero, OpenExisting, 0, nint.Zero);
            // An invalid handle means the pipe could not be opened, for example when no server
            // holds the name.
            if (pipe.IsInvalid || !GetNamedPipeServerProcessId(pipe, out uint process))
                return "";
            string? image = null;
            // The process may have exited or may not be readable. Then only its id is reported.
            try { using var owner = Process.GetProcessById((int)process); image = owner.ProcessName; }
            catch (Exception fault) when (fault is ArgumentException or InvalidOperationException) { }
            // The leading space lets the caller append this directly, e.g. " (process 4120,
            // host)".
            return $" (process {process}{(image is null ? "" : ", " + image)})";
        }
        catch (Exception fault) when (fault is IOException or UnauthorizedAccessException)
        {
            return "";
        }
    }

    /// <summary>One line of UTF-8: reads to the first line-feed, not the first
    /// buffer-full of bytes — a complete line can arrive in several reads.
    /// Rejects a request that fills the whole buffer rather than cutting it:
    /// a request this long is not a request.</summary>
    private static async Task<string?> ReadLineAsync(Stream stream, CancellationToken cancellation)
    {
        byte[] buffer = new byte[MaxRequestBytes];
        int length = 0;
        while (length < buffer.Length)
        {
            // Each read fills only the space left, so length never passes the buffer's size.
            int read = await stream.ReadAsync(buffer.AsMemory(length), cancellation);
            // End of stream before a line feed returns what arrived. Null only means nothing
            // arrived.
            if (read == 0)
                return length == 0 ? null : Encoding.UTF8.GetString(buffer, 0, length);
            // Only this read's bytes are searched, since earlier bytes held no line feed.
            int at = Array.IndexOf(buffer, (byte)'\n', length, read);
            length += read;
            if (at >= 0)
                return Encoding.UTF8.GetString(buffer, 0, at).TrimEnd('\r');
        }
        if (length == buffer.Length)
            throw new InvalidDataException("The request is too long.");
        return Encoding.UTF8.GetString(buffer, 0, length);
    }
}
