/*
 * Declares the adapter survey and driver-version probe, plus the uses a reasoner is put to.
 */
using Microsoft.Win32;

namespace ZaldaRen.DocumentEngine;

internal interface IGraphicsProbe
{
    GraphicsAdapterSurvey Detect(bool atStartup = false);

    string DriverVersion(string adapterName);
}

internal enum ReasonerUse
{
    FilingSelection,
    SetupDesign,
    AiReview,
    LearningRules
}
