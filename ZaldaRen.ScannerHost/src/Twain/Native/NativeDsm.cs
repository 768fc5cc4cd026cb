/*
 * Drives the TWAIN data source manager behind IDsm. Each operation is a DsmCalls exchange
 * addressed either to the manager (a zero destination) or to the source identity block
 * calls.Source, which is filled in only when OpenSource finds a source by name. OpenManager may
 * switch calls.Memory to the manager's own allocator, and Get and Set then allocate, lock and free
 * capability containers through it. Events arrive only while WaitForEvent pumps the message
 * window: Offer hands each message to the enabled source and queues the events it reports.
 */
using System.Runtime.InteropServices;
using ZaldaRen.ScannerHost.Twain.Session;

namespace ZaldaRen.ScannerHost.Twain.Native;

/// <summary>
/// <see cref="IDsm"/> made real: the TWAIN Data Source Manager, called directly.
/// </summary>
internal sealed class NativeDsm : IDsm, IDisposable
{
	private readonly DsmCalls calls;
	/// <summary>
	/// Holds events translated by Offer until WaitForEvent dequeues them one at a time.
	/// </summary>
	private readonly Queue<DsEvent> events;
	/// <summary>
	/// One native Win32Message buffer, allocated once and reused by every Offer; freed in Dispose.
	/// </summary>
	private readonly IntPtr message;

	/// <summary>
	/// Gates Offer: until Enable succeeds, no message is handed to the source and all of them are
	/// dispatched normally.
	/// </summary>
	private bool enabled;

	private DsmLibrary library;
	private MessageWindow window;
	private Action<string> note;

	public NativeDsm(DsmLibrary library, MessageWindow window, Action<string> note)
	{
		this.library = library;
		this.window = window;
		this.note = note;
		calls = new DsmCalls(library);
		events = new Queue<DsEvent>();

		message = Marshal.AllocHGlobal(Marshal.SizeOf<Win32Message>());
	}

	public bool ManagerOpen { get; private set; }

	public TwainReply OpenManager()
	{
		var rc = Parent(Msg.OpenDsm);
		// A failed open leaves ManagerOpen false, which lets NativeManager's Owned.Dispose unload
		// the library.
		ManagerOpen = rc.IsSuccess;

		// Before anything can hand out a buffer, so the containers this manager allocates
		// are memory it will accept back.
		if (rc.IsSuccess && (calls.ReadIdentity(calls.App).SupportedGroups & 0x10000000u) != 0)
		{
			var entry = new TwEntryPoint { Size = (uint)Marshal.SizeOf<TwEntryPoint>() };
			// Asked of the manager itself; if this fails, calls.Memory stays Global and containers
			// come from GlobalAlloc.
			var memory = calls.Call(IntPtr.Zero, Dg.Control, Dat.EntryPoint, Msg.Get, ref entry);
			if (memory.IsSuccess) calls.Memory = DsmMemory.From(entry);
		}

		// The note reads, for example, "manager <path> open, its memory" when the manager's
		// allocator was taken up.
		note($"manager {library.Path} {(rc.IsSuccess ? "open" : "failed " + rc)}{(calls.Memory.UsesManager ? ", its memory" : "")}");
		return rc;
	}

	public void CloseManager()
	{
		var rc = Parent(Msg.CloseDsm);
		// On failure ManagerOpen stays true, so Owned.Dispose keeps the library loaded.
		if (rc.IsSuccess) { ManagerOpen = false; return; }
		note($"manager did not close ({rc})");
	}

	public IReadOnlyList<TwainSourceInfo> Sources()
	{
		var found = new List<TwainSourceInfo>();
		var identity = default(TwIdentity);

		var rc = calls.Call(IntPtr.Zero, Dg.Control, Dat.Identity, Msg.GetFirst, ref identity);
		// Enumeration stops at the first reply that is not Success, or after 256 entries, even if
		// the manager would report more.
		while (rc.Rc == Rc.Success && found.Count < 256)
		{
			found.Add(DsmCalls.Describe(identity));

			// Each identity is reset before GetNext, so no field from the previous source carries
			// over.
			identity = default(TwIdentity);
			rc = calls.Call(IntPtr.Zero, Dg.Control, Dat.Identity, Msg.GetNext, ref identity);
		}

		return found;
	}

