using System.Runtime.InteropServices;

namespace ZaldaRen.ScannerHost.Twain.Native;

/// <summary>
/// The data source manager, loaded by full path from the first candidate that provides one.
/// </summary>
internal sealed class DsmLibrary : IDisposable
{
	private readonly IntPtr module;

	private DsmLibrary(IntPtr module, string path, NativeMethods.DsmEntryProc entry)
	{
		this.module = module;
		Path  = path;
		Entry = entry;
	}

	public string Path { get; }
	public NativeMethods.DsmEntryProc Entry { get; }

	/// <summary>
	/// Where to look, in order: beside the host binary, so a packager can ship a known-good DSM;
	/// twaindsm.dll in System32; and for a 32-bit host the legacy twain_32.dll in the Windows
	/// directory.
	/// </summary>
	public static IReadOnlyList<string> Candidates(bool is32Bit, string windows, string beside)
	{
		// The order matters, because Load stops at the first one that loads and exports DSM_Entry.
		var paths = new List<string>
		{
			System.IO.Path.Combine(beside, "twaindsm.dll"),
			System.IO.Path.Combine(windows, "System32", "twaindsm.dll"),
		};

		if (is32Bit)
		{
			paths.Add(System.IO.Path.Combine(windows, "twain_32.dll"));
		}

		return paths;
	}

	/// <summary>Null when none of the candidates loads; each failure is noted.</summary>
	public static DsmLibrary? Load(IEnumerable<string> candidates, Action<string> note)
	{
		Guard.NotNull(candidates, nameof(candidates));

		// Paths that do not exist are skipped without a note, so an empty result from Load can
		// leave no notes at all.
		foreach (var path in candidates.Where(File.Exists))
		{
			// Flag 8 is LOAD_WITH_ALTERED_SEARCH_PATH, so the DSM's own dependencies are resolved
			// from its directory rather than the host's.
			var module = NativeMethods.LoadLibraryEx(path, IntPtr.Zero, 8u);
			if (module == IntPtr.Zero)
			{
				note($"{path} did not load (error {Marshal.GetLastWin32Error()})");
				continue;
			}

			var entry = NativeMethods.GetProcAddress(module, "DSM_Entry");
			if (entry == IntPtr.Zero)
			{
				// Free the module at once, so a candidate without the entry point is not left
				// loaded.
				NativeMethods.FreeLibrary(module);
				note($"{path} has no DSM_Entry");
				continue;
			}

			return new DsmLibrary(module, path, Marshal.GetDelegateForFunctionPointer<NativeMethods.DsmEntryProc>(entry));
		}

		return null;
	}

	public void Dispose() => NativeMethods.FreeLibrary(module);
}
