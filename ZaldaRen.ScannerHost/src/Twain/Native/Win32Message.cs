using System.Runtime.InteropServices;

namespace ZaldaRen.ScannerHost.Twain.Native;

/// <summary>
/// A window message as the thread's queue hands it out (MSG), offered to an enabled source before dispatch.
/// </summary>
[StructLayout(LayoutKind.Sequential)]
internal struct Win32Message
{
	public IntPtr Hwnd;
	public uint Message;
	public IntPtr WParam;
	public IntPtr LParam;
	public uint Time;
	public int X;
	public int Y;
}
