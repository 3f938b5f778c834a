using System;
using System.IO;
using UnityEngine;

/// <summary>
/// Discord client support. The client is active when its local connection point exists; without it
/// the component removes itself and 'isActive' stays false, as with Steam.
/// </summary>

public class Discord : MonoBehaviour
{
	static Discord mInst = null;
	static bool mIsActive = false;

	/// <summary>
	/// Whether the Discord client is running (and was found).
	/// </summary>

	static public bool isActive { get { return mIsActive; } }

	/// <summary>
	/// Path of the running client's local connection point, or null if the client is not running.
	/// </summary>

	static string FindClient ()
	{
		bool windows = (Environment.OSVersion.Platform == PlatformID.Win32NT);
		string dir = windows ? @"\\.\pipe\" : (Environment.GetEnvironmentVariable("XDG_RUNTIME_DIR") ?? Environment.GetEnvironmentVariable("TMPDIR") ?? "/tmp");

		for (int i = 0; i < 10; ++i)
		{
			string path = Path.Combine(dir, "discord-ipc-" + i);
			if (windows ? Array.IndexOf(Directory.GetFiles(dir), path) != -1 : File.Exists(path)) return path;
		}
		return null;
	}

	/// <summary>
	/// Single instance that lives for the whole session.
	/// </summary>

	void Awake ()
	{
		if (mInst != null)
		{
			Destroy(gameObject);
			return;
		}
		DontDestroyOnLoad(gameObject);
		mInst = this;
		mIsActive = (FindClient() != null);

		// Without the client there is nothing to do: a later Discord object can try again.
		if (!mIsActive)
		{
			mInst = null;
			Destroy(this);
		}
	}

	void OnDestroy () { if (mInst == this) { mInst = null; mIsActive = false; } }
}
