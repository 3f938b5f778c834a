// Stand-in for the Steam client API's entry points: no Steam client runs here, so Init() fails.
using System.Runtime.InteropServices;

namespace Steamworks
{
/// <summary>
/// Start, pump and stop of the client API. There is no Steam client on this machine, so the API never starts.
/// </summary>

static public class SteamAPI
{
	/// <summary>
	/// Connects to the running Steam client. None runs here: always false, and nothing can change that.
	/// </summary>

	static public bool Init () { return false; }

	/// <summary>
	/// Dispatches the client's pending callbacks. Without a client no callback is ever pending.
	/// </summary>

	static public void RunCallbacks () { }

	/// <summary>
	/// Disconnects from the client. Nothing was connected.
	/// </summary>

	static public void Shutdown () { }
}

/// <summary>
/// Check that the native client library beside the game is the expected one.
/// </summary>

static public class DllCheck
{
	/// <summary>
	/// The stand-in loads no native library, so there is no mismatched one to find: the check passes.
	/// </summary>

	static public bool Test () { return true; }
}

/// <summary>
/// Check that this runtime packs structs the way the client's callback structs expect.
/// </summary>

static public class Packsize
{
	public const int value = 8;

	[StructLayout(LayoutKind.Sequential, Pack = value)]
	struct Sentinel { public uint u32; public ulong u64; public ushort u16; public double d; }

	/// <summary>
	/// True when a struct packed at 8 bytes has the size the client expects (32 bytes).
	/// </summary>

	static public bool Test () { return Marshal.SizeOf(typeof(Sentinel)) == 32; }
}
}
