using System.Runtime.InteropServices;
using ZaldaRen.ScannerHost.Twain.Session;

namespace ZaldaRen.ScannerHost.Twain.Native;

/// <summary>
/// The DAT operations we raise, each against a chosen destination.
/// <para>
/// Each one: allocate a native buffer, marshal the structure in, raise, marshal it back,
/// free. That keeps the parameter block's lifetime obvious - it is never held across calls.
/// </para>
/// </summary>
internal sealed class DsmCalls : IDisposable
{
	private readonly DsmLibrary library;

	/// <summary>Identity blocks for the two sides of every exchange. Owned here, freed in Dispose.</summary>
	public IntPtr App { get; }
	public IntPtr Source { get; }

	public DsmCalls(DsmLibrary library)
	{
		this.library = Guard.NotNull(library, nameof(library));

		// Both identity blocks are sized for TwIdentity and freed only in Dispose, so their
		// pointers stay valid for the manager and source across every call.
		App    = Marshal.AllocHGlobal(Marshal.SizeOf<TwIdentity>());
		Source = Marshal.AllocHGlobal(Marshal.SizeOf<TwIdentity>());
		// Only App is filled here; Source stays uninitialised until Find copies a matched identity
		// into it before OpenDs.
		Marshal.StructureToPtr(AppIdentity(), App, fDeleteOld: false);
	}

	public bool SourceOpen { get; set; }

	/// <summary>Chosen once the manager is open; until then buffers are allocated by us.</summary>
	public DsmMemory Memory { get; set; } = DsmMemory.Global;

	public ushort Raw(IntPtr destination, uint group, ushort argument, ushort message, IntPtr data)
		=> library.Entry(App, destination, group, argument, message, data);

	/// <summary>
	/// The structure is copied back even on failure, so callers see whatever the manager wrote
	/// before it failed.
	/// </summary>
	public TwainReply Call<TData>(IntPtr destination, uint group, ushort argument, ushort message, ref TData data)
		where TData : struct
	{
		var ptr = Marshal.AllocHGlobal(Marshal.SizeOf<TData>());
		try
		{
			Marshal.StructureToPtr(data, ptr, fDeleteOld: false);
			var rc = Raw(destination, group, argument, message, ptr);
			data = Marshal.PtrToStructure<TData>(ptr);
			// A failure triggers a second call to fetch the status, and that happens before the
			// buffer is freed.
			return Reply(rc, destination);
		}
		finally
		{
			Marshal.FreeHGlobal(ptr);
		}
	}

	/// <summary>A failure leaves its condition code in the status of the destination.</summary>
	public TwainReply Reply(ushort rc, IntPtr destination)
	{
		// Only Failure fetches a status; Success, Cancel, DsEvent and other codes return with a
		// condition code of 0.
		if (rc != Rc.Failure) return new TwainReply(rc, 0);

		var status = default(TwStatus);
		var ptr = Marshal.AllocHGlobal(Marshal.SizeOf<TwStatus>());
		try
		{
			Marshal.StructureToPtr(status, ptr, fDeleteOld: false);
			// The return code of the status query is ignored, so a failed query yields the
			// condition code of a zeroed status.
			Raw(destination, Dg.Control, Dat.Status, Msg.Get, ptr);
			status = Marshal.PtrToStructure<TwStatus>(ptr);
			return new TwainReply(rc, status.ConditionCode);
		}
		finally
		{
			Marshal.FreeHGlobal(ptr);
		}
	}

	public TwIdentity ReadIdentity(IntPtr at) => Marshal.PtrToStructure<TwIdentity>(at);

	/// <summary>
	/// Missing strings become empty strings, so callers never see null text in a source
	/// description.
	/// </summary>
	public static TwainSourceInfo Describe(TwIdentity identity) => new TwainSourceInfo(
		identity.ProductName ?? "",
		identity.Manufacturer ?? "",
		identity.ProductFamily ?? "",
		$"{identity.ProtocolMajor}.{identity.ProtocolMinor}",
		identity.Version.Info ?? "");

	public void Dispose()
	{
		Marshal.FreeHGlobal(App);
		Marshal.FreeHGlobal(Source);
	}

	/// <summary>
	/// The identity this host presents to the manager, speaking protocol 2.4.
	/// </summary>
	private static TwIdentity AppIdentity()
	{
		// Version parts are cast to ushort, so a component above 65535 wraps, and an undefined
		// build or revision is not used.
		var v = typeof(DsmCalls).Assembly.GetName().Version ?? new Version(1, 0);
		return new TwIdentity
		{
			Version = new TwVersion
			{
				MajorNum = (ushort)v.Major,
				MinorNum = (ushort)v.Minor,
				Language = TwLanguage.EnglishUsa,
				Country  = TwCountry.UnitedStates,
				Info     = typeof(DsmCalls).Assembly
				             .GetCustomAttributes(typeof(System.Reflection.AssemblyInformationalVersionAttribute), false)
				             .OfType<System.Reflection.AssemblyInformationalVersionAttribute>()
				             .FirstOrDefault()?.InformationalVersion ?? v.ToString(),
			},
			ProtocolMajor   = 2,
			ProtocolMinor   = 4,
			SupportedGroups = 0x20000000u | Dg.Control | Dg.Image,
			Manufacturer    = "Dravobex",
			ProductFamily   = "ZaldaRen",
			ProductName     = "ZaldaRen",
		};
	}
}
