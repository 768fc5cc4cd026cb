/*
 * Declares an asynchronous judge that turns one choice question into a judgement.
 */
namespace ZaldaRen.DocumentEngine;

internal interface IChoiceJudge
{
    Task<ChoiceJudgement> JudgeAsync(ChoiceQuestion question, CancellationToken cancellationToken);
}
