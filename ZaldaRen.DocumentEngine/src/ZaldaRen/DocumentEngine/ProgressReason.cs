namespace ZaldaRen.DocumentEngine;

/// <summary>Why setup asks for a document's type, named in the engine log when the ask names none.</summary>
internal enum ProgressReason
{
    BootstrapDocumentType
}
