/*
 * Starts UpdaterPipeServer on a unique pipe name with a handler that records the request, sends
 * one newline-terminated apply request as a client, and checks the JSON reply and that the
 * server's run then ends. The recorded request arrives marked FromPipe, and Answer refuses any
 * other request kind or non-JSON text.
 */
using System.IO.Pipes;
using System.Text.Json;

namespace ZaldaRen.Updater.Tests;

public class UpdaterPipeServerTests
{
    [Fact]
    public async Task The_pipe_serves_one_apply_request_from_the_pipe_and_refuses_anything_else()
    {
        // Eight hex characters of a new GUID keep separate runs from sharing a pipe name.
        var name = "zaldaren-test-" + Guid.NewGuid().ToString("N")[..8];
        UpdateRequest? asked = null;
        var server = new UpdaterPipeServer(request => { asked = request; return new UpdateResult(UpdateOutcome.Applied, "done"); }, name, restricted: false);
        var serving = server.RunAsync(CancellationToken.None, TimeSpan.FromSeconds(10));
        await using (var client = new NamedPipeClientStream(".", name, PipeDirection.InOut))
        {
            await client.ConnectAsync(5000);
            await client.WriteAsync("""{"request":"apply","package":"C:\\u\\a.nupkg","sha256":"00","version":"6.1.0"}"""u8.ToArray().Append((byte)'\n').ToArray());
            var reply = JsonDocument.Parse(await new StreamReader(client).ReadLineAsync() ?? "").RootElement;
            Assert.Equal("applied", reply.GetProperty("outcome").GetString());
        }
        await serving;
        Assert.Equal(new UpdateRequest("C:\\u\\a.nupkg", "00", "6.1.0", false, FromPipe: true), asked);

        Assert.Contains("The only request is", server.Answer("""{"request":"end-idle-wait"}"""));
        Assert.Contains("The only request is", server.Answer("not json"));
    }
}
