/*
 * Declares an async-disposable reasoner session that reports context tokens and completes raw byte
 * requests.
 */
namespace ZaldaRen.DocumentEngine;

internal interface IReasonerSession : IAsyncDisposable
{
    int ContextTokens { get; }

    bool ReadsPageImages { get; }

    Task<ReasonerReply> CompleteAsync(byte[] request, CancellationToken cancellationToken);
}
