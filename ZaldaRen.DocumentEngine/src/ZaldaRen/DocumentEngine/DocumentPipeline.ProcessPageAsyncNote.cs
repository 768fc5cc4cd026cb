using System.Collections.Concurrent;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.ExceptionServices;

namespace ZaldaRen.DocumentEngine;

internal sealed partial class DocumentPipeline : IDisposable
{
    // ProcessPageAsync stands in PreparePagesAsync (DocumentPipeline.Prepare.cs), the local function it was.
}
