/*
 * Returns a non-null reference unchanged. A null value throws ArgumentNullException naming it.
 */
namespace ZaldaRen.ScannerHost.Twain;

internal static class Guard
{
    public static T NotNull<T>(T value, string name)
        where T : class => value ?? throw new ArgumentNullException(name);
}
