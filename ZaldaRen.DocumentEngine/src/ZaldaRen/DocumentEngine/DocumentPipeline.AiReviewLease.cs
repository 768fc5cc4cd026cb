namespace ZaldaRen.DocumentEngine;

internal sealed partial class DocumentPipeline
{
    /// <summary>
    /// An AI review session with the device it was started on (StartAiReviewAsync). Ending it ends
    /// the session first, then gives the device back.
    /// </summary>
    internal sealed class AiReviewLease : IAsyncDisposable
    {
        private readonly IDisposable _device;

        internal AiReviewLease(IDisposable device, FilingAdvisorClient.AiReviewSession session)
        {
            _device = device;
            Session = session;
        }

        internal FilingAdvisorClient.AiReviewSession Session { get; }

        /// <summary>The reviewer has a card of its own when its device is a granted card reservation.</summary>
        internal bool OnItsOwnCard => _device is GraphicsPlacement.ReasonerCardLease;

        public async ValueTask DisposeAsync()
        {
            try
            {
                await Session.DisposeAsync();
            }
            finally
            {
                _device.Dispose();
            }
        }
    }
}
