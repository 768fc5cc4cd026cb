namespace ZaldaRen.DocumentEngine;

/// <summary>
/// What the journal holds behind a job: its extent in sources, pages and documents, and when it
/// was last written.
/// </summary>
public sealed record WaveJournalSummary(int Sources, int Pages, int Documents, string LastWrittenAt)
{
    /// <summary>Whether there is anything to reopen at all.</summary>
    public bool Any => Sources > 0 || Pages > 0 || Documents > 0;
}

/// <summary>
/// The source files behind a hold on a wave's delivery.
/// </summary>
public sealed record WaveHold(IReadOnlyList<string> Files);
