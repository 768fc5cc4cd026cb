/*
 * Records chat-completion responses on disk, keyed by a SHA-256 of the model identity and the
 * request body, and replays them later. Wrap installs the handler only when the environment
 * variable names a directory; otherwise it returns the inner handler unchanged. SendAsync passes
 * through anything that is not a POST to a chat/completions URI. On a hit it returns the stored
 * text; on a miss it forwards the request, stores a successful answer and returns a rebuilt
 * response.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace ZaldaRen.DocumentEngine;

/// <summary>
/// The reader's cache tier: chat completions serve by a hash of the model identity and the request body, so a
/// rerun or a repeated document answers offline.
/// </summary>
internal sealed class ReaderResponseCache : DelegatingHandler
{
    internal const string DirectoryVariable = "ZALDAREN_READER_RESPONSE_CACHE";

    private readonly string _directory;
    private readonly string _modelIdentity;

    /// <summary>
    /// Process-wide counters shared by every instance, updated with Interlocked so concurrent
    /// requests do not lose counts.
    /// </summary>
    internal static long Hits;
    internal static long Misses;

    private ReaderResponseCache(string directory, string modelIdentity, HttpMessageHandler inner) : base(inner)
    {
        _directory = directory;
        _modelIdentity = modelIdentity;
    }

    internal static HttpMessageHandler Wrap(HttpMessageHandler inner, string modelIdentity)
    {
        var directory = Environment.GetEnvironmentVariable(DirectoryVariable);
        if (string.IsNullOrWhiteSpace(directory))
        {
            return inner;
        }

        Directory.CreateDirectory(directory);
        return new ReaderResponseCache(Path.GetFullPath(directory), modelIdentity, inner);
    }

    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
    {
        if (request.Method != HttpMethod.Post || request.Content is null
            || request.RequestUri is null || !request.RequestUri.OriginalString.EndsWith("chat/completions", StringComparison.Ordinal))
        {
            return await base.SendAsync(request, cancellationToken);
        }

        // Reading the body consumes the content, which is why a replayable copy is attached before
        // forwarding.
        var body = await request.Content.ReadAsByteArrayAsync(cancellationToken);
        var key = Key(body);
        // The first two hex characters of the key shard the files, so key "3fa9…" lands in
        // "3f/3fa9….json".
        var path = Path.Combine(_directory, key[..2], key + ".json");
        if (File.Exists(path))
        {
            Interlocked.Increment(ref Hits);
            var recorded = await File.ReadAllTextAsync(path, cancellationToken);
            // A hit always answers 200, because only successful responses are ever written.
            return new HttpResponseMessage(HttpStatusCode.OK) { Content = new StringContent(recorded, Encoding.UTF8, MediaTypeOf(recorded)), RequestMessage = request };
        }

        Interlocked.Increment(ref Misses);
        if (Environment.GetEnvironmentVariable("ZALDAREN_READER_RESPONSE_CACHE_DEBUG") == "1")
        {
            // Runs of 200 or more base64-alphabet characters are replaced by 16 hex characters of
            // their hash, which keeps miss dumps small and comparable.
            var redacted = Regex.Replace(Encoding.UTF8.GetString(body), "[A-Za-z0-9+/=]{200,}", match => "IMG:" + Convert.ToHexString(SHA256.HashData(Encoding.ASCII.GetBytes(match.Value))).Substring(0, 16));
            Directory.CreateDirectory(Path.Combine(_directory, "misses"));
            await File.WriteAllTextAsync(Path.Combine(_directory, "misses", key + ".txt"), redacted, cancellationToken);
        }

        var replay = new ByteArrayContent(body);
        foreach (var header in request.Content.Headers)
        {
            replay.Headers.TryAddWithoutValidation(header.Key, header.Value);
        }

        request.Content = replay;
        var response = await base.SendAsync(request, cancellationToken);
        // Failures are returned uncached, so the next identical request reaches the server again.
        if (!response.IsSuccessStatusCode)
        {
            return response;
        }

        var answer = await response.Content.ReadAsStringAsync(cancellationToken);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        // Writing to a uniquely named temporary file and then moving it keeps readers from seeing
        // a partial file; if two writers race on the same key, the last move wins.
        var temporary = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        await File.WriteAllTextAsync(temporary, answer, cancellationToken);
        File.Move(temporary, path, overwrite: true);
        // Only the status and the body carry over into the new response, and the original response
        // is disposed.
        var replayed = new HttpResponseMessage(response.StatusCode)
        {
            Content = new StringContent(answer, Encoding.UTF8, MediaTypeOf(answer)),
            RequestMessage = request
        };
        response.Dispose();
        return replayed;
    }

    internal static string MediaTypeOf(string recorded)
    {
        // Recorded server-sent-event streams begin with "data:", so they replay as
        // text/event-stream.
        return recorded.TrimStart().AsSpan().StartsWith("data:".AsSpan(), StringComparison.Ordinal)
            ? "text/event-stream"
            : "application/json";
    }

    private string Key(byte[] body)
    {
        using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        hash.AppendData(Encoding.UTF8.GetBytes(_modelIdentity));
        // The zero byte separates identity from body, so identity "ab" with body "c" hashes
        // differently from identity "a" with body "bc".
        hash.AppendData([0]);
        hash.AppendData(body);
        return Convert.ToHexString(hash.GetHashAndReset()).ToLowerInvariant();
    }
}
