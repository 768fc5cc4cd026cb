using ZaldaRen.CloudExport.Storage;

namespace ZaldaRen.CloudExport.Delivery;

/// <summary>
/// Everything the destination view needs, computed once: the destination settings, the shared
/// account, the counts, the recent list. <see cref="EarlierExports"/> is how many exports wrote
/// queue entries but have scrolled off the capped recent list.
/// </summary>
public sealed record CloudDestinationView(
	CloudDestination Destination,
	CloudAccount Account,
	CloudDeliveryCounts Counts,
	IReadOnlyList<CloudDeliveryView> Recent,
	int EarlierExports,
	int Unsent = 0,
	string? UnsentFrom = null);
