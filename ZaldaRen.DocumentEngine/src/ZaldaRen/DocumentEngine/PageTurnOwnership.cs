namespace ZaldaRen.DocumentEngine;

/// <summary>Answer to a page-turn control request: the turn's operation id and what became of it.</summary>
internal sealed record PageTurnOperationOutcome(int Version, string OperationId, string Outcome);

/// <summary>
/// The operator's page turns that own their page while they run. A turn is known by its request
/// id on its page; it can be cancelled from another request, and once finished it stays known,
/// unsaved or saved, until the caller acknowledges it.
/// </summary>
internal sealed class PageTurnOwnership
{
    readonly Dictionary<(Scope Scope, string Id), Owner> owners = new();

    internal readonly record struct Scope(string Job, string Batch, string Document, int Page)
    {
        internal static Scope Of(EngineRequest request) =>
            new(request.JobId ?? "", request.BatchId ?? "", request.DocumentId ?? "", request.Position ?? 0);
    }

    internal Owner Register(EngineRequest request, CancellationToken requestCancellation)
    {
        var key = (Scope.Of(request), request.Id);
        lock (owners)
        {
            if (owners.TryGetValue(key, out var running) && !running.Complete)
                throw new InvalidOperationException("This page turn is already running; ask for its status instead.");
            var owner = new Owner(this, key, requestCancellation);
            owners[key] = owner;
            return owner;
        }
    }

    internal Owner? Find(string operationId, Scope scope)
    {
        lock (owners) return owners.GetValueOrDefault((scope, operationId));
    }

    /// <summary>Refuses a change to a document whose page a running turn owns, other than the turn itself.</summary>
    internal void GuardMutation(EngineRequest request)
    {
        if (!EngineRequestAdmission.JobScopedWriterCommands.Contains(request.Command)) return;
        lock (owners)
        {
            foreach (var ((scope, id), owner) in owners)
            {
                if (owner.Complete || id == request.Id || scope.Job != request.JobId) continue;
                if ((request.BatchId is null || request.BatchId == scope.Batch)
                    && (request.DocumentId is null || request.DocumentId == scope.Document))
                    throw new InvalidOperationException("A page turn is saving this document. Try again when it finishes.");
            }
        }
    }

    void Forget((Scope Scope, string Id) key, Owner owner)
    {
        lock (owners)
            if (owners.TryGetValue(key, out var registered) && registered == owner)
                owners.Remove(key);
    }

    internal sealed class Owner
    {
        readonly PageTurnOwnership registry;
        readonly (Scope Scope, string Id) key;
        readonly CancellationTokenSource cancel;
        readonly SemaphoreSlim commit = new(1, 1);
        int complete;

        internal Owner(PageTurnOwnership registry, (Scope Scope, string Id) key, CancellationToken requestCancellation)
        {
            this.registry = registry;
            this.key = key;
            cancel = CancellationTokenSource.CreateLinkedTokenSource(requestCancellation);
        }

        internal string Id => key.Id;
        internal CancellationToken Token => cancel.Token;
        internal bool Complete => Volatile.Read(ref complete) != 0;

        internal void Cancel()
        {
            if (!Complete) cancel.Cancel();
        }

        /// <summary>The receipt check and the save of one turn happen inside this gate.</summary>
        internal IDisposable EnterCommit()
        {
            commit.Wait();
            return new Release(commit);
        }

        internal void Finish() => Volatile.Write(ref complete, 1);

        internal void Acknowledge()
        {
            if (Complete) registry.Forget(key, this);
        }

        sealed class Release(SemaphoreSlim gate) : IDisposable
        {
            int released;
            public void Dispose()
            {
                if (Interlocked.Exchange(ref released, 1) == 0) gate.Release();
            }
        }
    }
}
