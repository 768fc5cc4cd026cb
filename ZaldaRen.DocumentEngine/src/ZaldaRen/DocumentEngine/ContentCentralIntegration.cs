/*
 * Turns Content Central client failures into a category, a short operator message and a bounded
 * technical-detail text. Describe walks the exception chain through Classify, picks the wording
 * and builds the detail with TechnicalDetail. ToOperatorException wraps the result in a
 * TimeoutException or InvalidDataException and stores the three parts in its Data, so a later
 * Describe, Classify or TryGetDescription reuses them instead of rebuilding them. Clean and
 * SafeLine bound the length of every text, turn characters that ContentCentralRemoteText.IsSafe
 * rejects into spaces, and mask key-shaped substrings.
 */
using System.Text;
using System.Text.RegularExpressions;

namespace ZaldaRen.DocumentEngine;

/// <summary>One-screen binding evidence from server preflight and the redacted integration status.</summary>
internal sealed record ContentCentralPreflightProof(
	string BindingId,
	int BindingRevision,
	string ConnectionId,
	string ServerInstanceId,
	string DeliverySchemaRevision,
	long MaximumUploadBytes,
	IReadOnlyDictionary<string, string> BlockedDocumentTypes);

/// <summary>One exact screen message and optional redacted troubleshooting detail.</summary>
internal sealed record ContentCentralFailureDescription(
	string Category,
	string Message,
	string Detail);

/// <summary>Turns raw client failures into bounded operator wording and one exact status-screen message.</summary>
internal static partial class ContentCentralFailure
{
	/// <summary>
	/// ToOperatorMessage puts this between the message and the detail; it is left out when the
	/// detail is empty.
	/// </summary>
	public const string TechnicalDetailsMarker = "\n\nTechnical details:\n";
	public const int MaximumDetailLength = 400;
	public const int MaximumMessageLength = 600;
	private const int MaximumHostLength = 120;
	private const int MaximumChainDepth = 8;
	/// <summary>
	/// TryGetDescription recognises a described exception only when all three Data entries under
	/// these keys are strings.
	/// </summary>
	private const string CategoryKey = "ZaldaRen.ContentCentralFailure.Category";
	private const string MessageKey = "ZaldaRen.ContentCentralFailure.Message";
	private const string DetailKey = "ZaldaRen.ContentCentralFailure.Detail";
	public const string Unreachable = "unreachable";
	public const string Certificate = "certificate";
	public const string KeyRefused = "key-refused";
	public const string Timeout = "timeout";
	public const string Other = "other";
	public const string KeyRefusedMessage = "Content Central didn't accept this key. Copy a new connection key from Content Central and try again.";
	public const string TimeoutMessage = "Content Central didn't answer in time. Check the address and try again.";
	public const string ScopeMessage = "This Content Central connection is missing a permission ZaldaRen needs. Ask whoever manages Content Central to grant it, then check the connection again.";
	public const string ServerErrorMessage = "Content Central ran into a problem on its side and couldn't finish. Try again in a moment. If it keeps happening, ask whoever manages Content Central to check its log for the request in Technical details.";
	private const string GenericMessage = "Content Central could not complete the request.";

	public static string UnreachableMessage(string? host)
	{
		return "Can't reach Content Central. Check the address, and that this computer can reach "
			+ HostText(host) + " on your network.";
	}

	public static string CertificateMessage(string? host)
	{
		return "This computer doesn't trust Content Central's security certificate. Ask whoever manages Content Central to install a valid certificate for "
			+ HostText(host) + ", then try again.";
	}

	/// <summary>
	/// Gives null for relative or unparsable addresses, which HostText later turns into "the
	/// server".
	/// </summary>
	public static string? HostOf(string? baseUrl)
	{
		return Uri.TryCreate(baseUrl, UriKind.Absolute, out var uri) && !string.IsNullOrWhiteSpace(uri.Host)
			? uri.Host
			: null;
	}

