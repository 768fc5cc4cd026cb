using System.Runtime.InteropServices;

namespace ZaldaRen.ScannerHost.Twain.Native;

/// <summary>
/// The buffers a capability container lives in.
/// <para>
/// When the manager supplies its memory entry points they are used; otherwise this host
/// allocates moveable, zero-initialised blocks with GlobalAlloc.
/// </para>
/// </summary>
internal sealed class DsmMemory
{
	/// <summary>
	/// Shared fallback instance with no manager delegates; it is used until OpenManager swaps in
	/// the manager's memory.
	/// </summary>
	public static DsmMemory Global { get; } = new(null);

	private readonly NativeMethods.MemAllocateProc? allocate;
	private readonly NativeMethods.MemFreeProc? free;
	private readonly NativeMethods.MemLockProc? lockHandle;
	private readonly NativeMethods.MemUnlockProc? unlock;

	private DsmMemory(TwEntryPoint? entry)
	{
		// A zero MemAllocate means the manager gave no usable entry points, so every field stays
		// null and GlobalAlloc is used. The other three pointers are trusted once MemAllocate is
		// non-zero.
		if (entry is not { MemAllocate: not 0 } live) return;

		allocate   = Marshal.GetDelegateForFunctionPointer<NativeMethods.MemAllocateProc>(live.MemAllocate);
		free       = Marshal.GetDelegateForFunctionPointer<NativeMethods.MemFreeProc>(live.MemFree);
		lockHandle = Marshal.GetDelegateForFunctionPointer<NativeMethods.MemLockProc>(live.MemLock);
		unlock     = Marshal.GetDelegateForFunctionPointer<NativeMethods.MemUnlockProc>(live.MemUnlock);
	}

	/// <summary>True when the manager's memory entry points are in use.</summary>
	public bool UsesManager => allocate != null;

	public static DsmMemory From(TwEntryPoint entry) => new(entry);

	public IntPtr Allocate(int bytes) => allocate != null
		? allocate((uint)bytes)
		: NativeMethods.GlobalAlloc(NativeMethods.MovableZeroInit, (uint)bytes);

	/// <summary>A zero handle is ignored.</summary>
	public void Free(IntPtr handle)
	{
		if (handle == IntPtr.Zero) return;

		if (free != null)
			free(handle);
		else
			NativeMethods.GlobalFree(handle);
	}

	/// <summary>
	/// Falls back to the handle itself when locking yields no pointer.
	/// </summary>
	public IntPtr Lock(IntPtr handle)
	{
		var pointer = lockHandle != null ? lockHandle(handle) : NativeMethods.GlobalLock(handle);
		// Some allocators return a plain pointer instead of a moveable handle, so when locking
		// yields zero the handle itself is used as the address.
		return pointer != IntPtr.Zero ? pointer : handle;
	}

	public void Unlock(IntPtr handle)
	{
		if (unlock != null)
			unlock(handle);
		else
			NativeMethods.GlobalUnlock(handle);
	}

	/// <summary>
	/// GlobalSize is used even when the manager's allocator is in use.
	/// </summary>
	public long SizeOf(IntPtr handle) => (long)NativeMethods.GlobalSize(handle);
}
