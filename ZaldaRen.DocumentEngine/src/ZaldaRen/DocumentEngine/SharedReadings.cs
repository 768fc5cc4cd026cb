namespace ZaldaRen.DocumentEngine;

/// <summary>
/// One reader per key: who asks while a reading for that key is under way waits for it and is given
/// its answer.
///
/// <para>Never a failure standing in for a result. An ask that waits on a reading which fails reads
/// again itself instead of being handed that reading's failure. A reading that already began before
/// an ask arrived is not joined; that ask starts a reading of its own.</para>
/// </summary>
internal sealed class SharedReadings<T>
{
    private readonly Dictionary<string, Reading> _readings = new(StringComparer.Ordinal);
    private long _clock;

    public T Read(string key, Func<IDisposable> enterGate, Func<T> read, Action<string>? beforeGate = null)
    {
        // Each ask draws a ticket from the same clock that stamps Began, so an ask can tell
        // whether the reading it found started before it arrived.
        var ticket = Interlocked.Increment(ref _clock);
        Reading reading;
        bool leads;
        lock (_readings)
        {
            // A new reading replaces the entry when none exists, or when the one found had already
            // begun before this ticket. Such an ask leads its own reading, because joining it
            // could hand over data read before the ask arrived.
            leads = !_readings.TryGetValue(key, out reading!) || reading.Began != 0 && reading.Began < ticket;
            if (leads)
            {
                _readings[key] = reading = new Reading();
            }
        }

        if (!leads)
        {
            lock (reading)
            {
                while (!reading.Finished)
                {
                    Monitor.Wait(reading);
                }
                if (reading.Answered)
                {
                    return reading.Value!;
                }
            }
            // The leader failed or threw, so this waiter reads for itself, without the gate or
            // sharing.
            return read();
        }

        try
        {
            // Before the wait for the gate, not after it, so a cancellation that came while this ask
            // was queued is observed before it waits.
            beforeGate?.Invoke(key);
            using (enterGate())
            {
                lock (_readings)
                {
                    reading.Began = Interlocked.Increment(ref _clock);
                }

                var result = read();
                lock (reading)
                {
                    reading.Value = result;
                    reading.Answered = true;
                }
                return result;
            }
        }
        finally
        {
            // The entry is removed only if it is still this reading, since a later leader may have
            // replaced it.
            lock (_readings)
            {
                if (_readings.TryGetValue(key, out var current) && ReferenceEquals(current, reading))
                {
                    _readings.Remove(key);
                }
            }
            lock (reading)
            {
                // Finished is set even on failure, so waiters always wake up. They find Answered
                // false and read for themselves.
                reading.Finished = true;
                Monitor.PulseAll(reading);
            }
        }
    }

    private sealed class Reading
    {
        public long Began;
        public bool Finished;
        public bool Answered;
        public T? Value;
    }
}
