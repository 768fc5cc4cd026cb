/*
 * Records for an automatic export hold and for export settings paired with their destination
 * binding.
 */
using System;

namespace ZaldaRen.DocumentEngine;

public sealed record ExportAutomaticHold(string Code, string Message, DateTimeOffset HeldAtUtc);

public sealed record ExportConfigurationResult(ExportJobSettings Settings, JobDestinationBinding Binding);