	public static ContentCentralFailureDescription Describe(Exception error, string? host)
	{
		ArgumentNullException.ThrowIfNull(error);
		// A description stored by ToOperatorException is returned as-is, so wrapping again never
		// changes the wording.
		if (TryGetDescription(error) is { } carried)
		{
			return carried;
		}
		var category = Classify(error, out var api);
		// For any other exception, including TimeoutException and InvalidDataException, its own
		// cleaned message is shown, and the detail starts at its inner exception, since the outer
		// message is already the message.
		var plain = !IsRawTransport(error) && error is not ContentCentralApiException;
		string message;
		if (plain)
		{
			message = Clean(error.Message, MaximumMessageLength);
		}
		else
		{
			// The category is checked first; only Other reaches the API cases, where a 403 with
			// the scope code beats a 5xx, and a 5xx beats the API's own message.
			message = category switch
			{
				Unreachable => UnreachableMessage(host),
				Certificate => CertificateMessage(host),
				KeyRefused => KeyRefusedMessage,
				Timeout => TimeoutMessage,
				_ when api?.StatusCode == System.Net.HttpStatusCode.Forbidden
					&& api.Code == "integration_scope_required" => ScopeMessage,
				_ when api is not null && (int)api.StatusCode >= 500 => ServerErrorMessage,
				_ when api is not null => Clean(api.Message, MaximumMessageLength),
				_ => GenericMessage,
			};
		}
		// Cleaning can reduce a message to nothing, for example one made only of rejected
		// characters.
		if (string.IsNullOrWhiteSpace(message))
		{
			message = GenericMessage;
		}
		return new ContentCentralFailureDescription(
			category,
			message,
			TechnicalDetail(plain ? error.InnerException : error));
	}

	public static string ToOperatorMessage(ContentCentralFailureDescription description)
	{
		return string.IsNullOrEmpty(description.Detail)
			? description.Message
			: description.Message + TechnicalDetailsMarker + description.Detail;
	}

	/// <summary>An already-described failure is returned unchanged; anything still carrying technical
	/// detail is replaced with one structured error carrying the same operator text plus the description.
	/// Timeouts and cancellations become timeout exceptions; raw transport failures, API errors and
	/// invalid data become invalid-data exceptions; any other failure is returned unchanged.</summary>
	public static Exception ToOperatorException(Exception error, string? host)
	{
		ArgumentNullException.ThrowIfNull(error);
		if (TryGetDescription(error) is not null)
		{
			return error;
		}
		var description = Describe(error, host);
		// With no detail there is nothing to split off, so the caller keeps the original
		// exception.
		if (string.IsNullOrEmpty(description.Detail))
		{
			return error;
		}
		// Timeouts and cancellations become TimeoutException; raw transport, API and invalid-data
		// errors become InvalidDataException; any other type is returned as it was.
		var replacement = error is TimeoutException or OperationCanceledException
			? new TimeoutException(ToOperatorMessage(description), error)
			: error is InvalidDataException or ContentCentralApiException || IsRawTransport(error)
				? (Exception)new InvalidDataException(ToOperatorMessage(description), error)
				: null;
		if (replacement is null)
		{
			return error;
		}
		// Stamping the description here lets Classify and TechnicalDetail stop at this exception
		// when it turns up inside another error's chain.
		replacement.Data[CategoryKey] = description.Category;
		replacement.Data[MessageKey] = description.Message;
		replacement.Data[DetailKey] = description.Detail;
		return replacement;
	}

	public static ContentCentralFailureDescription? TryGetDescription(Exception error)
	{
		return error.Data[CategoryKey] is string category
			&& error.Data[MessageKey] is string message
			&& error.Data[DetailKey] is string detail
			? new ContentCentralFailureDescription(category, message, detail)
			: null;
	}

	/// <summary>
	/// Walks at most eight links. A stored description, an API error or a certificate failure ends
	/// the search at once; transport and timeout errors only set a fallback (the first one found
	/// wins) and the walk goes deeper, so an HttpRequestException wrapping an
	/// AuthenticationException gives Certificate rather than Unreachable.
	/// </summary>
	private static string Classify(Exception error, out ContentCentralApiException? api)
	{
		api = null;
		string? fallback = null;
		var depth = 0;
		for (var cursor = error; cursor is not null && depth < MaximumChainDepth; cursor = cursor.InnerException, depth++)
		{
			if (TryGetDescription(cursor) is { } carried)
			{
				return carried.Category;
			}
			if (cursor is ContentCentralApiException carriedApi)
			{
				api = carriedApi;
				// A 401 or one of the key codes means the key was refused; other API errors stay
				// Other and Describe's switch picks their wording.
				var refused = carriedApi.StatusCode == System.Net.HttpStatusCode.Unauthorized
					|| carriedApi.Code is "integration_key_invalid" or "integration_key_revoked" or "integration_key_expired";
				return refused ? KeyRefused : Other;
			}
			if (cursor is System.Security.Authentication.AuthenticationException
				|| cursor is System.Net.Http.HttpRequestException { HttpRequestError: System.Net.Http.HttpRequestError.SecureConnectionError })
			{
				return Certificate;
			}
			if (cursor is System.Net.Http.HttpRequestException or System.Net.Http.HttpIOException or System.Net.Sockets.SocketException or System.Net.WebException)
			{
				fallback ??= Unreachable;
				continue;
			}
			if (cursor is TimeoutException or OperationCanceledException)
			{
				fallback ??= Timeout;
			}
		}
		return fallback ?? Other;
	}

