using System.Collections.Generic;
using System.Linq;
using System.Text.Json;

namespace ZaldaRen.DocumentEngine;

/// <summary>
/// Serialization of a semantic reading request for the local reading surface.
///
/// The Granite reading channel is produced by the reader library, while a local model
/// speaks the OpenAI-compatible contract directly.
/// Validation runs first, so every surface fails the same way for the same
/// malformed request.
/// </summary>
internal static class LocalHeavySemanticProtocol
{
    internal static string Serialize(
        HeavySemanticRequest request, JsonSerializerOptions json, int? localOutputCap = null, bool cachePrompt = false)
    {
        // Runs before choosing the surface, so a bad request fails the same way on both.
        request.Validate();
        if (request.UseGraniteReader)
            return ZaldaRen.SemanticReader.GraniteModelTransport.Serialize(
                request.Prompt, request.ResponseFormat,
                request.Images.Select(image => (image.MediaType, image.Base64Data)),
                System.Math.Min(request.MaxOutputTokens, localOutputCap ?? int.MaxValue), json, cachePrompt);
        // The cloud-safe input is the one structured question from which this reader prompt,
        // its exact chat template and its output schema are compiled - everything this body
        // says about the document is therefore shared with the streamed document question.
        var shared = request.CloudSafeInput ?? request.VisionQuestion;
        // With a shared question the compiled plan supplies prompt, sampling, limit and format;
        // without one, each falls back to the request's own value.
        var plan = shared == null ? null : SharedSemanticReader.Build(request.Operation, shared, false, false);
        return JsonSerializer.Serialize(new Dictionary<string, object>
        {
            ["model"] = "zaldaren-local",
            ["messages"] = new[]
            {
                new
                {
                    role = "user",
                    content = ZaldaRen.CloudSemanticProtocol.SemanticModelMessageContent.Create(
                        plan?.Prompt ?? request.Prompt,
                        request.Images.Select(image => (image.MediaType, image.Base64Data)))
                }
            },
            ["temperature"] = plan?.Temperature ?? request.Temperature,
            ["seed"] = plan?.Seed ?? request.Seed,
            ["max_tokens"] = System.Math.Min(plan?.MaximumOutputTokens ?? request.MaxOutputTokens, localOutputCap ?? int.MaxValue),
            // Output shape the local server enforces while decoding.
            ["response_format"] = plan?.ResponseFormat ?? request.ResponseFormat,
            // Declare the intended instruction state in every request: reasoning is off.
            ["chat_template_kwargs"] = new { enable_thinking = false },
            // Lets the server reuse a cached prompt prefix; reuse requires byte-identical
            // serialized request JSON.
            ["cache_prompt"] = request.CachePrompt
        }, json);
    }
}
