/*
 * Declares request scope, either job or machine, and two handler contracts that each turn an
 * engine request into an untyped result object.
 */
namespace ZaldaRen.DocumentEngine;

public enum EngineRequestScope
{
    Job,
    Machine
}

internal interface ICloudExportCommands
{
    public const string Prefix = "cloud-export-";

    Task<object> HandleAsync(EngineRequest request);
}

internal interface IEngineOperatorMachineCommands
{
    Task<object> HandleAsync(EngineRequest request, EngineOperatorMachineContext context);
}
