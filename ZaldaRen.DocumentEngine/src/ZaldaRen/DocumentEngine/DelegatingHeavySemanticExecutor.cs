/*
 * Wraps a caller-supplied function so it can be used wherever an IHeavySemanticExecutor is
 * expected. Each ExecuteAsync call passes the request and cancellation token straight to that
 * function and returns its task unchanged.
 */
namespace ZaldaRen.DocumentEngine;

/// <summary>
/// Adapts a delegate to the internal executor contract.
/// </summary>
internal sealed class DelegatingHeavySemanticExecutor : IHeavySemanticExecutor
{
    private readonly Func<HeavySemanticRequest, CancellationToken, Task<HeavySemanticResponse>> _execute;
    public DelegatingHeavySemanticExecutor(
        Func<HeavySemanticRequest, CancellationToken, Task<HeavySemanticResponse>> execute)
    { _execute = execute; }

    public Task<HeavySemanticResponse> ExecuteAsync(
        HeavySemanticRequest request,
        CancellationToken cancellationToken)
    { return _execute(request, cancellationToken); }
}
