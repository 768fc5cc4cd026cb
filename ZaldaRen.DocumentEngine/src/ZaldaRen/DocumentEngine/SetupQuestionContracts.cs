/*
 * Asking for a setup step and attempt yields a handle for that one question, with Answered and
 * Failed calls; Found reports a discovered schema, and a separate enum names the setup design
 * modes.
 */
namespace ZaldaRen.DocumentEngine;

internal interface ISetupQuestion
{
    void Answered();

    void Failed(Exception error);
}

internal interface ISetupQuestionObserver
{
    ISetupQuestion Asking(string step, int attempt);

    void Found(LabUsefulFieldDiscoveryResult schema);
}

internal enum SetupDesignMode
{
    Default,
    OneAskPerType,
    LabelPick
}
