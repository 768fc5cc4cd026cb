/*
 * Tracks each in-flight request by id in a concurrent dictionary: Begin registers it at the first
 * waiting stage, Stage moves it along and restarts its stage clock, End drops it, and Now
 * snapshots the others oldest first with whole seconds elapsed overall and at the current stage.
 */
using System.Collections.Concurrent;
using System.Diagnostics;

namespace ZaldaRen.DocumentEngine;

/// <summary>What the engine is doing right now, for every attempt in flight.</summary>
public sealed record RequestInFlight(string Command, string? JobId, string Stage, int Seconds, int SecondsAtStage);

/// <summary>Requests in flight inside the engine, with the stage each one is at.</summary>
internal sealed class EngineRequestsInFlight
{
	public EngineRequestsInFlight()
	{
	}

	internal const string WaitingForCapacity = "waiting-for-capacity";
	internal const string WaitingForReaderSlot = "waiting-for-reader-slot";
	internal const string WaitingForWorkerSlot = "waiting-for-worker-slot";
	internal const string WaitingForLearningSlot = "waiting-for-learning-slot";
	internal const string WaitingForJobAdmission = "waiting-for-job-admission";
	internal const string Working = "working";

	private readonly ConcurrentDictionary<string, Entry> _requests
		= new ConcurrentDictionary<string, Entry>(StringComparer.Ordinal);

	/// <summary>
	/// Overwrites any entry with the same id, resetting its stage and both clocks.
	/// </summary>
	internal void Begin(string id, string command, string? jobId)
	{
		_requests[id] = new Entry(command, jobId, Stopwatch.GetTimestamp());
	}

	/// <summary>
	/// Ignored for ids never begun or already ended, so a late stage report cannot bring a request
	/// back.
	/// </summary>
	internal void Stage(string id, string stage)
	{
		if (!_requests.TryGetValue(id, out Entry? entry))
		{
			return;
		}

		entry.Stage = stage;
		entry.StageStarted = Stopwatch.GetTimestamp();
	}

	internal void End(string id)
	{
		_requests.TryRemove(id, out _);
	}

	/// <summary>
	/// Leaves out the caller's own id; seconds are truncated, so 1.9 seconds reads as 1.
	/// </summary>
	internal IReadOnlyList<RequestInFlight> Now(string asking)
	{
		List<RequestInFlight> list = new List<RequestInFlight>();
		foreach (Entry entry in _requests
			.Where(pair => !pair.Key.Equals(asking, StringComparison.Ordinal))
			.Select(pair => pair.Value)
			.OrderBy(entry => entry.Started))
		{
			int seconds = (int)Stopwatch.GetElapsedTime(entry.Started).TotalSeconds;
			int atStage = (int)Stopwatch.GetElapsedTime(entry.StageStarted).TotalSeconds;
			list.Add(new RequestInFlight(entry.Command, entry.JobId, entry.Stage, seconds, atStage));
		}

		return list.AsReadOnly();
	}

	private sealed record Entry(string Command, string? JobId, long Started)
	{
		public string Stage { get; set; } = WaitingForCapacity;

		/// <summary>
		/// A new entry's stage clock starts at the same instant as its overall clock.
		/// </summary>
		public long StageStarted { get; set; } = Started;
	}
}
