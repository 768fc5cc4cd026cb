using System.Collections.Concurrent;
using System.Globalization;
using System.Text.RegularExpressions;
using System.Threading;

namespace ZaldaRen.DocumentEngine;

/// <summary>
/// The date order one thread of control reads a date with, which is
/// only ever that thread of control's — never the machine's.
/// </summary>
/// <remarks>
/// Configuration names the one order an ambiguous written date is
/// read in, and the order is the job's — alike on the service that
/// carried it across and where it is proven. Because the order is
/// adopted verbatim, never recomputed from a machine's own culture, a
/// machine whose culture reads a date the other way has no sway over
/// what a job extracts. The order flows by
/// <see cref="AsyncLocal{T}" />: across awaits that continue, into
/// tasks the awaiting code starts and is still waiting on; and it
/// does not cross a task that was queued ahead of the install and
/// only then begins.
/// </remarks>
internal static class JobDateOrder
{
    /// <summary>
    /// The chain of scopes is held per async flow, so each job's reading is its own and an inner
    /// install sees the outer one through Outer.
    /// </summary>
    private static readonly AsyncLocal<Scope?> Current = new();

    /// One culture per planner, built once — the planner reads its
    /// culture once per parsed value, and a fresh one would put a
    /// lock and a settings lookup in front of every token beyond
    /// what the job asked of it.
    private static readonly ConcurrentDictionary<(string Planner, DateOrder Order), CultureInfo> Cultures = new();

    /// <summary>
    /// Reads the order a token left with <c>TryParseExact</c> sees,
    /// or <see langword="null" /> when none is in effect — the one
    /// nothing has adopted, and for which
    /// <see cref="Effective" /> reads the machine's own date order,
    /// which is all there is to choose when the job named none.
    /// </summary>
    internal static DateOrder? Active
        => Live(Current.Value)?.Order;

    /// <summary>
    /// The time zone the job ran a date with — the one it read its
    /// reception stamp on and that travels with the
    /// order the same way it does.
    /// </summary>
    internal static string? ActiveTimeZoneId
        => Live(Current.Value)?.TimeZoneId;

    /// <summary>
    /// The culture for the order in effect, or <see langword="null" />
    /// where none is.
    /// </summary>
    internal static CultureInfo? ActiveCulture
        => Live(Current.Value)?.Culture;

    /// <summary>
    /// The same culture on a reading that proves one and keeps
    /// every other thing about the culture — its month and day
    /// names in particular, because the body language a date
    /// appears in is whatever the paper is printed in, not what
    /// the machine's date-order setting names. Built once per
    /// culture and order; it is read only, so the one instance
    /// serves every parse the job makes.
    /// </summary>
    internal static CultureInfo? Culture(DateOrder? order)
        => order switch
        {
            DateOrder d => Cultures.GetOrAdd(
                (CultureInfo.CurrentCulture.Name, d),
                static (key, source) =>
                {
                    // The current culture is cloned so the machine's own culture is never altered,
                    // and everything but the short date pattern comes from it, month and day names
                    // included.
                    var culture = (CultureInfo)source.Clone();
                    // For example, with DayFirst the short pattern becomes "d/M/yyyy", so
                    // "3/4/2024" reads as the 3rd of April; with any order other than DayFirst or
                    // YearFirst it is month-first.
                    culture.DateTimeFormat.ShortDatePattern = key.Order switch
                    {
                        DateOrder.DayFirst => "d/M/yyyy",
                        DateOrder.YearFirst => "yyyy/M/d",
                        _ => "M/d/yyyy"
                    };
                    // Read-only so the one cached instance can be shared across threads and jobs
                    // without any of them changing it.
                    return CultureInfo.ReadOnly(culture);
                },
                CultureInfo.CurrentCulture),
            _ => null
        };

    /// <summary>
    /// Whether the culture a value owns is one this names the
    /// order of its own fields in (year, month, day) rather than
    /// one method-level patterns supersede.
    /// </summary>
    internal static bool StatesYearFirst(CultureInfo culture)
        => Cultures.TryGetValue(
               (CultureInfo.CurrentCulture.Name, DateOrder.YearFirst), out var own)
           && ReferenceEquals(own, culture);

    /// <summary>
    /// Restates month-first patterns day-first where the order in
    /// effect is day-first. A pattern that puts the year before the
    /// month is not touched, and any other order leaves the patterns
    /// as they are.
    /// </summary>
    internal static string[] Formats(
        string[] monthFirst, DateOrder? order = null)
    {
        // An explicit order wins over the one in effect; patterns come back as they are whenever
        // the order is not day-first, null included.
        if ((order ?? Active) != DateOrder.DayFirst)
            return monthFirst;
        // Only day and month tokens joined by "/" or "-" are swapped, so "MM/dd/yyyy" becomes
        // "dd/MM/yyyy" while "yyyy-MM-dd" is left alone.
        return monthFirst.Select(format => YearFirst(format)
            ? format
            : Regex.Replace(format, "(M+)([/-])(d+)", "$3$2$1"))
            .ToArray();
    }

    /// <summary>
    /// True when a 'y' comes before the first 'M', or there is a 'y' and no 'M' at all; a pattern
    /// with no 'y' is never year-first.
    /// </summary>
    private static bool YearFirst(string format)
    {
        var year = format.IndexOf('y', StringComparison.Ordinal);
        var month = format.IndexOf('M', StringComparison.Ordinal);
        return year >= 0 && (month < 0 || year < month);
    }

