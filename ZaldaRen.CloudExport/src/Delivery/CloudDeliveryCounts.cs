namespace ZaldaRen.CloudExport.Delivery;


/// <summary>How many deliveries reached each state, shown as the totals above the list.</summary>
/// <param name="Sent">Filed in the service, confirmed by its ID.</param>
/// <param name="Waiting">Not yet sent — either to be tried, or still going to be tried.</param>
/// <param name="Failed">The service did not take them and says to tell the provider — not a retry, and not something the person can fix from here.</param>
/// <param name="Unconfirmed">Sent, but the service did not say what it filed, so ZaldaRen cannot prove it. The person is asked to check there before sending again, because sending again could file two copies.</param>
public sealed record CloudDeliveryCounts(int Sent, int Waiting, int Failed, int Unconfirmed = 0);
