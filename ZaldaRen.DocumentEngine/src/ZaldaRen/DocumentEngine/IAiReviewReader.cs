namespace ZaldaRen.DocumentEngine;

// The reader the AI review asks about one document at a time.
internal interface IAiReviewReader
{
    // What the job is asking, one document at a time. `examples` carries, per
    // choice asked, the sentences marked for it.
    Task<(AiReview.Answer Answer, string WhatTheReaderSaw)> ReadAsync(JobDefinition job, JobDocumentTypeDefinition type, DocumentResult document, IReadOnlyDictionary<string, IReadOnlyList<string>> examples, CancellationToken token);

    // Which declared type is this document?
    Task<string> ReadTypeAsync(JobDefinition job, DocumentResult document, CancellationToken token);

    /// <summary>
    /// The default trims the reader's type name and attaches no further detail, so a reader only
    /// has to supply the plain type name.
    /// </summary>
    async Task<AiReview.TypeAnswer> ReadTypeAnswerAsync(JobDefinition job, DocumentResult document, CancellationToken token)
        => new AiReview.TypeAnswer((await ReadTypeAsync(job, document, token)).Trim(), null);
    /// <summary>
    /// Readers that cannot answer Ask AI questions inherit this throwing default instead of
    /// implementing it.
    /// </summary>
    Task<string> AskAsync(AskAi.Question question, CancellationToken token)
        => throw new NotSupportedException("This AI reader does not answer Ask AI questions.");
}
