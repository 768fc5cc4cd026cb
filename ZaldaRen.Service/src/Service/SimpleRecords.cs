namespace ZaldaRen.Service;

/// <summary>Undo step: remove a Windows event-log source.</summary>
/// <param name="Source">The event-log source to remove.</param>
internal sealed record RemoveEventSource(string Source) : InstallStep;

/// <summary>Undo step: remove a directory.</summary>
/// <param name="Path">The directory to remove.</param>
internal sealed record RemoveDirectory(string Path) : InstallStep;
