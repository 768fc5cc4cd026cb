using System.Collections.Concurrent;
using System.Text.Json;

namespace ZaldaRen.DocumentEngine;

/// <summary>
/// Warms the heavy reader's server cache with a page image before a member's real request, so the real request
/// can reuse the image's cached chunks instead of tokenizing the same bytes again.
/// 
/// The warming request sends the visit's header (everything before the member's payload) followed by a few
/// meaningless pad words, with the page image, a one-token decode and prompt caching on, into the given slot.
/// The pad defeats exact token matching, so the real tokenization has to continue past the warmed text and find
/// the image at whatever offset it really lands at.
/// 
/// Off by default. Turn it on with <c>ZALDAREN_LAB_READER_IMAGE_ONCE=1</c>.
/// </summary>
internal static class ReaderImageOnce
{
    internal const string Switch = "ZALDAREN_LAB_READER_IMAGE_ONCE";

    /// <summary>Meaningless words that sit between the header and the image, so the real tokenization cannot
    /// match the warmed one past the header's text.</summary>
    internal const string PadTokens = " z z z z";

    /// <summary>A marker that cannot occur in real prompts. It only exists so the rendered template can be split
    /// at it, leaving the header before it.</summary>
    private const string QuestionMarker = "QQQZALDARENQQQ";

    /// <summary>Held warm state per generation and slot: the key each one was last warmed with.</summary>
    private static readonly ConcurrentDictionary<(long Generation, int Slot), string> Held = new();

    /// <summary>The header each validated template shares, remembered by generation.</summary>
    private static readonly ConcurrentDictionary<long, string> Heads = new();

    /// <summary>
    /// Only the exact value "1" after trimming enables this. Values like "true" or "yes" leave it
    /// off.
    /// </summary>
    internal static bool On
        => string.Equals(Environment.GetEnvironmentVariable(Switch)?.Trim(), "1",
            StringComparison.Ordinal);

    /// <summary>
    /// Whether to warm this image: first time for this generation and slot, or the key it was warmed with has
    /// changed.
    /// </summary>
    internal static bool NeedsPrime(long generation, int slot, string key) =>
        !Held.TryGetValue((generation, slot), out var warmedKey) || key != warmedKey;

    /// <summary>Records the key this generation and slot were warmed with.</summary>
    internal static void Holds(long generation, int slot, string key)
        => Held[(generation, slot)] = key;

    /// <summary>Forgets what a generation and slot last recorded.</summary>
    internal static void Forget(long generation, int slot)
        => Held.TryRemove((generation, slot), out _);

    /// <summary>
    /// The chat request whose rendered prompt yields the header: a placeholder page image followed by the marker
    /// as its only text.
    /// </summary>
    internal static string TemplateBody()
        => JsonSerializer.Serialize(new
        {
            messages = new object[]
            {
                new
                {
                    // The placeholder image only has to make the template render an image slot, so
                    // its content does not matter.
                    role = "user",
                    content = new object[]
                    {
                        new { type = "image_url", image_url = new { url = "data:image/png;base64,AA==" } },
                        new { type = "text", text = QuestionMarker },
                    },
                },
            },
        });

    /// <summary>The header of a rendered template: the prompt text before the marker. Null when the answer has no
    /// prompt, or the marker is missing or comes first.</summary>
    internal static string HeadFrom(string answer)
    {
        // The answer must be valid JSON, otherwise Parse throws instead of returning null.
        using var body = JsonDocument.Parse(answer);
        // A prompt that is JSON null, or a missing prompt, yields null. A non-string prompt throws
        // in GetString.
        if (!body.RootElement.TryGetProperty("prompt", out var prompt) || prompt.GetString() is not { } text)
            return null;
        var marker = text.IndexOf(QuestionMarker, StringComparison.Ordinal);
        // The test is greater than 0, so a marker at index 0 gives null as well as a missing one,
        // because an empty header has nothing to warm.
        return marker > 0 ? text[..marker] : null;
    }

    internal static string CachedHead(long generation)
        => Heads.TryGetValue(generation, out var head) ? head : null;

    internal static void RememberHead(long generation, string head)
        => Heads[generation] = head;

    /// <summary>
    /// The warming request: the header plus the pad words as prompt, the page image as multimodal data, one
    /// predicted token on the given slot, with prompt caching on.
    /// </summary>
    internal static string PrimeBody(string head, string base64Image, int slot)
    {
        // The pad follows the header so the warmed prompt diverges right after the header text.
        var payload = head + PadTokens;
        // The capacity is sized to the image plus the header, and 160 characters covers the fixed
        // JSON around them.
        var body = new System.Text.StringBuilder(base64Image.Length + head.Length + 160);
        // Invariant culture keeps the slot number in plain ASCII digits whatever the process
        // locale is.
        body.Append("{\"id_slot\":").Append(slot.ToString(System.Globalization.CultureInfo.InvariantCulture))
            .Append(",\"n_predict\":1,\"cache_prompt\":true,\"temperature\":0,\"prompt\":{\"prompt_string\":")
            .Append(JsonSerializer.Serialize(payload))
            .Append(",\"multimodal_data\":[\"").Append(base64Image).Append("\"]}}");
        return body.ToString();
    }

    /// <summary>
    /// The server switches this shape needs under the experiment flag.
    /// </summary>
    internal static readonly string[] ServerArguments = { "--checkpoint-min-step", "0" };
}
