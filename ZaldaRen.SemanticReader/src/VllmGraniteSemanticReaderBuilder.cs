/*
 * Pins a vLLM-served Granite reader to one checkpoint and runtime, and reuses the Granite builder
 * for request planning, serialization and answer checks. CreateIdentity derives the expected
 * identity from the Granite unified identity by overriding the model, runtime, prompt, grammar and
 * flag digests. Build accepts only that exact identity, runs the Granite builder under the Granite
 * identity, swaps in a survey prompt for single-page surveys and stamps the vLLM identity back
 * onto the plan. BuildVision adds page-evidence checks and hands the semantic half to Build.
 */
using ZaldaRen.CloudSemanticProtocol;
using System.Security.Cryptography;
using System.Text;

namespace ZaldaRen.SemanticReader;

/// <summary>Exact checkpoint, runtime, grammar, and request identity.</summary>
public sealed class VllmGraniteSemanticReaderBuilder : ICloudVisionSemanticProtocolBuilder
{
	public const string CheckpointRevision = "37d591f06319e8f1638b5adcf58bdf50e0f84f7a";

	/// <summary>
	/// Sorted with ordinal comparison, so enumeration order, and with it ModelSha256, does not
	/// depend on the order in which entries are written.
	/// </summary>
	public static readonly IReadOnlyDictionary<string, string> CheckpointFiles =
		new System.Collections.ObjectModel.ReadOnlyDictionary<string, string>(new SortedDictionary<string, string>(StringComparer.Ordinal)
		{
			["model-00001-of-00002.safetensors"] = "7a95dbcc82b1fbd146edb9c08011d7ca0a1862f689621197b80bc837c1ca3e34",
			["model-00002-of-00002.safetensors"] = "71d866cf0f20a5d487e17d7c6b839939d6ce126d8a0d175abb34c55131ccd156",
			["config.json"] = "dcff6e9ba19e2b718fcc2a218a008939e5d96e6fdd4f4ca67828b892db43ceaa",
			["generation_config.json"] = "4251329c35bf98284052856a4fd3cc8eaa232bd602889e5894a5b5d783e52427",
			["model.safetensors.index.json"] = "dd4a828f7b7e3136e02e9246c2a79f633066349b698c2d78fbfb9ffdbacb3351",
			["preprocessor_config.json"] = "91736aff355de02740a81aa43a80a32f121f25a717b86f674eec9b10426b1630",
			["processor_config.json"] = "f87304082506a6a78c24b3bf768639b5db82cde163f313381e6f33e26d9db392",
			["special_tokens_map.json"] = "c08676c49fd7969a3130f72be6d4bf34da66aa484a6e21dffe359893a1bd5f2e",
			["tokenizer.json"] = "b7b5b22bd61cf2f0b6c69e6126d7cd1ded26359bf07fad9941cb7fe24dc850f0",
			["tokenizer_config.json"] = "af7b915e3ad5c2809f7b70b734fc6b0ec333caed848a3a72de53420f3f5fe004",
			["vocab.json"] = "f7f4bb89b3829ee4899632752f10eea18d359714625104140b37638c22b8e73b",
			["chat_template.jinja"] = "7047d55e44c123cb57d9939fce61a7592dc286c1f3c8b64186219cf795ffa185",
			["merges.txt"] = "b6fe424e334903f7fb84d3a106d9730455f4744b9fe3c21ee136d97a00e72502",
			["configuration.py"] = "ef3e97557d38b92c47f976588a84af854bd4b8318676a0983802398ac72f8bfc",
			["downsampling.py"] = "556c955476d5b84d557c1cf6ede7bed322e0420f3df86c8baf8e0083a9d8d058",
			["modeling.py"] = "f13023583433adaf771e5a10675a1dc4244b46b5bce5d9165b91669d23c3b144",
			["processing.py"] = "4512b42a868c469aea9869457b55432e13223f5eb22f293a0ca61f598356aa9d",
		});
	/// <summary>
	/// Hashes one line per file (digest, two spaces, name, newline) in key order; this initializer
	/// relies on CheckpointFiles being declared above it, since static fields initialize in textual
	/// order.
	/// </summary>
	public static readonly string ModelSha256 = Digest(string.Concat(CheckpointFiles.Select(file => $"{file.Value}  {file.Key}\n")));
	public string RuntimeKind => Runtime;
	public IReadOnlyDictionary<string, string> ModelFiles => CheckpointFiles;
	/// <summary>
	/// Matches the context value recorded in the answer-shaping flags in CreateIdentity.
	/// </summary>
	public int ContextTokensPerSlot => 16384;
	public const string SurveyNamingInstruction = "Name the kind of document shown below. documentType must be a familiar document category or an official form name/number, not a generic word such as Form or Document. Ignore the issuer, recipient, company, person, reference number, slogan and product names when naming the type. documentSubtype is only a genuinely narrower kind of document or standardized form; return null if there is no such subtype. Never use a vendor or document identifier as a subtype.";
	public const string Runtime = "vllm-0.29.0-fp8";

