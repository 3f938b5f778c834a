// Stand-in for the networking library's TNUpdater: one scene object that calls registered objects' OnStart once and OnUpdate/OnLateUpdate every frame.
using UnityEngine;

namespace TNet
{
/// <summary>An object whose OnStart TNUpdater calls once, on the frame after it was added.</summary>
public interface IStartable { void OnStart (); }

/// <summary>An object whose OnUpdate TNUpdater calls every frame while it is added.</summary>
public interface IUpdateable { void OnUpdate (); }

/// <summary>An object whose OnLateUpdate TNUpdater calls every frame while it is added.</summary>
public interface ILateUpdateable { void OnLateUpdate (); }

/// <summary>
/// Calls the registered objects from its own Update and LateUpdate (created on first use, kept across
/// scene loads). Objects that have been destroyed are skipped and dropped.
/// </summary>

public class TNUpdater : MonoBehaviour
{
	/// <summary>Called when the application quits.</summary>
	static public System.Action onQuit;

	static TNUpdater mInst;
	static List<IStartable> mStart = new List<IStartable>();
	static List<IUpdateable> mUpdate = new List<IUpdateable>();
	static List<ILateUpdateable> mLate = new List<ILateUpdateable>();

	static void Create ()
	{
		if (mInst != null) return;
		GameObject go = new GameObject("TNUpdater");
		DontDestroyOnLoad(go);
		mInst = go.AddComponent<TNUpdater>();
	}

	/// <summary>Call the object's OnStart on the next frame.</summary>
	static public void AddStart (IStartable obj) { Create(); mStart.Add(obj); }

	/// <summary>Call the object's OnUpdate every frame.</summary>
	static public void AddUpdate (IUpdateable obj) { Create(); if (!mUpdate.Contains(obj)) mUpdate.Add(obj); }

	/// <summary>Stop calling the object's OnUpdate.</summary>
	static public void RemoveUpdate (IUpdateable obj) { mUpdate.Remove(obj); }

	/// <summary>Call the object's OnLateUpdate every frame.</summary>
	static public void AddLateUpdate (ILateUpdateable obj) { Create(); if (!mLate.Contains(obj)) mLate.Add(obj); }

	/// <summary>Stop calling the object's OnLateUpdate.</summary>
	static public void RemoveLateUpdate (ILateUpdateable obj) { mLate.Remove(obj); }

	// A destroyed engine object compares equal to null
	static bool IsGone (object obj) { return obj is Object && !(Object)obj; }

	void Update ()
	{
		if (mStart.size != 0)
		{
			IStartable[] list = mStart.ToArray();
			mStart.Clear();
			for (int i = 0; i < list.Length; ++i) if (!IsGone(list[i])) list[i].OnStart();
		}

		for (int i = 0; i < mUpdate.size; ++i)
		{
			if (IsGone(mUpdate.buffer[i])) mUpdate.RemoveAt(i--);
			else mUpdate.buffer[i].OnUpdate();
		}
	}

	void LateUpdate ()
	{
		for (int i = 0; i < mLate.size; ++i)
		{
			if (IsGone(mLate.buffer[i])) mLate.RemoveAt(i--);
			else mLate.buffer[i].OnLateUpdate();
		}
	}

	void OnApplicationQuit () { if (onQuit != null) onQuit(); }

	void OnDestroy () { if (mInst == this) mInst = null; }
}
}
