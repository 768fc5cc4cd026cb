/*
 * Checks one uploaded setup step before it is answered and returns it with the question built from
 * it. It rejects the raw body on size, then deserializes it with strict JSON options. It then
 * checks the envelope, the bounds on every step input and the evidence digest, in that order. The
 * digest is recomputed by serializing the deserialized step with the same options, so sender and
 * receiver must serialize a step identically. The result carries the request, a hash of the raw
 * body, the built question and its prompt length.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace ZaldaRen.DocumentEngine;

internal sealed record CloudSetupStepErrorResponse([property: JsonPropertyName("schema_version")] int SchemaVersion,
    [property: JsonPropertyName("error")] string Error, [property: JsonPropertyName("request_id")] string? RequestId = null,
    [property: JsonPropertyName("retry_after_seconds")] int? RetryAfterSeconds = null);
internal sealed record ValidatedCloudSetupStep(CloudSetupStepRequest Request, string RequestDigest, SetupQuestion Question, int Characters);
internal static class CloudSetupStepProtocol
{
    internal const int SchemaVersion = 1, MaximumBodyBytes = 1_000_000, MaximumTexts = 32, MaximumTextCharacters = 40_000, MaximumTotalCharacters = 240_000;
    internal const int MaximumNames = 200, MaximumNameCharacters = 200, MaximumPriorAnswerCharacters = 65_536, MaximumAliases = 64, MaximumAnswerCharacters = 65_536;

    internal const string ResponsePurpose = "zaldaren-v6-cloud-setup-step-response";
    /// <summary>
    /// Web defaults give camelCase names. A property the record does not map makes deserialization
    /// throw. Nulls are always written, so an absent value still appears in the bytes that
    /// EvidenceDigest hashes.
    /// </summary>
    internal static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web)
    {
        UnmappedMemberHandling = JsonUnmappedMemberHandling.Disallow,
        DefaultIgnoreCondition = JsonIgnoreCondition.Never
    };
    internal static byte[] Serialize(CloudSetupStepRequest request) => JsonSerializer.SerializeToUtf8Bytes(request, Json);
    internal static CloudSetupStepRequest Deserialize(byte[] body) => JsonSerializer.Deserialize<CloudSetupStepRequest>(body, Json) ?? throw new InvalidDataException("Empty setup step.");
    /// <summary>
    /// Gives 64 lowercase hex characters, which is the only form IsDigest accepts.
    /// </summary>
    internal static string Sha256(byte[] bytes) => Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant();
    internal static string EvidenceDigest(SetupStepRequest step) => Sha256(JsonSerializer.SerializeToUtf8Bytes(step, Json));
    internal static ValidatedCloudSetupStep Validate(byte[] body, string expectedReaderIdentityDigest)
    {
        // An empty body and one over 1,000,000 bytes are rejected before any parsing.
        if (body.Length is < 1 or > MaximumBodyBytes) throw new InvalidDataException("Setup step body is out of bounds.");
        var request = Deserialize(body);
        // The reader identity must equal the caller's value exactly; a null on either side fails
        // unless both are null.
        if (request.SchemaVersion != SchemaVersion || !IsId(request.RequestId) || !IsId(request.IdempotencyKey) || !IsDigest(request.EvidenceDigest) || request.EvidenceRevision < 1 || request.ExpectedReaderIdentityDigest != expectedReaderIdentityDigest || request.Step is null) throw new InvalidDataException("Setup step envelope is invalid.");
        var step = request.Step;
        var texts = step.Texts ?? [];
        if (!SetupQuestions.Steps.Contains(step.Step)) throw new InvalidDataException("Unknown setup step.");
        if (step.PageEvidence is not null) throw new InvalidDataException("Page evidence never leaves the computer.");
        // The null check inside Any runs first, so Sum never meets a null text. The total is
        // summed as long so many large texts cannot overflow int.
        if (texts.Count > MaximumTexts || texts.Any(text => text is null || text.Length > MaximumTextCharacters) || texts.Sum(text => (long)text.Length) > MaximumTotalCharacters) throw new InvalidDataException("Setup step evidence is out of bounds.");
        // On a nullable Length, "is > N" is false for null, so an absent DocumentType, FamilyId or
        // PriorAnswer passes. Attempt must lie in 0 to 2.
        if (new[] { step.Names ?? [], step.FamilyIds ?? [], step.RoleIds ?? [], step.Schema?.DocumentFields ?? [], step.Schema?.RepeatingTableColumns ?? [] }.Any(list => list.Count > MaximumNames || list.Any(name => name is null || name.Length > MaximumNameCharacters)) || step.DocumentType?.Length is > MaximumNameCharacters || step.FamilyId?.Length is > MaximumNameCharacters || step.PriorAnswer?.Length is > MaximumPriorAnswerCharacters || (step.Aliases?.Count ?? 0) > MaximumAliases || step.Attempt is < 0 or > 2) throw new InvalidDataException("Setup step inputs are out of bounds.");
        // A step altered after its digest was taken fails here, even though it passed every bound
        // above.
        if (EvidenceDigest(step) != request.EvidenceDigest) throw new InvalidDataException("Setup step evidence digest does not match.");
        var question = SetupQuestions.Build(step, false);
        // RequestDigest hashes the body bytes as received, not a re-serialization.
        return new ValidatedCloudSetupStep(request, Sha256(body), question, question.Prompt.Length);
    }
    /// <summary>
    /// "D" accepts only the 36-character hyphenated form without braces.
    /// </summary>
    internal static bool IsId(string? value) => Guid.TryParseExact(value, "D", out _);
    /// <summary>
    /// Uppercase hex is rejected, so a digest must be lowercase.
    /// </summary>
    internal static bool IsDigest(string? value) => value is { Length: 64 } && value.All(c => c is >= '0' and <= '9' or >= 'a' and <= 'f');
}
