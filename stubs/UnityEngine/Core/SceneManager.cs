// Stand-in for the engine's SceneManager: loading a scene clears the objects not kept and raises sceneLoaded; scenes load empty.
using System;

namespace UnityEngine.SceneManagement
{
/// <summary>
/// How a scene is loaded.
/// </summary>

public enum LoadSceneMode
{
	Single = 0,
	Additive = 1,
}

/// <summary>
/// A loaded scene.
/// </summary>

public struct Scene
{
	/// <summary>
	/// Name of the scene.
	/// </summary>

	public string name { get; internal set; }
}

/// <summary>
/// Scene loading. Scene files are not part of the build, so a loaded scene starts empty.
/// </summary>

static public class SceneManager
{
	static internal string mPending;

	/// <summary>
	/// Raised after a scene has loaded.
	/// </summary>

	static public event Action<Scene, LoadSceneMode> sceneLoaded;

	/// <summary>
	/// Load the named scene at the start of the next frame: every root object that is neither
	/// DontDestroyOnLoad nor DontSave is destroyed, then sceneLoaded is raised.
	/// </summary>

	static public void LoadScene (string sceneName) { mPending = sceneName; }

	static internal void Finish ()
	{
		if (mPending == null) return;
		Scene scene = new Scene();
		scene.name = mPending;
		mPending = null;
		GameObject[] all = Host.mObjects.ToArray();

		for (int i = 0; i < all.Length; ++i)
		{
			GameObject go = all[i];
			if ((object)go.transform.mParent == null && !go.mKeep && (go.hideFlags & HideFlags.DontSave) == 0) Host.DestroyNow(go);
		}
		if (sceneLoaded != null) sceneLoaded(scene, LoadSceneMode.Single);
	}
}
}
