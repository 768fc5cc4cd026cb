namespace ZaldaRen.DocumentEngine;

// Classifying suggested pictures: the suggestion list holds back a document-type suggestion whose name is
// still the reader's guess. The upgrade pass runs on the listing's background task and, like the rebuild,
// only while the engine is idle. The listing works out again on every call whether the name is still a
// guess (a name stops being one once the job carries a type of that name), so no name is rewritten here.
// The pass keeps the per-suggestion back-off: a guess that is still waiting is counted as silent, and is
// looked at again only when the ledger says it is due.
internal sealed partial class TableRuleLearner
{
    private readonly SuggestionNameUpgradeLedger _nameUpgrades = new();

    internal void UpgradeDocumentTypeGuesses(IReadOnlyList<JobSuggestion> guesses)
    {
        foreach (var guess in guesses)
        {
            if (_stop.IsCancellationRequested) return;
            if (!_nameUpgrades.IsDue(guess.Id)) continue;
            while (_busy() && !_stop.IsCancellationRequested)
                Thread.Sleep(500);
            var (silentAsks, dismissed) = _nameUpgrades.RecordSilent(guess.Id);
            if (dismissed)
                EngineLog.Write($"Suggested type name stays a guess after {silentAsks} pass(es); it is not looked at again.");
        }
    }
}
