namespace ZaldaRen.CloudExport.Delivery;

/// <summary>
/// The UI-facing view of one delivery: its display state (label, name, state, where it landed).
/// </summary>
public sealed record CloudDeliveryView(
	string ExportId,
	string DocumentLabel,
	string State,
	string Place,
	string FileName,
	string WebUrl,
	string Message,
	DateTimeOffset UpdatedUtc);
