namespace ZaldaRen.DocumentEngine;

/// <summary>
/// Counts tokens without a running reader. With a vocabulary file (one token a line) a text is cut
/// greedily into its longest known tokens, one token for each character no entry covers; without one
/// the count is the ceiling of <see cref="ExtractionBudget.CeilingTokens"/>. Either way the count is
/// an estimate, never the reader's own.
/// </summary>
internal sealed class VocabularyTokenCounter(string? vocabularyPath, string? addedTokensPath)
{
    private readonly Lazy<(HashSet<string> Tokens, int Longest)?> _vocabulary = new(() =>
    {
        var tokens = new HashSet<string>(StringComparer.Ordinal);
        foreach (var path in new[] { vocabularyPath, addedTokensPath })
            if (path is not null && File.Exists(path))
                tokens.UnionWith(File.ReadLines(path).Where(line => line.Length > 0));
        return tokens.Count == 0 ? null : (tokens, tokens.Max(token => token.Length));
    });

    internal Task<IReadOnlyList<int?>> CountAsync(IReadOnlyList<string> texts, CancellationToken cancellationToken) =>
        Task.Run<IReadOnlyList<int?>>(() => texts.Select(text =>
        {
            cancellationToken.ThrowIfCancellationRequested();
            return (int?)(_vocabulary.Value is { } vocabulary ? Count(text ?? "", vocabulary.Tokens, vocabulary.Longest)
                : ExtractionBudget.CeilingTokens(text ?? ""));
        }).ToArray(), cancellationToken);

    private static int Count(string text, HashSet<string> tokens, int longest)
    {
        var count = 0;
        for (var at = 0; at < text.Length; count++)
        {
            var length = Math.Min(longest, text.Length - at);
            while (length > 1 && !tokens.Contains(text.Substring(at, length))) length--;
            at += length;
        }
        return count;
    }
}
