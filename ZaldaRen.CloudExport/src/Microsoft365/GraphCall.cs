namespace ZaldaRen.CloudExport.Microsoft365;

/// <summary>What one call to Microsoft 365 asks.</summary>
/// <remarks>
/// <see cref="Bearer"/> is absent on a download, because the url an answer hands back is signed and
/// the token must not follow it onto another host.
/// </remarks>
/// <param name="Url">Where the call goes, absolute.</param>
/// <param name="Content">A new one per attempt; an <see cref="HttpContent"/> cannot be sent twice.</param>
/// <param name="Accept">The non-success answers the caller judges itself, by status.</param>
public sealed record GraphCall(
    HttpMethod Method,
    Uri Url,
    string Bearer,
    Func<HttpContent> Content = null,
    IReadOnlyList<int> Accept = null)
{
    /// <summary>Headers beyond authorization, e.g. a telemetry content type.</summary>
    public IReadOnlyDictionary<string, string> Headers { get; init; }
}
