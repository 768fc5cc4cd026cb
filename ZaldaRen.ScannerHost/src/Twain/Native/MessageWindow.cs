using System.Runtime.InteropServices;

namespace ZaldaRen.ScannerHost.Twain.Native;

/// <summary>
/// A hidden popup window that source UIs are parented to, and the pump that offers this
/// thread's messages to the source before they are dispatched.
/// </summary>
internal sealed class MessageWindow : IDisposable
{
	private const string ClassName = "ZaldaRenScannerHost";

	// Kept in a static field so the delegate outlives the registered class.
	private static readonly NativeMethods.WindowProc Proc = NativeMethods.DefWindowProc;

	public MessageWindow()
	{
		var instance = NativeMethods.GetModuleHandle(null);

		var window = new NativeMethods.WindowClass
		{
			Size      = (uint)Marshal.SizeOf<NativeMethods.WindowClass>(),
			Proc      = Proc,
			Instance  = instance,
			ClassName = ClassName,
		};
		NativeMethods.RegisterClassEx(ref window);

		// Style 0x80000000 is WS_POPUP with zero size and no WS_VISIBLE, so the window never shows
		// but can still parent a source UI and own its messages.
		Handle = NativeMethods.CreateWindowEx(
			0,
			ClassName,
			"ZaldaRen scanner",
			0x80000000u,
			0, 0, 0, 0,
			IntPtr.Zero,
			IntPtr.Zero,
			instance,
			IntPtr.Zero);

		if (Handle == IntPtr.Zero) throw new System.ComponentModel.Win32Exception(Marshal.GetLastWin32Error(), "The scanning window could not be created");
	}

	public IntPtr Handle { get; }

	/// <summary>
	/// Waits up to <paramref name="wait"/> for a message, then hands every one that is waiting to
	/// <paramref name="offer"/>. Whatever comes back false is dispatched as the OS intends.
	/// </summary>
	public void Pump(TimeSpan wait, Func<Win32Message, bool> offer)
	{
		Guard.NotNull(offer, nameof(offer));

		// The wait returns early when input arrives; negative spans clamp to 0, which polls
		// without blocking.
		NativeMethods.MsgWaitForMultipleObjectsEx(
			0u,
			null,
			(uint)Math.Max(0, wait.TotalMilliseconds),
			NativeMethods.QsAllInput,
			NativeMethods.MwmoInputAvailable);

		// With nothing waiting, the offer still gets one empty message addressed to this window.
		var any = false;
		// A null hwnd with PM_REMOVE drains every message queued for this thread, not just those
		// for this window, so each is offered before dispatch.
		while (NativeMethods.PeekMessage(out var raw, IntPtr.Zero, 0, 0, NativeMethods.PmRemove))
		{
			any = true;
			if (offer(raw)) continue;
			NativeMethods.TranslateMessage(ref raw);
			NativeMethods.DispatchMessage(ref raw);
		}

		// A source may only post its events while handling a message, so an idle round still hands
		// it one zero message to poll with.
		if (!any) offer(new Win32Message { Hwnd = Handle, Message = 0 });
	}

	public void Dispose() => NativeMethods.DestroyWindow(Handle);
}
