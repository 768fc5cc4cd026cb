namespace ZaldaRen.ServiceHost;

/// <summary>
/// A verb's options as given on the command line: switches that stand alone, and options that
/// take the value after them. Anything else, or an option given twice, is a usage error.
/// </summary>
internal sealed class CommandOptions
{
    private readonly HashSet<string> switches = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, string> values = new(StringComparer.OrdinalIgnoreCase);

    /// <exception cref="ArgumentException">An unknown option, one given twice, or one without its value.</exception>
    internal static CommandOptions Parse(IEnumerable<string> arguments, IReadOnlyCollection<string> switches, IReadOnlyCollection<string>? values = null)
    {
        var options = new CommandOptions();
        using var next = arguments.GetEnumerator();
        while (next.MoveNext())
        {
            var name = next.Current;
            if (switches.Contains(name, StringComparer.OrdinalIgnoreCase))
            {
                if (!options.switches.Add(name))
                    throw new ArgumentException(name + " is given twice.");
            }
            else if (values?.Contains(name, StringComparer.OrdinalIgnoreCase) == true)
            {
                if (!next.MoveNext() || next.Current.StartsWith("--", StringComparison.Ordinal))
                    throw new ArgumentException(name + " needs a value.");
                if (!options.values.TryAdd(name, next.Current))
                    throw new ArgumentException(name + " is given twice.");
            }
            else
            {
                throw new ArgumentException("Unknown option: " + name);
            }
        }
        return options;
    }

    internal bool Has(string name) => switches.Contains(name);

    internal string? Optional(string name) => values.GetValueOrDefault(name);

    /// <exception cref="ArgumentException">The option was not given.</exception>
    internal string Required(string name) =>
        Optional(name) ?? throw new ArgumentException(name + " is required.");
}
