/*
 * Turns a setup step name and an attempt number into a short status message for the user.
 */
using System;

namespace ZaldaRen.DocumentEngine;

/// <summary>Writes a setup question in plain words.</summary>
internal static class SetupQuestionWords
{
    /// <summary>
    /// Any retry, meaning an attempt above zero, gets the same message whatever the step. Unknown
    /// step names fall back to a generic message rather than failing. The names match those that
    /// SetupQuestionPlan builds, plus design and label-pick.
    /// </summary>
    public static string For(string step, int attempt) => attempt > 0
        ? "Asking again for a clean answer"
        : step switch
        {
            "discover-schema" => "Listing the fields on the samples",
            "shortlist" => "Comparing with known document layouts",
            "match" => "Matching a known layout",
            "check" => "Checking against that layout",
            "verify" => "Confirming the suggested changes",
            "coverage" => "Looking for fields named twice",
            "coverage-verify" => "Confirming the duplicate names",
            "critical" => "Checking nothing important is missing",
            "field-kinds" => "Deciding which fields are dates and amounts",
            "design" => "Choosing the fields to index",
            "label-pick" => "Sorting the printed labels",
            "challenge" => "Double-checking the field roles",
            _ => "Answering a setup question",
        };
}
