using System.Text.Json;
using ZaldaRen.DocumentEngine;
using ZaldaRen.SemanticReader;
using ZaldaRen.CloudSemanticProtocol;
using ZaldaRen.DocumentEngine.Core;
namespace ZaldaRen.DocumentEngine;
sealed partial class DocumentPipeline : IDisposable
{
    internal sealed partial record FocusedTwoPageOneGapRowIdentityProof(
        int PhysicalRowNumber,
        int PageNumber,
        int PageRowNumber,
        int? OriginalIndex,
        string SemanticDescription,
        string PageWideDescription,
        string SemanticKey,
        string PageWideKey,
        bool Proved);
}
