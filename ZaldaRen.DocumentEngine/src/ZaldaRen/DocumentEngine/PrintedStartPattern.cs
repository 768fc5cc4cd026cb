using System.Text.RegularExpressions;

namespace ZaldaRen.DocumentEngine;

/// <summary>
/// A job's printed document-start pattern: the text, as a regular expression, that a page
/// beginning a document carries.
/// </summary>
internal static class PrintedStartPattern
{
    /// <summary>Why the pattern cannot be used, in one plain sentence; null when it can.</summary>
    internal static string? Problem(string pattern)
    {
        if (string.IsNullOrWhiteSpace(pattern))
            return "The document start pattern is empty.";
        try
        {
            _ = new Regex(pattern, RegexOptions.CultureInvariant, TimeSpan.FromSeconds(1));
            return null;
        }
        catch (ArgumentException exception)
        {
            return "The document start pattern cannot be read: " + exception.Message;
        }
    }
}
