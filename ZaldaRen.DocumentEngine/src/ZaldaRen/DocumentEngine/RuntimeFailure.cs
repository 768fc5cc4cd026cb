using System.Text.Json;

namespace ZaldaRen.DocumentEngine;

/// <summary>
/// What a runtime's <i>failure</i> body is willing to say about itself.
/// <para>
/// Parsing the body is <b>allowed</b>, replaying the request is not. Keeping the parse inside
/// the core means a caller that wants to branch on <i>why</i> a request failed never has to
/// parse the body itself; the body is looked at and forgotten.
/// </para>
/// <para>
/// Two tokens, and <i>only</i> from one shape: the OpenAI-compatible envelope,
/// <c>{ "error": { "type"? , "code"? } }</c>. <c>type</c> wins when it speaks, <c>code</c>
/// covers a gateway that words it the other way round.
/// </para>
/// <para>
/// What this cannot do, and so is never asked to, is carry a field's value back: nothing
/// below returns its input.
/// </para>
/// </summary>
static class RuntimeFailure
{
    /// <summary>
    /// The sentence one refused probe is allowed to say, naming which side failed — and
    /// nothing else. The token is re-classified as a log term, so even a body that parses
    /// cleanly but carries foreign bytes cannot push them into a verdict.
    /// </summary>
    internal static string Describe(int status, string body)
    {
        string? token = Token(body);
        return token is null
            ? $"HTTP {status} ({Size(body)})"
            : $"HTTP {status} ({token})";
    }

    /// <summary>
    /// The machine word a structured failure body carries inside
    /// <c>{ "error": { "type" | "code" } }</c> — <c>type</c> first, then <c>code</c> — when the
    /// value is a string or a number.
    /// <para>
    /// Every value passes <see cref="EngineLogTerm.Word"/>; one that comes back as
    /// <c>(none)</c> or <c>(unprintable)</c> is nothing, and the next key is tried.
    /// </para>
    /// </summary>
    static string? Token(string? body)
    {
        if (string.IsNullOrWhiteSpace(body))
        {
            return null;
        }

        try
        {
            using JsonDocument document = JsonDocument.Parse(body);
            if (document.RootElement.ValueKind != JsonValueKind.Object ||
                !document.RootElement.TryGetProperty("error", out JsonElement error) ||
                error.ValueKind != JsonValueKind.Object)
            {
                return null;
            }

            // "type" is the word a gateway chose to send; "code" is consulted only when
            // "type" is absent or says nothing printable.
            foreach (string key in new[] { "type", "code" })
            {
                if (error.TryGetProperty(key, out JsonElement value))
                {
                    string? raw = value.ValueKind switch
                    {
                        JsonValueKind.String => value.GetString(),
                        JsonValueKind.Number => value.ToString(),
                        _ => null,
                    };

                    if (!string.IsNullOrWhiteSpace(raw))
                    {
                        EngineLogTerm token = EngineLogTerm.Word(raw);
                        if (token.Text is not ("(none)" or "(unprintable)"))
                        {
                            return token.Text;
                        }
                    }
                }
            }

            return null;
        }
        catch (JsonException)
        {
            // Not JSON: falling through to the size form is the right answer.
            return null;
        }
    }

    /// <summary>
    /// The <i>requested</i> context and how much of it the <b>prompt alone</b> filled, off a
    /// context-overflow body — a value, not a verdict.
    /// <para>
    /// Returns <c>null</c> for anything whose error word is not
    /// <c>exceed_context_size_error</c>. Each of the two numbers is read on its own: one that is
    /// absent or not a positive integer comes back as <c>null</c> and is never echoed.
    /// </para>
    /// </summary>
    internal static (int? Requested, int? Prompt)? ContextOverflow(string body)
    {
        if (Token(body) != "exceed_context_size_error")
        {
            return null;
        }

        using JsonDocument document = JsonDocument.Parse(body);
        JsonElement error = document.RootElement.GetProperty("error");
        return (NumberOf(error, "n_ctx"), NumberOf(error, "n_prompt_tokens"));
    }

    /// <summary>Only a <b>positive Int32</b> is a number here — a count that is zero,
    /// negative, fractional, huge or a string is no count at all, and is carried forward as
    /// absence rather than as a fact.</summary>
    internal static int? NumberOf(JsonElement error, string name)
    {
        return error.TryGetProperty(name, out JsonElement value)
            && value.ValueKind == JsonValueKind.Number
            && value.TryGetInt32(out int count) && count > 0
            ? count
            : null;
    }

    static string Size(string? body)
        => string.IsNullOrEmpty(body) ? "empty body" : $"{body.Length:N0}-character body withheld";
}