	private static bool IsRawTransport(Exception error)
	{
		// TimeoutException is not in this set, so Describe shows its own message instead of
		// TimeoutMessage.
		return error is System.Net.Http.HttpRequestException or System.Net.Http.HttpIOException or System.Net.Sockets.SocketException
			or System.Net.WebException or System.Security.Authentication.AuthenticationException
			|| error is OperationCanceledException && error is not TimeoutException;
	}

	private static string TechnicalDetail(Exception? root)
	{
		if (root is null)
		{
			return string.Empty;
		}
		var lines = new List<string>();
		var depth = 0;
		for (var cursor = root; cursor is not null && depth < MaximumChainDepth; cursor = cursor.InnerException, depth++)
		{
			if (TryGetDescription(cursor) is { } carried)
			{
				// The walk stops at a described exception and uses its stored detail, or its
				// cleaned message when that detail is empty.
				lines.Add(string.IsNullOrEmpty(carried.Detail) ? cursor.GetType().Name + ": " + Clean(carried.Message, 200) : carried.Detail);
				break;
			}
			lines.Add(DetailLine(cursor));
		}
		var detail = string.Join("\n", lines.Where(static value => value.Length > 0));
		// 399 characters plus the ellipsis make exactly MaximumDetailLength; a 450-character
		// detail keeps its first 399.
		return detail.Length <= MaximumDetailLength ? detail : detail[..399] + "…";
	}

	private static string DetailLine(Exception error)
	{
		var type = error.GetType().Name;
		// The API line shows the numeric status and the code as passed through
		// ContentCentralClient.SafeCode; the request id is added only when SafeRequestId returns
		// one.
		return error switch
		{
			ContentCentralApiException api => $"{type}: HTTP {(int)api.StatusCode} {ContentCentralClient.SafeCode(api.Code)}"
				+ (ContentCentralClient.SafeRequestId(api.RequestId) is { } requestId ? " · request " + requestId : string.Empty),
			System.Net.Sockets.SocketException socket => $"{type} ({socket.SocketErrorCode}): {Clean(socket.Message, 200)}",
			System.Net.Http.HttpRequestException http when http.HttpRequestError != System.Net.Http.HttpRequestError.Unknown
				=> $"{type} ({http.HttpRequestError}): {Clean(http.Message, 200)}",
			_ => type + ": " + Clean(error.Message, 200),
		};
	}

	private static string HostText(string? host)
	{
		// Uses "the server" when the host is null or cleans to blank.
		var value = Clean(host, MaximumHostLength);
		return string.IsNullOrWhiteSpace(value) ? "the server" : value;
	}

	/// <summary>
	/// Masking runs on text filtered to twice the limit, so a key near the cut point is still whole
	/// when matched; only afterwards is the text cut to the limit. For example, "key ccp_abcd1234
	/// bad" becomes "key ccp_… bad".
	/// </summary>
	internal static string Clean(string? value, int maximumLength)
	{
		var printable = SafeLine(value, maximumLength * 2);
		var safe = KeyShape().Replace(printable, "ccp_…");
		return SafeLine(safe, maximumLength);
	}

	internal static string SafeLine(string? value, int maximumLength)
	{
		if (string.IsNullOrEmpty(value))
		{
			return string.Empty;
		}
		// Twice the limit is kept before filtering, because trimming and collapsing spaces can
		// shorten the text.
		var prefix = value.Length <= maximumLength * 2 ? value : value[..(maximumLength * 2)];
		var builder = new StringBuilder(prefix.Length);
		foreach (var character in prefix)
		{
			builder.Append(ContentCentralRemoteText.IsSafe(character.ToString(), 1) ? character : ' ');
		}
		var text = builder.ToString().Trim();
		// Each pass halves runs of spaces, so the loop repeats until no double space remains.
		while (text.Contains("  ", StringComparison.Ordinal))
		{
			text = text.Replace("  ", " ", StringComparison.Ordinal);
		}
		// Over-long text keeps maximumLength − 1 characters plus "…"; with a limit of 5, "abcdefg"
		// becomes "abcd…".
		return text.Length <= maximumLength ? text : text[..(maximumLength - 1)] + "…";
	}

	/// <summary>
	/// Matches "ccp_" followed by at least four letters, digits, underscores or hyphens; shorter
	/// tails are left as they are.
	/// </summary>
	[GeneratedRegex("ccp_[A-Za-z0-9_\\-]{4,}", RegexOptions.CultureInvariant)]
	private static partial Regex KeyShape();
}
