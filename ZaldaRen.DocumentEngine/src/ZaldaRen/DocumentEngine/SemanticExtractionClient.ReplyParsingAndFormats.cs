/*
 * Turns text and model replies into values, and builds the prompts and JSON-schema reply formats
 * sent to a local chat-completion runtime. Regex helpers pull one unambiguous value of a kind from
 * text, strip a quantity repeated at the start of a line-item description, and recover a missing
 * line-item amount from its evidence text, all leaning on ParseDecimal to read printed numbers
 * with either separator style. For page-boundary detection, TakeBoundaryWindow sizes a page window
 * to a token budget measured with the same prompt BuildBoundaryPrompt later renders, and
 * BoundaryResponseFormat forces one decision per page. CompleteJsonAsync posts a prompt with one
 * of these formats and returns the normalized JSON answer, throwing when the runtime fails or
 * replies with no JSON.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace ZaldaRen.DocumentEngine;

internal sealed partial class SemanticExtractionClient : IDisposable
{
    /// <summary>
    /// Returns a value only when the text holds exactly one distinct match for the kind, so "$12.50
    /// … $12.50" yields "$12.50" but "$5 and $7" yields null; an unsupported kind also yields null.
    /// </summary>
    private static string? ExtractSingleValue(string kind, string text)
    {
        // The currency value accepts a parenthesized amount or a trailing minus and keeps its
        // symbol, while a following percent sign lands in the separate rate group; the numeric
        // kinds allow a symbol or percent sign but leave both outside the value.
        string? pattern = kind switch
        {
            "currency" => @"(?<![\p{L}\p{N}])(?<value>(?:\(\s*(?:[$€£¥]\s*)?[+-]?(?:\d{1,3}(?:[,.]\d{3})+|\d+)(?:[,.]\d{1,2})?\s*\)|(?:[$€£¥]\s*)?[+-]?(?:\d{1,3}(?:[,.]\d{3})+|\d+)(?:[,.]\d{1,2})?-?))(?<rate>\s*%)?(?![\p{L}\p{N}])",
            "integer" or "decimal" or "number" or "percentage" => @"(?<![\p{L}\p{N}])(?:[$€£¥]\s*)?(?<value>[+-]?(?:\d{1,3}(?:[,.]\d{3})+|\d+)(?:[,.]\d{1,2})?)(?:\s*%)?(?![\p{L}\p{N}])",
            "date" => @"(?<!\d)(?<value>(?:\d{4}[-/.]\d{1,2}[-/.]\d{1,2}|\d{1,2}[-/.]\d{1,2}[-/.]\d{2,4}))(?!\d)",
            "email" => @"(?<value>[^@\s]+@[^@\s]+\.[^@\s]+)",
            "phone" => @"(?<value>\+?\d[\d\s().-]{6,}\d)",
            _ => null
        };
        if (pattern is null) return null;
        // A currency match with a percent sign is a rate, not money, so "5% fee of $20" yields
        // only "$20"; duplicates are collapsed ignoring case.
        var values = Regex.Matches(text, pattern, RegexOptions.CultureInvariant)
            .Where(match => kind != "currency" || !match.Groups["rate"].Success)
            .Select(match => match.Groups["value"].Value.Trim())
            .Where(value => value.Length > 0).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        return values.Count == 1 ? values[0] : null;
    }

    /// <summary>
    /// Drops a leading number equal to the quantity; with quantity 2.5, "2,5 Widgets" becomes
    /// "Widgets" because the comma is read as a decimal point before comparing.
    /// </summary>
    private static string? CleanLineItemDescription(string? description, decimal? quantity)
    {
        if (string.IsNullOrWhiteSpace(description) || quantity is null) return description;
        // The format drops trailing zeros, so quantity 3.00 gives "3" and a description starting
        // "3.0 boxes" is left unchanged.
        var expected = quantity.Value.ToString("0.############################", CultureInfo.InvariantCulture);
        var match = Regex.Match(description, @"^\s*(?<quantity>[+-]?\d+(?:[.,]\d+)?)\s+");
        return match.Success && match.Groups["quantity"].Value.Replace(',', '.').Equals(expected, StringComparison.Ordinal)
            ? description[match.Length..].TrimStart() : description;
    }

    /// <summary>
    /// Fills Amount only when it is missing and evidence text exists; other items are returned as
    /// they are.
    /// </summary>
    private static RawLineItem RecoverLineItem(RawLineItem item)
    {
        if (item.Amount is not null || string.IsNullOrWhiteSpace(item.EvidenceText)) return item;
        // Only tokens with thousands grouping or exactly two decimals count as money, so a bare
        // "2" in "2 Bolts 4.50" is skipped and 4.50 becomes the amount; a token with an unmatched
        // parenthesis fails to parse and is dropped.
        var monetaryValues = Regex.Matches(item.EvidenceText, @"(?<![\p{L}\p{N}])(?<value>\(?\s*(?:[$€£¥]\s*)?[+-]?(?:\d{1,3}(?:[,.]\d{3})+|\d+[,.]\d{2})\s*\)?)(?![\p{L}\p{N}])", RegexOptions.CultureInvariant)
            .Select(match => match.Groups["value"].Value.Replace("$", "").Replace("€", "").Replace("£", "").Replace("¥", "").Trim())
            .Select(value => ParseDecimal(value)).Where(value => value is not null).Select(value => value!.Value)
            .Where(value => item.Quantity is null || value != item.Quantity.Value).Distinct().ToList();
        return monetaryValues.Count == 1 ? item with { Amount = monetaryValues[0] } : item;
    }

    internal static decimal? ReadPrintedNumber(string value) => ParseDecimal(value);

    /// <summary>
    /// Reads printed numbers in either separator convention: "(1.234,56)" gives -1234.56,
    /// "1,234.56" gives 1234.56, "12,5" gives 12.5 and "1,234" gives 1234; unparseable text yields
    /// null.
    /// </summary>
    private static decimal? ParseDecimal(string value)
    {
        // Spaces are removed first so "1 234,50" is read as 1234.50.
        var text = value.Trim().Replace(" ", string.Empty);
        // Requiring more than two characters keeps a bare "()" from counting as a negative.
        var negative = text.Length > 2 && text[0] == '(' && text[^1] == ')';
        if (negative) text = text[1..^1];
        text = text.TrimStart('$', '€', '£', '¥').Trim();
        var lastComma = text.LastIndexOf(',');
        var lastDot = text.LastIndexOf('.');
        if (lastComma >= 0 && lastDot >= 0)
        {
            // When both separators appear, whichever comes last is the decimal point and the other
            // is removed as grouping.
            text = lastComma > lastDot ? text.Replace(".", string.Empty).Replace(',', '.') : text.Replace(",", string.Empty);
        }
        else if (lastComma >= 0)
        {
            var decimals = text.Length - lastComma - 1;
            // A lone comma followed by one or two digits is a decimal comma; any other count
            // treats it as a thousands separator.
            text = decimals is 1 or 2 ? text.Replace(',', '.') : text.Replace(",", string.Empty);
        }
        else if (lastDot >= 0 && text.IndexOf('.') != lastDot)
        {
            // Several dots are read as thousands separators, so "1.234.567" gives 1234567. A lone
            // dot stays the decimal point, so a unit price printed "$3.459" gives 3.459.
            text = text.Replace(".", string.Empty);
        }
        // NumberStyles.Number accepts a leading or trailing sign, so "12.50-" parses as -12.50.
        return decimal.TryParse(text, NumberStyles.Number, CultureInfo.InvariantCulture, out var parsed) ? negative ? -parsed : parsed : null;
    }

    /// <summary>
    /// Reserves reply room growing with the window; five pages reserve 256 + 5 × 224 = 1376 tokens.
    /// </summary>
    private static int BoundaryReplyTokens(int windowPages) => 256 + (windowPages * 224);

    /// <summary>
    /// Chooses how many pages from start go into one boundary prompt, always at least two when more
    /// than two are available, otherwise whatever remains.
    /// </summary>
    private static IReadOnlyList<PageResult> TakeBoundaryWindow(IReadOnlyList<PageResult> pages, int start, int maxPages, IReadOnlyList<DocumentTypeSchema> documentTypes)
    {
        var available = Math.Min(maxPages, pages.Count - start);
        if (available <= 2) return [.. pages.Skip(start).Take(Math.Max(1, available))];
        var reserved = BoundaryReplyTokens(available);
        // The budget is 80% of what a 16,384-token context leaves after the reply; for five pages
        // (16,384 − 1376) × 0.8 gives 12,006.
        var budget = (int)((16_384 - reserved) * 0.8);
        // Rendering the prompt with no pages measures the fixed instruction and type-list overhead
        // before any page is counted.
        var used = EstimateTokens(BuildBoundaryPrompt([], documentTypes));
        var count = 0;
        for (var index = 0; index < available; index++)
        {
            // Each page is truncated with the same limit BuildBoundaryPrompt applies, and the
            // extra 24 tokens cover its page label and spacing.
            var text = Limit(pages[start + index].Text ?? string.Empty, BoundaryPageTextChars);
            var estimate = EstimateTokens(text) + 24;
            // The first two pages are admitted regardless of budget; after that the loop stops at
            // the first page that would exceed it.
            if (count >= 2 && used + estimate > budget) break;
            used += estimate;
            count++;
        }
        return [.. pages.Skip(start).Take(Math.Max(2, count))];
    }

    /// <summary>
    /// A rough estimate of four characters per token, rounded down by integer division.
    /// </summary>
    private static int EstimateTokens(string text) => text.Length / 4;

    /// <summary>
    /// Lists the configured type names and each page under a "--- PAGE n ---" label carrying its
    /// printed number, so reply entries can be matched to pages.
    /// </summary>
    private static string BuildBoundaryPrompt(IReadOnlyList<PageResult> pages, IReadOnlyList<DocumentTypeSchema> documentTypes)
    {
        var types = documentTypes.Count == 0 ? "No document types are configured." : string.Join(", ", documentTypes.Select(type => type.Name));
        var pageText = string.Join("\n\n", pages.Select(page => $"--- PAGE {page.Number} ---\n{Limit(page.Text ?? string.Empty, BoundaryPageTextChars)}"));
        // The $$ raw string makes single braces literal text, and only doubled braces interpolate
        // types and pageText.
        return $$"""
            Separate this ordered stream into the business-document packets an operator should index and export. For every listed page, decide whether it STARTS a new primary document instance or CONTINUES the same business packet as the preceding page. A primary document instance is the complete operator indexing/export unit, not an internal section whose heading happens to resemble a standalone document.

            Consecutive primary documents often have the same type. Detect those boundaries from changed primary identifiers, parties, umbrella titles, dates or reporting periods, subjects, opening structure, completed page numbering, and semantic discontinuity. Internal title pages, table-of-contents entries, chapters, appendices, exhibits, schedules, signature pages, auditor or examiner sections, financial statements, and notes CONTINUE the containing report, agreement, application, or filing when its organization, parties, subject, reporting period, or other umbrella identity continues. Treat a compiled annual report, regulatory filing, application packet, or contract package as one packet even when it contains separately titled enclosures or differently formatted supporting sections. A distinct section topic is not by itself a new document. A schedule, statement, or attachment that REPORTS ON a third party still continues the filing it is attached to whenever the filer, recipient, claimant, borrower or account it was prepared for is unchanged: the outside organization named at the top of such a page is that page's subject, not the identity of a new document. Treat a change of party as a boundary only when the party the whole packet belongs to changes, not when a supporting page merely names a different employer, payer, partnership, provider, carrier or vendor than the page before it. Conversely, when the preceding page visibly completes a receipt, invoice, form, letter, or other standalone item and the next page is a fresh full-form opening with a different business purpose, configured type, issuer, parties, transaction, or subject, mark the next page START; unrelated adjacent documents do not become attachments merely because they are consecutive. A signature, notary block, totals section, footer, or other ending on the current page normally proves that the current document is ending; it is evidence that the NEXT nonblank page may start a document, not evidence that the ending page itself starts one. Mark an ending page as start only when it also contains an unmistakable new opening identity. A cover sheet, purchase order, quote, email, memo, approval, remittance, requisition, or other supporting page stays with the current configured document when it concerns the same transaction, case, person, or subject; do not split merely because its form or apparent page type changes. For an Invoice job, start a new packet for a new invoice instance, not for supporting procurement material. Keep multi-page content together when an umbrella identity or narrative continues, even across strongly titled internal sections. Words such as "continued" or "page 2" do not mean continue when the preceding page has a different title, subject, party, or document identity; in that case this is the first acquired page of a separate primary document and must be marked start. A blank page, generic heading, internal section heading, or filename boundary is not sufficient evidence by itself. The first listed page may be the middle of a context window, so mark it start only when its printed batch page number is 1 or its content proves a new primary document.

            Configured types: {{types}}
            Return exactly one entry for every PAGE label, in the same order. decision must be exactly "start" or "continue". documentType is the closest configured type or null. reason is one concise content-based reason and must not mention a model.

            {{pageText}}
            """;
    }

    /// <summary>
    /// Sends one chat request whose reply must match responseFormat and returns the normalized JSON
    /// text.
    /// </summary>
    private async Task<string> CompleteJsonAsync(RuntimeGeneration generation, string prompt, object responseFormat, TimeSpan timeout, CancellationToken cancellationToken, int maxTokens = 4096)
    {
        // Temperature 0 with a fixed seed asks for repeatable answers, and thinking is switched
        // off through the chat template.
        var body = JsonSerializer.Serialize(new
        {
            model = "zaldaren-local",
            messages = new[] { new { role = "user", content = new[] { new { type = "text", text = prompt } } } },
            temperature = 0,
            seed = 1337,
            max_tokens = maxTokens,
            response_format = responseFormat,
            chat_template_kwargs = new { enable_thinking = false },
            cache_prompt = true
        }, _json);
        // The request is built by a factory so each transport retry gets a fresh message, since an
        // HttpRequestMessage cannot be sent twice.
        var (statusCode, success, responseBody) = await SendRuntimeGenerationRequestWithTransportRetryAsync(generation, () => new HttpRequestMessage(HttpMethod.Post, "v1/chat/completions") { Content = new StringContent(body, Encoding.UTF8, "application/json") }, timeout, "Local document understanding exceeded its bounded analysis time.", cancellationToken, null);
        if (!success)
            throw new InvalidOperationException($"Local semantic runtime returned {RuntimeFailure.Describe((int)statusCode, responseBody)}.");

        // An empty envelope, a missing first choice or content that is not JSON each raise
        // InvalidDataException rather than returning partial text.
        var envelope = JsonSerializer.Deserialize<CompletionEnvelope>(responseBody, _json) ?? throw new InvalidDataException("The local semantic runtime returned an empty response.");
        var normalized = SemanticAnswerCodec.NormalizeJson(envelope.Choices.FirstOrDefault()?.Message.Content) ?? throw new InvalidDataException("The local semantic runtime did not return JSON.");
        return PublishFromRuntimeGeneration(generation, () => normalized);
    }

    /// <summary>
    /// A page marked start whose reason comes from ContinueReasons, matched ignoring case, gets
    /// "new document heading" instead; continue decisions and start reasons pass through.
    /// </summary>
    internal static string RepairContradictoryReason(bool startsNewDocument, string reason)
    {
        if (!startsNewDocument || !ContinueReasons.Contains(reason, StringComparer.OrdinalIgnoreCase)) return reason;
        return "new document heading";
    }

    /// <summary>
    /// Asks for exactly pageCount entries by setting minItems and maxItems equal; appending null
    /// lets documentType be empty when no configured type fits.
    /// </summary>
    internal static object BoundaryResponseFormat(int pageCount, IReadOnlyList<DocumentTypeSchema> documentTypes)
    {
        var typeNames = documentTypes.Select(type => (object)type.Name).Append(null).ToArray();
        // The reason enum mixes start and continue reasons, so a start entry can still carry a
        // continue reason, which RepairContradictoryReason rewrites.
        return new { type = "json_object", schema = new { type = "object", properties = new { pages = new { type = "array", items = new { type = "object", properties = new { page = new { type = "integer" }, decision = new { type = "string", @enum = new[] { "start", "continue" } }, documentType = new { @enum = typeNames }, reason = new { type = "string", @enum = StartReasons.Concat(ContinueReasons).ToArray() } }, required = new[] { "page", "decision", "documentType", "reason" }, additionalProperties = false }, minItems = pageCount, maxItems = pageCount } }, required = new[] { "pages" }, additionalProperties = false } };
    }

    /// <summary>
    /// Keeps the first length characters when the value is longer.
    /// </summary>
    private static string Limit(string value, int length) => value.Length <= length ? value : value[..length];

    /// <summary>
    /// Builds the extraction reply schema from all configured types at once, optionally allowing
    /// "Unknown" or null as the type and switching off the field or line-item arrays.
    /// </summary>
    internal static object ExtractionResponseFormat(IReadOnlyList<DocumentTypeSchema> documentTypes, bool allowUnknown = true, bool suppressFields = false, bool suppressLineItems = false)
    {
        var scalarKindSchema = new { type = new object[] { "string", "null" }, maxLength = 360 };
        var numberSchema = new { type = new object[] { "number", "null" } };
        var typeNames = documentTypes.Select(type => type.Name).Where(name => !string.IsNullOrWhiteSpace(name)).ToArray();
        var choices = typeNames.Concat(allowUnknown ? ["Unknown"] : Array.Empty<string>());
        var allowed = choices.Distinct(StringComparer.Ordinal).ToArray();
        // Fields are merged across types by exact name with the first definition winning, and
        // line-items fields are left out because rows have their own array.
        var fields = documentTypes.SelectMany(type => type.Fields)
            .Where(field => !field.Kind.Equals("line-items", StringComparison.OrdinalIgnoreCase) && !string.IsNullOrWhiteSpace(field.Name))
            .GroupBy(field => field.Name, StringComparer.Ordinal).Select(group => group.First()).ToArray();
        var allowedFields = fields.Select(field => field.Name).ToArray();
        // Each multi-valued field may appear up to 16 times; two single fields plus one multiple
        // field allow 18 entries.
        var fieldBound = fields.Sum(field => field.Multiple ? 16 : 1);
        var documentHasLineItems = documentTypes.Any(type => type.Fields.Any(field => field.Kind.Equals("line-items", StringComparison.OrdinalIgnoreCase)));
        var allowedValues = allowUnknown ? allowed.Cast<object?>().Append(null).ToArray() : allowed.Cast<object?>().ToArray();
        var documentTypeValueSchema = new { type = new object[] { "string", "null" }, @enum = allowedValues };
        var documentTypeSchema = new { type = "object", properties = new { value = documentTypeValueSchema }, required = new[] { "value" }, additionalProperties = false };
        // With no named fields the name is any string rather than an empty enum.
        object? fieldNameSchema = allowedFields.Length == 0 ? new { type = "string" } : new { type = "string", @enum = allowedFields };
        var fieldSchema = new { type = "object", properties = new { name = fieldNameSchema, value = scalarKindSchema }, required = new[] { "name", "value" }, additionalProperties = false };
        var fieldsSchema = new { type = "array", items = fieldSchema, maxItems = suppressFields ? 0 : fieldBound };
        var lineItemSchema = new { type = "object", properties = new { description = scalarKindSchema, quantity = numberSchema, unitPrice = numberSchema, amount = numberSchema }, required = new[] { "description", "quantity", "unitPrice", "amount" }, additionalProperties = false };
        // Rows are allowed only when some configured type has a line-items field and they are not
        // suppressed.
        var lineItemsSchema = new { type = "array", items = lineItemSchema, maxItems = !suppressLineItems && documentHasLineItems ? LineItemAnswerBound : 0 };
        return new
        {
            type = "json_object",
            schema = new
            {
                type = "object",
                properties = new { documentType = documentTypeSchema, fields = fieldsSchema, lineItems = lineItemsSchema },
                required = new[] { "documentType", "fields", "lineItems" },
                additionalProperties = false
            }
        };
    }

    /// <summary>
    /// Rows use the same shape as the extraction schema; a maximum outside 1 to LineItemAnswerBound
    /// throws.
    /// </summary>
    internal static object LineItemResponseFormat(int maximumRows = LineItemAnswerBound)
    {
        if (maximumRows < 1 || maximumRows > LineItemAnswerBound) throw new ArgumentOutOfRangeException(nameof(maximumRows));
        var scalarKindSchema = new { type = new object[] { "string", "null" }, maxLength = 360 };
        var numberSchema = new { type = new object[] { "number", "null" } };
        var rowSchema = new { type = "object", properties = new { description = scalarKindSchema, quantity = numberSchema, unitPrice = numberSchema, amount = numberSchema }, required = new[] { "description", "quantity", "unitPrice", "amount" }, additionalProperties = false };
        return new
        {
            type = "json_object",
            schema = new
            {
                type = "object",
                properties = new { lineItems = new { type = "array", items = rowSchema, maxItems = maximumRows } },
                required = new[] { "lineItems" },
                additionalProperties = false
            }
        };
    }

    /// <summary>
    /// Open discovery schema for documents without a configured type: the type is free text with
    /// evidence, and each field carries a name of at most 80 characters and a kind from a fixed
    /// list.
    /// </summary>
    internal static object DiscoveryResponseFormat()
    {
        var scalarKindSchema = new { type = new object[] { "string", "null" }, maxLength = 360 };
        var documentTypeSchema = new
        {
            type = "object",
            properties = new { value = scalarKindSchema, evidenceText = scalarKindSchema },
            required = new[] { "value", "evidenceText" },
            additionalProperties = false
        };
        var fieldSchema = new
        {
            type = "object",
            properties = new
            {
                name = new { type = "string", maxLength = 80 },
                kind = new { type = "string", @enum = new[] { "text", "identifier", "date", "currency", "number", "postal-address", "phone", "email", "barcode" } },
                value = scalarKindSchema,
                evidenceText = scalarKindSchema
            },
            required = new[] { "name", "kind", "value", "evidenceText" },
            additionalProperties = false
        };
        return new
        {
            type = "json_object",
            schema = new
            {
                type = "object",
                properties = new
                {
                    documentType = documentTypeSchema,
                    fields = new { type = "array", items = fieldSchema, maxItems = DiscoveryScalarFieldBound },
                    hasLineItems = new { type = "boolean" }
                },
                required = new[] { "documentType", "fields", "hasLineItems" },
                additionalProperties = false
            }
        };
    }

    /// <summary>
    /// Trims and lowercases the kind, so " Date " becomes "date"; null, "text" and any unlisted
    /// kind all become "text".
    /// </summary>
    private static string NormalizeDiscoveredFieldKind(string? kind) => kind?.Trim().ToLowerInvariant() switch
    {
        "identifier" or "date" or "currency" or "number" or "postal-address" or "phone" or "email" or "barcode" => kind.Trim().ToLowerInvariant(),
        _ => "text"
    };

    private static bool IsSchemaPlaceholder(string? value) => ModelPlaceholders.IsPlaceholder(value);

    /// <summary>
    /// Ignores case and punctuation, so "Line Items", "line_items" or "Document-Type" match one of
    /// the reply's own property names.
    /// </summary>
    private static bool IsDiscoveryControlField(string value)
    {
        var canonical = new string(value.Where(char.IsLetterOrDigit).Select(char.ToLowerInvariant).ToArray());
        return canonical is "documenttype" or "fields" or "lineitems" or "haslineitems";
    }

    /// <summary>
    /// Always passes 0.5 alongside the raw value and its evidence text.
    /// </summary>
    private static SemanticValue ToValue(RawValue value) => new(value.Value, 0.5, value.EvidenceText);
}
