namespace ZaldaRen.DocumentEngine;

/// <summary>The job that holds this engine and everything it starts, as the tree meter reads it.</summary>
internal interface ICeilingJob
{
    /// <summary>The processor time the whole tree has used, or null when it cannot be read.</summary>
    TimeSpan? TreeTime();
}
