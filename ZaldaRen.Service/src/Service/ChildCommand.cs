using System.Collections.Generic;

namespace ZaldaRen.Service;

/// <summary>
/// The program the service runs as its child: the executable, its arguments, and optionally the
/// directory it starts in.
/// </summary>
internal sealed record ChildCommand(
    string FileName,
    IReadOnlyList<string> Arguments,
    string? WorkingDirectory = null);
