using ZaldaRen.CloudExport.Storage;

namespace ZaldaRen.CloudExport.Delivery;

/// <summary>The test-connection outcome: enough to say "connected" and to show what was found.</summary>
public sealed record CloudTestResult(
	bool Succeeded,
	string Message,
	string Place,
	IReadOnlyList<RepositoryField>? Fields = null);
