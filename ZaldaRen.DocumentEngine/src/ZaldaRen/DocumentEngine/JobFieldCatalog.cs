namespace ZaldaRen.DocumentEngine;

/// <summary>
/// Answer field ids that stand for a whole-document check rather than a configured field: a
/// measurement carrying one of them scored the document's arithmetic, coverage, answer validity or
/// barcode validation, not a value. They start with '$' so no configured field id can equal them.
/// </summary>
internal static class JobFieldCatalog
{
    internal const string LineItemArithmeticFieldId = "$line-item-arithmetic";
    internal const string ArithmeticCoverageFieldId = "$arithmetic-coverage";
    internal const string AnswerValidityFieldId = "$answer-validity";
    internal const string BarcodeValidationFieldId = "$barcode-validation";
}