	public static CloudReaderIdentity CreateIdentity(string containerSha256, string runtimeSha256)
	{
		var grammar = GraniteSemanticReaderBuilder.CreateUnifiedIdentity(containerSha256, runtimeSha256);
		return grammar with
		{
			ModelSha256 = ModelSha256,
			Quantization = "FP8-dynamic",
			RuntimeId = Runtime,
			PromptId = "cpv6-vllm-document-category-survey-v2",
			PromptSha256 = Digest(grammar.PromptSha256
				+ "|single-document-survey|"
				+ "Name the kind of document shown below. documentType must be a familiar document category or an official form name/number, not a generic word such as Form or Document. Ignore the issuer, recipient, company, person, reference number, slogan and product names when naming the type. documentSubtype is only a genuinely narrower kind of document or standardized form; return null if there is no such subtype. Never use a vendor or document identifier as a subtype."),
			GrammarId = "granite-vllm-compact-json-validated-unique-v3",
			GrammarSha256 = Digest("granite-vllm-compact-json-validated-unique-v3"),
			AnswerShapingFlagsSha256 = Digest(grammar.AnswerShapingFlagsSha256 +
				"|vllm-0.29.0|transformers-5.16.1|torch-2.13.0|fp8-dynamic|bf16|strict-json-schema" +
				"|context=16384|max-seqs=32|gpu-memory=0.90|image-limit=4" +
				"|structured-backend=xgrammar|disable-any-whitespace=true")
		};
	}

	public CloudReaderIdentity DescribeIdentity(string containerSha256, string runtimeSha256)
		=> CreateIdentity(containerSha256, runtimeSha256);

	public CloudSemanticExecutionPlan Build(
		CloudSemanticRequest request,
		CloudReaderIdentity identity)
	{
		// Value equality against the recomputed identity rejects any differing field, not only the
		// two hashes passed in.
		if (identity != CreateIdentity(identity.ContainerSha256, identity.RuntimeSha256))
		{
			throw new CloudProtocolException("reader_identity_mismatch");
		}
		var digest = CloudReaderIdentityDigest.Compute(identity);
		var bounds = new CloudSemanticProtocolBounds(32, 750000, 10000, 128000);
		ProtocolValidation.Validate(request, bounds, digest);
		var grammarIdentity = GraniteSemanticReaderBuilder.CreateUnifiedIdentity(
			identity.ContainerSha256,
			identity.RuntimeSha256);
		// The inner builder works under the Granite identity, so the request's expected digest is
		// replaced with that identity's digest before delegating.
		var plan = new GraniteSemanticReaderBuilder().Build(request with
		{
			ExpectedReaderIdentityDigest = CloudReaderIdentityDigest.Compute(grammarIdentity),
		}, grammarIdentity);
		// Only a one-page survey gets the custom prompt; multi-page surveys and other variants
		// keep the Granite prompt. OCR line endings are normalized to \n between fixed document
		// markers.
		if (request.Input.Focus.ReaderVariant == CloudSemanticReaderVariant.DocumentTypeSurvey
			&& request.Input.Pages.Count == 1)
		{
			var surveyPrompt = SurveyNamingInstruction
				+ "\n\n--- DOCUMENT 1 ---\n"
				+ request.Input.Pages[0].OcrText.ReplaceLineEndings("\n")
				+ "\n--- END DOCUMENT 1 ---";
			if (request.Input.Focus.Attempt == 2)
			{
				// This targeted retry keeps the same evidence and identity but
				// asks for a complete answer.
				surveyPrompt += "\nThe previous response was malformed or truncated. Return complete valid JSON and keep every evidenceText as short as possible.";
			}
			plan = plan with { Prompt = surveyPrompt };
		}
		// Overwrites whatever identity the inner plan carries with the vLLM identity and its
		// digest.
		return plan with
		{
			ReaderIdentity = identity,
			ReaderIdentityDigest = digest
		};
	}

	public CloudVisionSemanticExecutionPlan BuildVision(
		CloudVisionSemanticRequest request,
		CloudVisionSemanticReaderIdentity identity)
	{
		var validated = CloudVisionSemanticProtocol.Validate(
			request,
			identity,
			new CloudSemanticProtocolBounds(32, 750000, 10000, 128000),
			new CloudPageEvidenceBounds(
				8,
				16 * 1024 * 1024,
				4 * 1024 * 1024,
				50 * 1000 * 1000,
				20 * 1000 * 1000,
				500000,
				50000,
				32000,
				16 * 1024 * 1024));
		// Checked after protocol validation: the projector hash must equal the combined checkpoint
		// digest, and the image token settings must have exactly these values.
		if (identity.ProjectorSha256 != ModelSha256
			|| identity.ImageMinTokens != 1024
			|| identity.ImageMaxTokens != 0)
		{
			throw new CloudProtocolException("reader_identity_mismatch");
		}
		// The semantic half goes through Build, so its reader identity faces the same exact-match
		// check.
		return new CloudVisionSemanticExecutionPlan(
			Build(request.Semantic, identity.SemanticReader),
			request.Regions.ToArray(),
			validated.RequestDigest,
			CloudVisionSemanticProtocol.ReaderDigest(identity));
	}

	public byte[] SerializeModelRequest(
		CloudSemanticExecutionPlan plan,
		IEnumerable<(string MediaType, string Base64)> images)
		=> new GraniteSemanticReaderBuilder().SerializeModelRequest(plan, images);

	/// <summary>
	/// Runs the Granite answer check first, then passes the parsed root and the schema to
	/// VllmUniqueArrayValidation; the schema is read from a "schema" property when present,
	/// otherwise the whole format is used.
	/// </summary>
	public void ValidateModelAnswer(string content, System.Text.Json.JsonElement responseFormat)
	{
		GraniteModelTransport.ValidateAnswer(content, responseFormat);
		using var document = System.Text.Json.JsonDocument.Parse(content);
		var schema = responseFormat.TryGetProperty("schema", out var embedded)
			? embedded : responseFormat;
		VllmUniqueArrayValidation.Validate(document.RootElement, schema);
	}

	/// <summary>
	/// Lowercase hex of the SHA-256 of the UTF-8 bytes, always 64 characters.
	/// </summary>
	private static string Digest(string value)
		=> Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(value))).ToLowerInvariant();
}
