/*
 * Times the setup step's type design and document reading against one shared stopwatch and writes
 * progress lines to the engine log. The counter and both dictionaries are touched only under one
 * lock, so Designed and Read can run on several threads; log writes happen outside that lock.
 * Summary snapshots the collected reads and prints per-type spans, a tail figure for the last
 * documents read and a closing phase line.
 */
using System.Diagnostics;

namespace ZaldaRen.DocumentEngine;

internal sealed class SetupStepTimes
{
	private readonly Stopwatch _clock;

	private readonly object _gate;

	/// <summary>
	/// Keyed by type name, ignoring case, with the earliest start, latest end and read count merged
	/// across every read of that type.
	/// </summary>
	private readonly Dictionary<string, (double Start, double End, int Reads)> _reads;

	/// <summary>
	/// Latest finish time per document number, which Summary uses for the tail figure.
	/// </summary>
	private readonly Dictionary<int, double> _documentLastRead;

	private int _typesDesigned;

	internal double Now => _clock.Elapsed.TotalSeconds;

	public SetupStepTimes(Stopwatch clock)
	{
		_clock = clock;
		_gate = new object();
		_reads = new Dictionary<string, (double, double, int)>(StringComparer.OrdinalIgnoreCase);
		_documentLastRead = new Dictionary<int, double>();
	}

	internal void Designed(int typeCount, double startedAt)
	{
		int designed;
		lock (_gate)
		{
			// Incrementing under the lock gives each caller a distinct ordinal, so the closing
			// line is written by the call whose ordinal equals typeCount.
			designed = ++this._typesDesigned;
		}
		// The constructor arguments match the total length of the literal pieces (54 characters)
		// and the count of formatted values (4).
		EngineLogLine engineLogLine = new EngineLogLine(54, 4);
		engineLogLine.AppendLiteral("Setup step: type ");
		engineLogLine.AppendFormatted(designed);
		engineLogLine.AppendLiteral(" of ");
		engineLogLine.AppendFormatted(typeCount);
		engineLogLine.AppendLiteral(" designed in ");
		engineLogLine.AppendFormatted(Now - startedAt);
		engineLogLine.AppendLiteral(" s (setup clock ");
		engineLogLine.AppendFormatted(Now);
		engineLogLine.AppendLiteral(" s).");
		EngineLog.Write(engineLogLine);
		if (designed == typeCount)
		{
			engineLogLine = new EngineLogLine(38, 2);
			engineLogLine.AppendLiteral("Setup step: all ");
			engineLogLine.AppendFormatted(typeCount);
			engineLogLine.AppendLiteral(" types designed at ");
			engineLogLine.AppendFormatted(Now);
			engineLogLine.AppendLiteral(" s.");
			EngineLog.Write(engineLogLine);
		}
	}

	internal void Read(string type, int document, double startedAt)
	{
		// The time is read before the lock is taken, so waiting on the lock does not stretch the
		// recorded end.
		double now = Now;
		lock (_gate)
		{
			// Example: an existing (2.0, 5.0, 3) merged with a read that started at 1.5 and ends
			// now at 4.0 becomes (1.5, 5.0, 4).
			_reads[type] = (_reads.TryGetValue(type, out (double Start, double End, int Reads) value) ? (Math.Min(value.Start, startedAt), Math.Max(value.End, now), value.Reads + 1) : (startedAt, now, 1));
			_documentLastRead[document] = now;
		}
	}

	internal void Summary(int documents, string phase)
	{
		(double Start, double End, int Reads)[] reads;
		double[] lastReads;
		lock (_gate)
		{
			reads = _reads.Values.ToArray();
			lastReads = _documentLastRead.Values.Order().ToArray();
		}
		int index = 0;
		foreach (var read in reads.OrderBy(((double Start, double End, int Reads) read) => read.Start))
		{
			EngineLogLine engineLogLine = new EngineLogLine(59, 6);
			engineLogLine.AppendLiteral("Setup step: reading of type ");
			engineLogLine.AppendFormatted(++index);
			engineLogLine.AppendLiteral(" of ");
			engineLogLine.AppendFormatted(reads.Length);
			engineLogLine.AppendLiteral(" ran ");
			engineLogLine.AppendFormatted(read.Start);
			engineLogLine.AppendLiteral(" s to ");
			engineLogLine.AppendFormatted(read.End);
			engineLogLine.AppendLiteral(" s (");
			engineLogLine.AppendFormatted(read.End - read.Start);
			engineLogLine.AppendLiteral(" s, ");
			engineLogLine.AppendFormatted(read.Reads);
			engineLogLine.AppendLiteral(" reads).");
			EngineLog.Write(engineLogLine);
		}
		if (lastReads.Length != 0)
		{
			// cut marks roughly the 95th percentile of sorted finish times. With 20 documents,
			// floor(19) - 1 gives 18, so the line reports the last 1 document and the gap from
			// lastReads[18] to lastReads[19]. With one document, cut clamps to 0.
			int cut = Math.Max(0, (int)Math.Floor((double)lastReads.Length * 0.95) - 1);
			EngineLogLine engineLogLine = new EngineLogLine(74, 6);
			engineLogLine.AppendLiteral("Setup step: ");
			engineLogLine.AppendFormatted(lastReads.Length);
			engineLogLine.AppendLiteral(" of ");
			engineLogLine.AppendFormatted(documents);
			engineLogLine.AppendLiteral(" documents read by ");
			engineLogLine.AppendFormatted(lastReads[lastReads.Length - 1]);
			engineLogLine.AppendLiteral(" s; the last ");
			engineLogLine.AppendFormatted(lastReads.Length - 1 - cut);
			engineLogLine.AppendLiteral(" took ");
			engineLogLine.AppendFormatted(lastReads[lastReads.Length - 1] - lastReads[cut]);
			engineLogLine.AppendLiteral(" s after the first ");
			engineLogLine.AppendFormatted(cut + 1);
			engineLogLine.AppendLiteral(".");
			EngineLog.Write(engineLogLine);
		}
		EngineLogLine engineLogLine2 = new EngineLogLine(19, 2);
		engineLogLine2.AppendLiteral("Setup step: ");
		engineLogLine2.AppendFormatted(EngineLogTerm.Word(phase));
		engineLogLine2.AppendLiteral(" at ");
		engineLogLine2.AppendFormatted(Now);
		engineLogLine2.AppendLiteral(" s.");
		EngineLog.Write(engineLogLine2);
	}
}
