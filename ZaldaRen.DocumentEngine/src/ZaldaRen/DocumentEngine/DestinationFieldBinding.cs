/*
 * Immutable record mapping one local document field onto a remote field, with its value type and
 * constraints.
 */
namespace ZaldaRen.DocumentEngine;
/// <summary>
/// Optional parameters default to not required, single-valued, null limits and choices, and
/// DeliverValue true.
/// </summary>
public sealed record DestinationFieldBinding(string LocalDocumentTypeId, string LocalFieldId, string RemoteFieldId, string RemoteValueType, string ValueOwnership, bool IsLineItem, int? LineItemOrder, bool Required = false, bool Multiple = false, int? MaximumLength = null, int? DecimalPlaces = null, IReadOnlyList<string>? Choices = null, bool DeliverValue = true);
