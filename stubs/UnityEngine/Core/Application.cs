// Stand-in for the engine's Application: paths, platform, quitting and the log event.
using System;
using System.IO;

namespace UnityEngine
{
/// <summary>
/// Platform the game runs on.
/// </summary>

public enum RuntimePlatform
{
	OSXEditor = 0,
	OSXPlayer = 1,
	WindowsPlayer = 2,
	WindowsEditor = 7,
	LinuxPlayer = 13,
	LinuxEditor = 16,
}

/// <summary>
/// The running application.
/// </summary>

static public class Application
{
	/// <summary>
	/// Receives every logged message.
	/// </summary>

	public delegate void LogCallback (string condition, string stackTrace, LogType type);

	/// <summary>
	/// Raised for every message logged through Debug on the main thread; as in the engine, not for those logged on the
	/// worker threads (whose handlers would run there, at the same time as the main thread's).
	/// </summary>

	static public event LogCallback logMessageReceived;

	/// <summary>
	/// Set on the worker threads.
	/// </summary>

	[System.ThreadStatic] static internal bool mWorker;

	static internal void Report (string condition, string stackTrace, LogType type) { if (logMessageReceived != null && !mWorker) logMessageReceived(condition, stackTrace, type); }

	/// <summary>
	/// Always true: the game is playing.
	/// </summary>

	static public bool isPlaying { get { return true; } }

	/// <summary>
	/// False: the game runs as a desktop player, not in the editor.
	/// </summary>

	static public bool isEditor { get { return false; } }

	/// <summary>
	/// False: the platforms above are desktop ones.
	/// </summary>

	static public bool isMobilePlatform { get { return false; } }

	/// <summary>
	/// Frame rate the game asks for (-1: as fast as possible).
	/// </summary>

	static public int targetFrameRate { get; set; } = -1;

	/// <summary>
	/// Folder for data kept between runs (PlayerPrefs live here): the GAME_DATA_PATH environment
	/// variable when set, otherwise 'Game' in the user's local application data folder.
	/// </summary>

	static public string persistentDataPath
	{
		get
		{
			string p = Environment.GetEnvironmentVariable("GAME_DATA_PATH");
			return string.IsNullOrEmpty(p) ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Game") : p;
		}
	}

	/// <summary>
	/// Folder of the game's program files.
	/// </summary>

	static public string dataPath { get { return AppDomain.CurrentDomain.BaseDirectory.TrimEnd('/', '\\'); } }

	/// <summary>
	/// Folder for temporary files.
	/// </summary>

	static public string temporaryCachePath { get { return Path.Combine(Path.GetTempPath(), "Game"); } }

	/// <summary>
	/// The platform the game runs on.
	/// </summary>

	static public RuntimePlatform platform
	{
		get
		{
			PlatformID id = Environment.OSVersion.Platform;
			return (id == PlatformID.Unix) ? RuntimePlatform.LinuxPlayer : (id == PlatformID.MacOSX) ? RuntimePlatform.OSXPlayer : RuntimePlatform.WindowsPlayer;
		}
	}

	/// <summary>
	/// Quit: every script gets OnApplicationQuit and Host.Run plays no further frames.
	/// </summary>

	static public void Quit ()
	{
		if (Host.mQuit) return;
		Host.mQuit = true;
		MonoBehaviour[] all = Host.mBehaviours.ToArray();
		for (int i = 0; i < all.Length; ++i) if (all[i].mAwake && !all[i].mDestroyed) Host.Call(all[i], "OnApplicationQuit", null);
	}

	/// <summary>
	/// Opening a web page needs a browser; none is opened here.
	/// </summary>

	static public void OpenURL (string url) { }

	/// <summary>
	/// Nothing is rendered, so there is no screen to capture.
	/// </summary>

	static public void CaptureScreenshot (string filename) { }
}
}
