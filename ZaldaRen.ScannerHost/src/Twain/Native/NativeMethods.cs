using System.Runtime.InteropServices;

namespace ZaldaRen.ScannerHost.Twain.Native;

/// <summary>
/// The kernel32 and user32 calls the host makes, and the shapes of the data source manager's entry points.
/// </summary>
internal static class NativeMethods
{
	public const uint MovableZeroInit = 0x0042; // GMEM_MOVEABLE | GMEM_ZEROINIT
	public const uint PmRemove = 0x0001;
	public const uint QsAllInput = 0x04FF;
	public const uint MwmoInputAvailable = 0x0004;

	[UnmanagedFunctionPointer(CallingConvention.Winapi)]
	public delegate ushort DsmEntryProc(IntPtr origin, IntPtr destination, uint group, ushort argument, ushort message, IntPtr data);

	[UnmanagedFunctionPointer(CallingConvention.Winapi)]
	public delegate IntPtr MemAllocateProc(uint size);

	[UnmanagedFunctionPointer(CallingConvention.Winapi)]
	public delegate void MemFreeProc(IntPtr handle);

	[UnmanagedFunctionPointer(CallingConvention.Winapi)]
	public delegate IntPtr MemLockProc(IntPtr handle);

	[UnmanagedFunctionPointer(CallingConvention.Winapi)]
	public delegate void MemUnlockProc(IntPtr handle);

	public delegate IntPtr WindowProc(IntPtr window, uint message, IntPtr wParam, IntPtr lParam);

	/// <summary>WNDCLASSEXW.</summary>
	[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
	public struct WindowClass
	{
		public uint Size;
		public uint Style;
		public WindowProc Proc;
		public int ClassExtra;
		public int WindowExtra;
		public IntPtr Instance;
		public IntPtr Icon;
		public IntPtr Cursor;
		public IntPtr Background;
		public string? MenuName;
		public string ClassName;
		public IntPtr SmallIcon;
	}

	[DllImport("kernel32.dll", EntryPoint = "LoadLibraryExW", CharSet = CharSet.Unicode, ExactSpelling = true, SetLastError = true)]
	public static extern IntPtr LoadLibraryEx(string path, IntPtr file, uint flags);

	[DllImport("kernel32.dll", CharSet = CharSet.Ansi, ExactSpelling = true, BestFitMapping = false)]
	public static extern IntPtr GetProcAddress(IntPtr module, string name);

	[DllImport("kernel32.dll", ExactSpelling = true)]
	[return: MarshalAs(UnmanagedType.Bool)]
	public static extern bool FreeLibrary(IntPtr module);

	[DllImport("kernel32.dll", EntryPoint = "GetModuleHandleW", CharSet = CharSet.Unicode, ExactSpelling = true)]
	public static extern IntPtr GetModuleHandle(string? name);

	[DllImport("kernel32.dll", ExactSpelling = true, SetLastError = true)]
	public static extern IntPtr GlobalAlloc(uint flags, UIntPtr bytes);

	[DllImport("kernel32.dll", ExactSpelling = true)]
	public static extern IntPtr GlobalFree(IntPtr handle);

	[DllImport("kernel32.dll", ExactSpelling = true)]
	public static extern IntPtr GlobalLock(IntPtr handle);

	[DllImport("kernel32.dll", ExactSpelling = true)]
	[return: MarshalAs(UnmanagedType.Bool)]
	public static extern bool GlobalUnlock(IntPtr handle);

	[DllImport("kernel32.dll", ExactSpelling = true)]
	public static extern UIntPtr GlobalSize(IntPtr handle);

	[DllImport("user32.dll", EntryPoint = "RegisterClassExW", CharSet = CharSet.Unicode, ExactSpelling = true, SetLastError = true)]
	public static extern ushort RegisterClassEx(ref WindowClass windowClass);

	[DllImport("user32.dll", EntryPoint = "CreateWindowExW", CharSet = CharSet.Unicode, ExactSpelling = true, SetLastError = true)]
	public static extern IntPtr CreateWindowEx(uint exStyle, string className, string windowName, uint style,
		int x, int y, int width, int height, IntPtr parent, IntPtr menu, IntPtr instance, IntPtr param);

	[DllImport("user32.dll", ExactSpelling = true)]
	[return: MarshalAs(UnmanagedType.Bool)]
	public static extern bool DestroyWindow(IntPtr window);

	[DllImport("user32.dll", EntryPoint = "DefWindowProcW", ExactSpelling = true)]
	public static extern IntPtr DefWindowProc(IntPtr window, uint message, IntPtr wParam, IntPtr lParam);

	[DllImport("user32.dll", ExactSpelling = true)]
	public static extern uint MsgWaitForMultipleObjectsEx(uint count, IntPtr[]? handles, uint milliseconds, uint wakeMask, uint flags);

	[DllImport("user32.dll", EntryPoint = "PeekMessageW", ExactSpelling = true)]
	[return: MarshalAs(UnmanagedType.Bool)]
	public static extern bool PeekMessage(out Win32Message message, IntPtr window, uint filterMin, uint filterMax, uint remove);

	[DllImport("user32.dll", ExactSpelling = true)]
	[return: MarshalAs(UnmanagedType.Bool)]
	public static extern bool TranslateMessage(ref Win32Message message);

	[DllImport("user32.dll", EntryPoint = "DispatchMessageW", ExactSpelling = true)]
	public static extern IntPtr DispatchMessage(ref Win32Message message);
}
