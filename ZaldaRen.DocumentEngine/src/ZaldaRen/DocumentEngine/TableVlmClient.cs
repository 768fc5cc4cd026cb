/*
 * Runs table reads against a llama-server on loopback that holds the table VLM. ReadAsync takes a
 * one-slot gate, gets the server's address from StartedAsync, and posts the PNG crop with a fixed
 * prompt to the chat-completions endpoint. It returns the first choice's text. StartedAsync reuses
 * a live server. Otherwise it starts one on a free port and polls its health endpoint until the
 * endpoint answers OK, the process exits, or two minutes pass. ReadAsync changes _server and
 * _baseUri only while it holds the gate; Dispose kills the server's process tree.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Text.Json;

namespace ZaldaRen.DocumentEngine;

/// <summary>
/// The table escalation's reader: a llama-server serving the table VLM (its model and projector
/// named by <see cref="TableVlmEscalation"/>'s variables) on this machine's loopback, started on the
/// first read and stopped with the pipeline. Reads are one at a time.
/// </summary>
internal sealed class TableVlmClient : IDisposable
{
    /// <summary>
    /// Startup may take this long before the health poll gives up. It is checked after each failed
    /// poll, so the real wait can run one poll and a 500 ms pause past it.
    /// </summary>
    private static readonly TimeSpan StartLimit = TimeSpan.FromMinutes(2);
    private readonly SemaphoreSlim _gate = new(1, 1);
    /// <summary>
    /// With no client timeout, a long VLM read ends only when the caller's token cancels it.
    /// </summary>
    private readonly HttpClient _http = new() { Timeout = Timeout.InfiniteTimeSpan };
    private Process? _server;
    private Uri? _baseUri;

    /// <summary>The table in one PNG crop (base64), as the VLM writes it out.</summary>
    internal async Task<string> ReadAsync(string pngBase64, CancellationToken cancellationToken)
    {
        // Reads run one at a time, so two callers never start two servers or use a server that is
        // still starting.
        await _gate.WaitAsync(cancellationToken);
        try
        {
            var baseUri = await StartedAsync(cancellationToken);
            var body = new
            {
                model = TableVlmEscalation.Model,
                temperature = 0,
                messages = new object[]
                {
                    new
                    {
                        role = "user",
                        content = new object[]
                        {
                            new { type = "image_url", image_url = new { url = "data:image/png;base64," + pngBase64 } },
                            new { type = "text", text = "Table Recognition:" },
                        },
                    },
                },
            };
            using var response = await _http.PostAsJsonAsync(new Uri(baseUri, "v1/chat/completions"), body, cancellationToken);
            response.EnsureSuccessStatusCode();
            using var answer = JsonDocument.Parse(await response.Content.ReadAsStringAsync(cancellationToken));
            // The answer is the first choice's message text. A null content becomes an empty
            // string, and a missing property throws.
            return answer.RootElement.GetProperty("choices")[0].GetProperty("message").GetProperty("content").GetString() ?? "";
        }
        finally
        {
            _gate.Release();
        }
    }

    private async Task<Uri> StartedAsync(CancellationToken cancellationToken)
    {
        // A server is reused only while its process runs and its address is known; otherwise a new
        // one is started.
        if (_server is { HasExited: false } && _baseUri is not null) return _baseUri;
        // This releases the handle of a server that has exited before a new process replaces it.
        _server?.Dispose();
        var executable = Environment.GetEnvironmentVariable(TableVlmEscalation.ServerVariable) is { Length: > 0 } configured
            ? configured
            : ProvisionedPacks.LlamaCpu ?? throw new InvalidOperationException("No llama-server is installed for the table reader.");
        // The listener closes before the server binds the port, so the server gets the number the
        // OS just handed out.
        var port = FreeLoopbackPort();
        var start = new ProcessStartInfo(executable) { UseShellExecute = false, CreateNoWindow = true };
        foreach (var argument in new[]
                 {
                     "-m", Environment.GetEnvironmentVariable(TableVlmEscalation.ModelVariable)!,
                     "--mmproj", Environment.GetEnvironmentVariable(TableVlmEscalation.ProjectorVariable)!,
                     "--host", "127.0.0.1", "--port", port.ToString(System.Globalization.CultureInfo.InvariantCulture),
                 })
            start.ArgumentList.Add(argument);
        _server = Process.Start(start) ?? throw new InvalidOperationException("The table reader did not start.");
        _baseUri = new Uri($"http://127.0.0.1:{port}/");
        // The server answers its health check once the model is loaded.
        var clock = Stopwatch.StartNew();
        while (true)
        {
            cancellationToken.ThrowIfCancellationRequested();
            if (_server.HasExited) throw new InvalidOperationException("The table reader stopped while it started.");
            try
            {
                using var health = await _http.GetAsync(new Uri(_baseUri, "health"), cancellationToken);
                // Any other status, or a failed connection caught below, means the server is still
                // loading, so the loop waits and asks again.
                if (health.StatusCode == HttpStatusCode.OK) return _baseUri;
            }
            catch (HttpRequestException)
            {
            }
            if (clock.Elapsed > StartLimit) throw new TimeoutException("The table reader did not become ready.");
            await Task.Delay(TimeSpan.FromMilliseconds(500), cancellationToken);
        }
    }

    private static int FreeLoopbackPort()
    {
        using var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        return ((IPEndPoint)listener.LocalEndpoint).Port;
    }

    public void Dispose()
    {
        try
        {
            // The whole process tree is killed. A process that exits between the check and the
            // kill throws InvalidOperationException, which is ignored.
            if (_server is { HasExited: false } server) server.Kill(entireProcessTree: true);
        }
        catch (InvalidOperationException)
        {
        }
        _server?.Dispose();
        _http.Dispose();
        _gate.Dispose();
    }
}
