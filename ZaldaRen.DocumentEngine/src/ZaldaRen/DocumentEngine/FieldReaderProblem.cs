/*
 * Classifies a failure as a field reader problem by searching the exception, its inner chain and
 * any aggregated exceptions.
 */
namespace ZaldaRen.DocumentEngine;

internal static class FieldReaderProblem
{
    internal const string Missing = "field-reader-missing";
    internal const string Broken = "field-reader-broken";

    internal static bool IsReaderProblem(string? cause) => cause is Missing or Broken;

    internal static string? Of(Exception exception)
    {
        // Depth first: each AggregateException's inner exceptions are searched recursively before
        // the chain continues, and the first FieldReaderMissingException found gives Missing.
        for (var candidate = exception; candidate is not null; candidate = candidate.InnerException)
        {
            if (candidate is FieldReaderMissingException) return Missing;
            if (candidate is not AggregateException aggregate) continue;
            foreach (var inner in aggregate.InnerExceptions)
                if (Of(inner) is { } kind) return kind;
        }
        return null;
    }
}
