using System.Collections.Generic;
using System.Text.Json;

namespace ZaldaRen.ScannerHost;

/// <summary>A scanner the host can drive, with the bitness of the host that found it.</summary>
internal sealed record ScannerSource(string Name, string HostArchitecture);

/// <summary>The answer to a request for the list of scanners.</summary>
internal sealed record ScannerHostResult(bool Ok, IReadOnlyList<ScannerSource> Sources, string Error);
