/*
 * Declares the builder, model and runtime contracts that implementations supply, plus one helper
 * that assembles chat-style message content from a prompt and PNG images.
 */
using System.Text.Json;

namespace ZaldaRen.CloudSemanticProtocol;

public interface ICloudSemanticProtocolBuilder
{
    CloudReaderIdentity DescribeIdentity(string containerSha256, string runtimeSha256);
    CloudSemanticExecutionPlan Build(CloudSemanticRequest request, CloudReaderIdentity readerIdentity);
}

public interface ICloudVisionSemanticProtocolBuilder : ICloudSemanticProtocolBuilder
{
    CloudVisionSemanticExecutionPlan BuildVision(
        CloudVisionSemanticRequest request,
        CloudVisionSemanticReaderIdentity readerIdentity);
}

public interface ICloudSemanticModelContract
{
    int ContextTokensPerSlot { get; }
    byte[] SerializeModelRequest(
        CloudSemanticExecutionPlan plan,
        IEnumerable<(string MediaType, string Base64)> images);
    void ValidateModelAnswer(string content, JsonElement responseFormat);
}

public interface ICloudSemanticRuntimeContract
{
    string RuntimeKind { get; }
    IReadOnlyDictionary<string, string> ModelFiles { get; }
}

public static class SemanticModelMessageContent
{
    /// <summary>
    /// Returns one entry per image, in input order, as a data URL, followed by the text prompt as
    /// the last entry; with no images the list holds only the text entry. The media type check
    /// ignores case but the URL keeps the caller's spelling, so IMAGE/PNG passes and is written as
    /// given. A bad image throws before anything is returned.
    /// </summary>
    public static IReadOnlyList<object> Create(
        string prompt,
        IEnumerable<(string MediaType, string Base64)> images)
    {
        if (string.IsNullOrWhiteSpace(prompt))
            throw new ArgumentException("A semantic prompt is required.", nameof(prompt));
        ArgumentNullException.ThrowIfNull(images);
        var content = new List<object>();
        foreach (var image in images)
        {
            if (!string.Equals(image.MediaType, "image/png", StringComparison.OrdinalIgnoreCase) ||
                string.IsNullOrWhiteSpace(image.Base64))
            {
                throw new ArgumentException("Semantic images must be nonempty PNG content.", nameof(images));
            }
            content.Add(new
            {
                type = "image_url",
                image_url = new { url = "data:" + image.MediaType + ";base64," + image.Base64 }
            });
        }
        content.Add(new { type = "text", text = prompt });
        return content;
    }
}
