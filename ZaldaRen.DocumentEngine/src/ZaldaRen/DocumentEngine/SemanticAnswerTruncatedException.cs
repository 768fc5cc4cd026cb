namespace ZaldaRen.DocumentEngine;
using DocumentSemanticTask = ZaldaRen.CloudSemanticProtocol.CloudSemanticOperation;

/// <summary>
/// The reader ran out of room to write its answer before it finished.
///
/// <para>
/// An answer cut off at the answer ceiling is incomplete, not wrong: what it lacks is
/// missing, and it must not be read back as a complete extraction.
/// </para>
/// </summary>

internal sealed class SemanticAnswerTruncatedException(string message) : System.Exception(message)
{
    // Context recorded at each ceiling so the log can say which question was cut off,
    // how long its output was, and how much of the document it had to read - "the
    // answer ran out" is useless to anyone deciding where the ceiling is too low.
    internal string Ask { get; set; }
    internal int Pages { get; set; }
    internal int Images { get; set; }
    internal int AnswerTokenLimit { get; set; }

    internal string Kind
    {
        get
        {
            // Each task name maps to the log kind; any other named ask is taken as a field
            // question.
            return Ask switch
            {
                nameof(HeavySemanticOperation.ClassifyOpen) or nameof(HeavySemanticOperation.ClassifyAmong) => "classify",
                nameof(HeavySemanticOperation.ExtractLineItems) or nameof(HeavySemanticOperation.RetryFocusedLineItems) or nameof(HeavySemanticOperation.ExtractLineItemDescriptions) => "table",
                null => "unknown",
                _ => "field"
            };
        }
    }

    internal void Log(string document) => Log(Kind, document);

    internal void Log(string kind, string document) => EngineLog.Write(
        $"Reader answer ran out of room: kind={EngineLogTerm.Word(kind)} ask={EngineLogTerm.Word(Ask ?? "unknown")} "
        + $"pages={Pages} "
        + $"images={Images} "
        + $"answer_tokens={AnswerTokenLimit}/{AnswerTokenLimit} "
        + $"document={EngineLogTerm.Word(document)}");
}
