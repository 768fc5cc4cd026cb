using System.Text.Json;
using ZaldaRen.DocumentEngine;

/// <summary>
/// Protects or unprotects a value with Windows data protection for the current
/// user. The value arrives as base64 on standard input and leaves as base64 on
/// standard output.
/// </summary>
internal static class SecretProtect
{
    internal const string Switch = "--secret";
    internal const string EntropySwitch = "--entropy";

    private const string Usage =
        "Usage: ZaldaRen.DocumentEngine.exe --secret protect|unprotect [--entropy <base64>], "
        + "the value as base64 on standard input.";

    // Far above any key this protects, yet a bound. A file standing where the
    // parent expects the reply would otherwise be read into memory whole.
    internal const int MaximumInputCharacters = 4 * 1024 * 1024;

    internal static bool IsRequested(string[] args)
    {
        return args.Length > 0 && args[0].Equals(Switch, StringComparison.OrdinalIgnoreCase);
    }

    internal static int Run(string[] args)
    {
        return Run(args, Console.In, Console.Out, Console.Error);
    }

    internal static int Run(string[] args, TextReader input, TextWriter output, TextWriter error)
    {
        if ((args.Length is not 2 and not 4)
            || !IsRequested(args)
            || (args.Length == 4 && !args[2].Equals(EntropySwitch, StringComparison.OrdinalIgnoreCase)))
        {
            error.WriteLine(Usage);
            return 2;
        }

        var protect = args[1].Equals("protect", StringComparison.OrdinalIgnoreCase);
        if (!protect && !args[1].Equals("unprotect", StringComparison.OrdinalIgnoreCase))
        {
            error.WriteLine(Usage);
            return 2;
        }

        byte[]? entropy = null;
        byte[]? data = null;
        try
        {
            if (args.Length == 4)
            {
                entropy = Convert.FromBase64String(args[3]);
            }

            // One extra character arrives only when the bound is exceeded, which is
            // the whole point of reading that way.
            var buffer = new char[MaximumInputCharacters + 1];
            var received = input.ReadBlock(buffer, 0, buffer.Length);
            if (received > MaximumInputCharacters)
            {
                error.WriteLine("The value on standard input is too large.");
                return 2;
            }

            data = Convert.FromBase64String(new string(buffer, 0, received).Trim());
            Array.Clear(buffer);
        }
        catch (FormatException)
        {
            error.WriteLine("The value on standard input, or the entropy, is not base64.");
            return 2;
        }

        try
        {
            var produced = protect
                ? System.Security.Cryptography.ProtectedData.Protect(
                    data,
                    entropy,
                    System.Security.Cryptography.DataProtectionScope.CurrentUser)
                : System.Security.Cryptography.ProtectedData.Unprotect(
                    data,
                    entropy,
                    System.Security.Cryptography.DataProtectionScope.CurrentUser);

            output.WriteLine(Convert.ToBase64String(produced));
            output.Flush();

            // The unprotected copy was the key, and it has left through the pipe;
            // none of that bytes keep wandering in memory afterwards.
            if (!protect)
            {
                System.Security.Cryptography.CryptographicOperations.ZeroMemory(produced);
            }

            return 0;
        }
        catch (System.Security.Cryptography.CryptographicException refusal)
        {
            error.WriteLine($"Windows data protection refused to {(protect ? "protect" : "unprotect")} the value (0x{refusal.HResult:X8}).");
            return 1;
        }
        finally
        {
            System.Security.Cryptography.CryptographicOperations.ZeroMemory(data);
        }
    }
}

/// <summary>
/// Moves the data store's file from one data root to another and reports the
/// outcome as one JSON object on standard output.
/// </summary>
internal static class StoreRelocation
{
    internal const string Switch = "--relocate-store";

    internal static bool IsRequested(string[] args)
    {
        return args.Length > 0 && args[0].Equals(Switch, StringComparison.OrdinalIgnoreCase);
    }

    internal static int Run(string[] args)
    {
        return Run(args, Console.Out, Console.Error);
    }

    internal static int Run(string[] args, TextWriter output, TextWriter error)
    {
        if (args.Length != 3
            || !IsRequested(args)
            || !Path.IsPathFullyQualified(args[1])
            || !Path.IsPathFullyQualified(args[2]))
        {
            error.WriteLine("Usage: ZaldaRen.DocumentEngine.exe --relocate-store "
                + "<full data root path> <full path of the data root it moves to>");
            return 2;
        }

        try
        {
            var moved = DocumentStore.RelocateStoreFile(
                Path.Combine(args[1], "zaldaren.db"),
                args[2]);
            output.WriteLine(JsonSerializer.Serialize(new
            {
                moved = true,
                from = moved.From,
                to = moved.To,
                rows = moved.Rows,
                tables = moved.Tables,
            }));
            output.Flush();
            return 0;
        }
        catch (Exception failure) when (failure is IOException
            or UnauthorizedAccessException or ArgumentException or InvalidOperationException
            or Microsoft.Data.Sqlite.SqliteException)
        {
            output.WriteLine(JsonSerializer.Serialize(new
            {
                moved = false,
                detail = $"The store's paths were not moved ({failure.GetType().Name}: {failure.Message}).",
            }));
            output.Flush();
            return 1;
        }
    }
}