    /// <summary>
    /// The culture one parse is to be read with: the one a value
    /// owns where it owns one (<see cref="Culture" />), and
    /// otherwise the job's reading or the machine's own.
    /// </summary>
    internal static CultureInfo For(DateOrder? order)
        => Culture(order) ?? Effective;

    /// <summary>
    /// The culture a parse must be given: the job's own where it has
    /// one, the machine's own where it does not.
    /// </summary>
    internal static CultureInfo Effective
        => ActiveCulture ?? CultureInfo.CurrentCulture;

    /// <summary>
    /// Installs the order every date in this thread of control is to
    /// be read with until the returned scope is disposed. Naming none
    /// lets the machine's own order stand — the pre-existing behaviour
    /// of every job that does not carry one.
    /// </summary>
    internal static IDisposable Use(DateOrder? order)
        => Use(order, timeZoneId: null);

    /// <summary>
    /// As <see cref="Use(DateOrder?)" />, and travelling with the
    /// order the time zone a job reads its reception stamp on.
    /// </summary>
    internal static IDisposable Use(DateOrder? order, string? timeZoneId)
    {
        // Disposed scopes are skipped first, so a dead outer scope never decides whether a new one
        // is needed.
        var outer = Live(Current.Value);
        // With nothing to install and nothing in effect, the shared no-op scope saves an
        // allocation and leaves the flow untouched.
        if (order == null && timeZoneId == null && outer == null)
            return NoScope.Instance;

        // An explicit null order still gets a scope when an outer one is live, so it masks the
        // outer order instead of inheriting it.
        var scope = new Scope(order, timeZoneId, null, outer);
        Current.Value = scope;
        return scope;
    }

    /// <summary>
    /// Installs a job's own reading, as
    /// <see cref="Use(DateOrder?, string?)" />.
    /// </summary>
    internal static IDisposable Use(JobDefinition job)
        => Use(job.DateOrder, job.TimeZoneId);

    /// <summary>
    /// Installs a reading resolved when this thread of control
    /// first asks it. The answer is settled once, at the first
    /// asking, and travels with it like any other order.
    /// </summary>
    internal static IDisposable Use(Func<(DateOrder?, string?)> read)
    {
        // The reader is not called here; it runs only when Order or TimeZoneId is first read.
        var scope = new Scope(null, null, read, Live(Current.Value));
        Current.Value = scope;
        return scope;
    }

    /// <summary>
    /// The innermost scope still in effect, where it is one.
    /// </summary>
    /// <remarks>
    /// A scope that has been disposed is not in effect, whatever
    /// its place in the chain says: a scope disposed out of order
    /// while another is the innermost one — one kept by await
    /// state that outlived it — is skipped for good rather than
    /// reinstated by the one still running, because an order a
    /// job has ended must not decide what a date on a different
    /// job means.
    /// </remarks>
    private static Scope? Live(Scope? scope)
    {
        // An ended scope can still be the flow's value, or sit in another scope's Outer chain,
        // when it was disposed from a different flow, so ended links are walked past.
        while (scope is { Ended: true })
            scope = scope.Outer;

        return scope;
    }

    private sealed class Scope(
        DateOrder? order,
        string? timeZoneId,
        Func<(DateOrder?, string?)>? read,
        Scope? outer) : IDisposable
    {
        private readonly object _gate = new();
        private Func<(DateOrder?, string?)>? _read = read;
        private DateOrder? _order = order;
        private string? _timeZoneId = timeZoneId;

        /// <summary>
        /// A volatile flag, read by <see cref="Live" /> without the lock.
        /// </summary>
        public volatile bool Ended;

        private void Settle()
        {
            // Fast path: once settled, reads take no lock.
            if (System.Threading.Volatile.Read(ref _read) == null)
                return;

            lock (_gate)
            {
                // Checked again under the lock, so two threads reading at once run the reader only
                // once.
                var read = _read;
                if (read == null)
                    return;

                (_order, _timeZoneId) = read();
                // Cleared only after both fields are assigned, so a reader that sees null on the
                // fast path also sees the settled values. If the reader throws, _read stays set
                // and the next read tries again.
                System.Threading.Volatile.Write(ref _read, null);
            }
        }

        public DateOrder? Order
        {
            get
            {
                Settle();
                return _order;
            }
        }

        public string? TimeZoneId
        {
            get
            {
                Settle();
                return _timeZoneId;
            }
        }

        public CultureInfo? Culture => JobDateOrder.Culture(Order);

        public Scope? Outer { get; } = outer;

        public void Dispose()
        {
            // Marked ended first, so other flows still holding this scope skip it through Live
            // even if the value below is left alone.
            Ended = true;
            // The value is restored only when this scope is the innermost one in the calling flow;
            // otherwise the flow's current scope stays, and this one is skipped as ended.
            if (ReferenceEquals(Current.Value, this))
                Current.Value = Live(Outer);
        }
    }

    private sealed class NoScope : IDisposable
    {
        public static readonly NoScope Instance = new();

        public void Dispose()
        {
            // Nothing was installed, so there is nothing to undo.
        }
    }
}