	public TwainReply OpenSource(string? name)
	{
		// When no source matches, the manager is never asked to open anything and NoDs is
		// reported.
		if (!Find(name)) return new TwainReply(Rc.Failure, Cc.NoDs);

		var rc = calls.Raw(IntPtr.Zero, Dg.Control, Dat.Identity, Msg.OpenDs, calls.Source);
		// The status is read from the manager (zero destination), because the source is not open
		// yet.
		var reply = calls.Reply(rc, IntPtr.Zero);
		calls.SourceOpen = reply.IsSuccess;

		if (reply.IsSuccess)
		{
			var source = calls.ReadIdentity(calls.Source);
			note($"source \"{source.ProductName}\" by {source.Manufacturer}, protocol {source.ProtocolMajor}.{source.ProtocolMinor}, driver {source.Version.Info}");
		}

		return reply;
	}

	public void CloseSource()
	{
		if (!calls.SourceOpen) return;
		// The return code is ignored; SourceOpen is cleared either way, so a second call does
		// nothing.
		calls.Raw(IntPtr.Zero, Dg.Control, Dat.Identity, Msg.CloseDs, calls.Source);
		calls.SourceOpen = false;
	}

	public TwainReply Get(ushort cap, out CapReading? reading)
	{
		reading = null;

		var capability = new TwCapability { Cap = cap, ConType = Twon.DontCare16 };
		var rc = calls.Call(calls.Source, Dg.Control, Dat.Capability, Msg.Get, ref capability);
		if (!rc.IsSuccess || capability.Container == IntPtr.Zero)
		{
			// A successful reply with no container is still reported as failure code 6.
			return rc.IsSuccess ? new TwainReply(Rc.Failure, 6) : rc;
		}

		var locked = calls.Memory.Lock(capability.Container);
		try
		{
			reading = CapContainer.Read(locked, capability.ConType);
		}
		finally
		{
			// Unlock and free run even when Read throws, so the container the source handed back
			// is always released here.
			calls.Memory.Unlock(capability.Container);
			calls.Memory.Free(capability.Container);
		}

		// Read returning null also becomes failure code 6, even though the call itself succeeded.
		return reading != null ? rc : new TwainReply(Rc.Failure, 6);
	}

	/// <summary>
	/// Sets one value, passed in a one-value container that is freed afterwards.
	/// </summary>
	public TwainReply Set(ushort cap, ushort itemType, double value)
	{
		var container = calls.Memory.Allocate(6);
		try
		{
			var locked = calls.Memory.Lock(container);
			CapContainer.WriteOneValue(locked, itemType, value);
			// Unlocked before the call, so the source can lock the container itself.
			calls.Memory.Unlock(container);

			var capability = new TwCapability { Cap = cap, ConType = Twon.OneValue, Container = container };
			return calls.Call(calls.Source, Dg.Control, Dat.Capability, Msg.Set, ref capability);
		}
		finally
		{
			// Freed whatever the reply is, after the source has had its chance to read it.
			calls.Memory.Free(container);
		}
	}

	public TwainReply Enable(bool showUi)
	{
		var ui = new TwUserInterface { ShowUi = (ushort)(showUi ? 1 : 0), ModalUi = 0, Parent = window.Handle };
		var rc = calls.Call(calls.Source, Dg.Control, Dat.UserInterface, 0x0502, ref ui);

		// A failed Enable leaves Offer passing every message straight through.
		enabled = rc.IsSuccess;
		return rc;
	}

	public TwainReply Disable()
	{
		var ui = new TwUserInterface { Parent = window.Handle };
		var rc = calls.Call(calls.Source, Dg.Control, Dat.UserInterface, 0x0501, ref ui);

		// Cleared even when Disable fails, so Offer stops forwarding messages at once.
		enabled = false;
		return rc;
	}

	public DsEvent WaitForEvent(TimeSpan wait)
	{
		// The window is pumped only when the queue is empty. One pump can queue several events,
		// and later calls drain them without waiting.
		if (events.Count == 0) window.Pump(wait, Offer);
		return events.Count > 0 ? events.Dequeue() : DsEvent.None;
	}

	public TwainReply Transfer(TransferMechanism mechanism, out TwainImage? image)
		=> mechanism == TransferMechanism.Memory
			? NativeTransfer.Memory(calls, out image)
			: NativeTransfer.Native(calls, out image);

