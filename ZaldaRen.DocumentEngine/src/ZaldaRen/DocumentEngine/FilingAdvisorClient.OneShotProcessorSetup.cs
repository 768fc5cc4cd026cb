namespace ZaldaRen.DocumentEngine;

internal sealed partial class FilingAdvisorClient : IDisposable
{
    internal sealed partial class SetupSchemaSession : IAsyncDisposable
    {
        /// <summary>
        /// The one-shot evidence mode (ProcessorOneShotSetup): only on the fast processor setup, and
        /// only while the assessment's switch is on.
        /// </summary>
        internal bool OneShotProcessorSetup => FastProcessorSetup && ProcessorOneShotSetup.Enabled();
    }
}
