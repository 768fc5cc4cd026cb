/*
 * Finds the data source manager library and wraps it for the session. Candidates are built from
 * SystemRoot and the application base directory, and the legacy library is added only in a 32-bit
 * process. The first candidate that loads is used, a hidden message window is created for it, and
 * NativeDsm is wrapped in Owned. Owned forwards each IDsm call unchanged and, on Dispose, tears
 * down the DSM, then the window, then the library.
 */
namespace ZaldaRen.ScannerHost.Twain.Native;

/// <summary>
/// Opens the native data source manager; null when no candidate library loads.
/// </summary>
public static class NativeManager
{
	public static Session.IDsm? Open(Action<string> note, out string? path)
	{
		Guard.NotNull(note, nameof(note));

		// Falls back to a fixed Windows directory when SystemRoot is unset.
		var windows = Environment.GetEnvironmentVariable("SystemRoot") ?? @"C:\Windows";
		// A pointer size of 4 means a 32-bit process, which adds the legacy twain_32.dll
		// candidate.
		var library = DsmLibrary.Load(DsmLibrary.Candidates(System.IntPtr.Size == 4, windows, AppDomain.CurrentDomain.BaseDirectory), note);

		// Set before the null check, so callers get a null path when nothing loaded.
		path = library?.Path;

		if (library == null) return null;

		// Created only once a library has loaded; its constructor throws if the window cannot be
		// made.
		var window = new MessageWindow();
		return new Owned(new NativeDsm(library, window, note), window, library);
	}

	/// <summary>Owns the window and the library, both of which live as long as the DSM they feed.</summary>
	private sealed class Owned : Session.IDsm, IDisposable
	{
		private readonly NativeDsm dsm;
		private readonly MessageWindow window;
		private readonly DsmLibrary library;

		public Owned(NativeDsm dsm, MessageWindow window, DsmLibrary library)
		{
			this.dsm = dsm;
			this.window = window;
			this.library = library;
		}

		public Session.TwainReply OpenManager() => dsm.OpenManager();

		public void CloseManager() => dsm.CloseManager();

		public IReadOnlyList<Session.TwainSourceInfo> Sources() => dsm.Sources();

		public Session.TwainReply OpenSource(string? name) => dsm.OpenSource(name);

		public void CloseSource() => dsm.CloseSource();

		public Session.TwainReply Get(ushort cap, out Session.CapReading? reading) => dsm.Get(cap, out reading);

		public Session.TwainReply Set(ushort cap, ushort itemType, double value) => dsm.Set(cap, itemType, value);

		public Session.TwainReply Enable(bool showUi) => dsm.Enable(showUi);

		public Session.TwainReply Disable() => dsm.Disable();

		public Session.DsEvent WaitForEvent(TimeSpan wait) => dsm.WaitForEvent(wait);

		public Session.TwainReply Transfer(Session.TransferMechanism mechanism, out Session.TwainImage? image)
			=> dsm.Transfer(mechanism, out image);

		public Session.TwainReply EndTransfer(out int pending) => dsm.EndTransfer(out pending);

		public Session.TwainReply StopFeeder(out int pending) => dsm.StopFeeder(out pending);

		public Session.TwainReply ResetTransfers() => dsm.ResetTransfers();

		public Session.PageSide ReadPageSide() => dsm.ReadPageSide();

		public void Dispose()
		{
			// Disposed before the window it was parented to, and before the library whose entry
			// point it calls.
			dsm.Dispose();
			window.Dispose();

			// Unloading while our manager is open would strand its callbacks.
			if (!dsm.ManagerOpen) library.Dispose();
		}
	}
}