	/// <summary>
	/// Which side of the sheet the current image shows, from the extended image info;
	/// Unknown when the source does not answer with a 16-bit value.
	/// </summary>
	public PageSide ReadPageSide()
	{
		var info = new TwExtImageInfoOne { NumInfos = 1, InfoId = 0x1245 };
		var rc = calls.Call(calls.Source, Dg.Image, Dat.ExtImageInfo, Msg.Get, ref info);

		if (!rc.IsSuccess || info.ReturnCode != Rc.Success || info.NumItems < 1
		    || info.ItemType is not (Twty.Int16 or Twty.UInt16))
		{
			return PageSide.Unknown;
		}

		// Only the low 16 bits count: an item of 0x00010002 masks to 2 and reads as Back.
		return (int)(info.Item & 0xFFFF) switch
		{
			1 => PageSide.Front,
			2 => PageSide.Back,
			_ => PageSide.Unknown,
		};
	}

	public TwainReply EndTransfer(out int pending) => Pending(Msg.EndXfer, out pending);

	public TwainReply StopFeeder(out int pending) => Pending(Msg.StopFeeder, out pending);

	public TwainReply ResetTransfers() => Pending(Msg.Reset, out _);

	private TwainReply Pending(ushort msg, out int pending)
	{
		var result = default(TwPendingXfers);
		var rc = calls.Call(calls.Source, Dg.Control, Dat.PendingXfers, msg, ref result);

		// A count equal to DontCare16 becomes -1. Any other count, such as 3, is passed on as is.
		pending = result.Count == Twon.DontCare16 ? -1 : result.Count;
		return rc;
	}

	public void Dispose()
	{
		// Frees only the identity blocks and the message buffer; Owned disposes the window and the
		// library.
		calls.Dispose();
		Marshal.FreeHGlobal(message);
	}

	/// <summary>
	/// DAT_PARENT with the window's handle, which is how the manager is opened and closed.
	/// </summary>
	private TwainReply Parent(ushort msg)
	{
		// A pointer-sized native cell holding the window handle, which is what DAT_PARENT is
		// given.
		var handle = Marshal.AllocHGlobal(IntPtr.Size);
		try
		{
			Marshal.WriteIntPtr(handle, window.Handle);
			return calls.Reply(calls.Raw(IntPtr.Zero, Dg.Control, Dat.Parent, msg, handle), IntPtr.Zero);
		}
		finally
		{
			Marshal.FreeHGlobal(handle);
		}
	}

	private bool Find(string? name)
	{
		var identity = default(TwIdentity);
		var rc = calls.Call(IntPtr.Zero, Dg.Control, Dat.Identity, Msg.GetFirst, ref identity);

		while (rc.Rc == Rc.Success)
		{
			// Ordinal comparison is case-sensitive, and a null name matches only an identity whose
			// product name is null.
			if (string.Equals(identity.ProductName, name, StringComparison.Ordinal))
			{
				// OpenDs takes the pointer, so the struct has to live in native memory.
				Marshal.StructureToPtr(identity, calls.Source, false);
				return true;
			}

			identity = default(TwIdentity);
			rc = calls.Call(IntPtr.Zero, Dg.Control, Dat.Identity, Msg.GetNext, ref identity);
		}

		return false;
	}

	/// <summary>True when the source claimed the message, which is then not dispatched.</summary>
	private bool Offer(Win32Message msg)
	{
		if (!enabled) return false;

		// Copied into the shared buffer, because TwEvent carries a pointer to the message, not the
		// message itself.
		Marshal.StructureToPtr(msg, message, false);

		var ev = new TwEvent { Event = message };
		var rc = calls.Call(calls.Source, Dg.Control, Dat.Event, Msg.ProcessEvent, ref ev);

		// Anything other than DsEvent means the source did not claim the message, so it is
		// dispatched.
		if (rc.Rc != Rc.DsEvent) return false;

		var translated = ev.Message switch
		{
			Msg.XferReady       => DsEvent.XferReady,
			Msg.CloseDsReq  => DsEvent.CloseDsRequest,
			Msg.CloseDsOk       => DsEvent.CloseDsOk,
			Msg.DeviceEvent     => DsEvent.DeviceEvent,
			_                     => DsEvent.None,
		};

		if (translated != DsEvent.None) events.Enqueue(translated);
		// Claimed messages are not dispatched, even when they translate to None and nothing is
		// queued.
		return true;
	}
}
