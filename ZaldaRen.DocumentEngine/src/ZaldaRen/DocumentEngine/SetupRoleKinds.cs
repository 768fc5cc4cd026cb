/*
 * Sorts schema roles into value kinds and flags the roles treated as core, which are parties and
 * identity keys. Each test looks at the words of the role's name, its id or the start of its
 * meaning. IsCore combines IsParty and IsIdentityKey, and IsParty builds on KindOf.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace ZaldaRen.DocumentEngine;

/// <summary>Classifies schema roles from their words.</summary>
internal static class SetupRoleKinds
{
    internal static readonly IReadOnlySet<string> PartyIds = new HashSet<string>(
        ["issuer", "supplier", "buyer", "customer", "person", "name", "holder", "employer", "payee", "payer", "insured", "patient", "borrower", "applicant", "shipper", "consignee", "carrier"],
        StringComparer.Ordinal);
    private static readonly string[] PartyNouns =
        ["Seller", "Supplier", "Customer", "Organization", "Person", "Party", "Taxpayer's legal name", "Account owner"];
    /// <summary>
    /// The word sets are matched ordinally, so only lower-case words from Words can match.
    /// </summary>
    private static readonly HashSet<string> MoneyHeads = new(
        ["total", "subtotal", "tax", "balance", "amount", "premium", "deductible", "price", "cost", "fee", "charge", "wage", "pay", "rent", "value", "withheld", "reimbursement", "freight", "due"],
        StringComparer.Ordinal);
    private static readonly HashSet<string> NotMoney = new(
        ["period", "hour", "weight", "year", "classification", "status", "term", "type", "category"],
        StringComparer.Ordinal);

    /// <summary>
    /// Checks run in order and the first hit wins. "pay period" is text because period blocks
    /// money, "tax rate" is percentage, and "total tax rate" is currency because total blocks the
    /// percentage branch.
    /// </summary>
    internal static string KindOf(SetupSchemaLibrary.Role role)
    {
        var words = SetupSchemaAlignment.Words(role.Name);
        if (words.Contains("date")) return "date";
        if (words.Contains("number") || words.Contains("identification")) return "identifier";
        if (words.Any(NotMoney.Contains)) return "text";
        if ((words.Contains("rate") || words.Contains("percent") || words.Contains("percentage")) && !words.Contains("total"))
            return "percentage";
        return words.Any(MoneyHeads.Contains) || words.Contains("rate") ? "currency" : "text";
    }

    /// <summary>
    /// Only text-kind roles can be parties, and the meaning prefix test ignores case.
    /// </summary>
    internal static bool IsParty(SetupSchemaLibrary.Role role)
        => KindOf(role) == "text" && (PartyIds.Contains(role.Id)
            || PartyNouns.Any(noun => role.Meaning.StartsWith(noun, System.StringComparison.OrdinalIgnoreCase)));

    internal static bool IsIdentityKey(SetupSchemaLibrary.Role role)
        => role.Id is "reference" or "tax-id" or "account"
            || role.Id == "total" && !Regex.IsMatch(role.Meaning, @"\bif (shown|stated|issued|printed|present)\b", RegexOptions.IgnoreCase);

    internal static bool IsCore(SetupSchemaLibrary.Role role) => IsParty(role) || IsIdentityKey(role);
}
