using System.IO.Pipes;
using System.Text;

namespace ZaldaRen.Service;

/// <summary>
/// Asks a running updater, over its named pipe, to end its idle wait. True when the updater
/// answers with a line in time.
/// </summary>
internal static class UpdaterIdleEnd
{
    /// <summary>
    /// The updater reads one JSON request per line, so the newline written after this text ends the
    /// request.
    /// </summary>
    internal const string Line = "{\"request\":\"end-idle-wait\"}";

    internal static async Task<bool> SendAsync(string pipeName, TimeSpan connect, TimeSpan answer)
    {
        try
        {
            await using var client = new NamedPipeClientStream(
                ".", pipeName, PipeDirection.InOut, PipeOptions.Asynchronous);
            // The connect budget is separate from the answer budget, so a slow connect never eats
            // into the wait for a reply.
            using (var connecting = new CancellationTokenSource(connect))
                await client.ConnectAsync(connecting.Token);
            await client.WriteAsync(Encoding.UTF8.GetBytes(Line + "\n"));
            await client.FlushAsync();

            // leaveOpen keeps the pipe owned by the await using above; any line, whatever it says,
            // counts as an answer.
            using var reader = new StreamReader(client, Encoding.UTF8, false, 1024, leaveOpen: true);
            using var waiting = new CancellationTokenSource(answer);
            return await reader.ReadLineAsync(waiting.Token) is not null;
        }
        catch (Exception ex) when (
            ex is OperationCanceledException or TimeoutException or IOException or UnauthorizedAccessException)
        {
            // A refused, timed-out or broken pipe is reported as no answer rather than thrown.
            return false;
        }
    }
}
