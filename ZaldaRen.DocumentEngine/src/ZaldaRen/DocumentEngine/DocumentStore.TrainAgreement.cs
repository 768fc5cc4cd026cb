namespace ZaldaRen.DocumentEngine;

internal sealed partial class DocumentStore
{
    internal sealed partial record TrainAgreementResult;
}
