// Stand-in for the engine's Time: a game clock that the host advances by a fixed 1/60 s a frame.
using System.Diagnostics;

namespace UnityEngine
{
/// <summary>
/// The game clock.
/// </summary>

static public class Time
{
	internal const float frameStep = 1f / 60f;
	internal static double mTime = 0;
	internal static double mFixedTime = 0;
	internal static bool mInFixed = false;
	static Stopwatch mWatch = Stopwatch.StartNew();

	/// <summary>
	/// Seconds since the start of the game (the fixed step's time during FixedUpdate).
	/// </summary>

	static public float time { get { return (float)Host.now; } }

	/// <summary>
	/// Seconds the current frame covers (the fixed step during FixedUpdate).
	/// </summary>

	static public float deltaTime { get { return mInFixed ? fixedDeltaTime : frameStep; } }

	/// <summary>
	/// Seconds the current frame covers, not scaled (time is never scaled here).
	/// </summary>

	static public float unscaledDeltaTime { get { return frameStep; } }

	/// <summary>
	/// Seconds between two FixedUpdate steps.
	/// </summary>

	static public float fixedDeltaTime { get; set; } = 0.02f;

	/// <summary>
	/// Number of frames played.
	/// </summary>

	static public int frameCount { get; internal set; }

	/// <summary>
	/// Real (wall clock) seconds since the program started.
	/// </summary>

	static public float realtimeSinceStartup { get { return (float)mWatch.Elapsed.TotalSeconds; } }
}
}
