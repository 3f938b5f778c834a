// Stand-in for the engine's MonoBehaviour and its yield instructions: coroutines and delayed (Invoke) calls driven by the host's frames.
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
/// <summary>
/// Base class of what a coroutine can wait on.
/// </summary>

public class YieldInstruction { }

/// <summary>
/// Makes a coroutine wait the given number of seconds of game time.
/// </summary>

public sealed class WaitForSeconds : YieldInstruction
{
	internal float mSeconds;

	/// <summary>
	/// Wait the given number of seconds.
	/// </summary>

	public WaitForSeconds (float seconds) { mSeconds = seconds; }
}

/// <summary>
/// Makes a coroutine wait until the end of the frame, after LateUpdate.
/// </summary>

public sealed class WaitForEndOfFrame : YieldInstruction { }

/// <summary>
/// A running coroutine; another coroutine can yield it to wait until it finishes.
/// </summary>

public sealed class Coroutine : YieldInstruction
{
	internal MonoBehaviour mOwner;
	internal string mName;
	internal Stack<IEnumerator> mStack = new Stack<IEnumerator>();
	internal object mWait;
	internal int mFrame;
	internal double mDue;
	internal bool mDone;
}

/// <summary>
/// A pending Invoke or InvokeRepeating call.
/// </summary>

internal class Invocation
{
	internal MonoBehaviour mOwner;
	internal string mName;
	internal double mDue;
	internal float mRate;
	internal bool mDone;
}

/// <summary>
/// Base class of scripts: the host sends them their messages (Awake, Start, Update...) by name.
/// </summary>

public class MonoBehaviour : Behaviour
{
	internal bool mAwake = false;
	internal bool mOn = false;
	internal bool mStarted = false;
	internal bool mDying = false;

	/// <summary>
	/// Call the named method after 'time' seconds.
	/// </summary>

	public void Invoke (string methodName, float time) { InvokeRepeating(methodName, time, 0f); }

	/// <summary>
	/// Call the named method after 'time' seconds, then every 'repeatRate' seconds.
	/// </summary>

	public void InvokeRepeating (string methodName, float time, float repeatRate)
	{
		Invocation iv = new Invocation();
		iv.mOwner = this;
		iv.mName = methodName;
		iv.mDue = Host.now + time;
		iv.mRate = repeatRate;
		Host.mInvokes.Add(iv);
	}

	/// <summary>
	/// Cancel all pending invokes of this script.
	/// </summary>

	public void CancelInvoke () { CancelInvoke(null); }

	/// <summary>
	/// Cancel the pending invokes of the named method.
	/// </summary>

	public void CancelInvoke (string methodName)
	{
		List<Invocation> list = Host.mInvokes;
		for (int i = 0; i < list.Count; ++i)
			if (ReferenceEquals(list[i].mOwner, this) && (methodName == null || list[i].mName == methodName))
				list[i].mDone = true;
	}

	/// <summary>
	/// Whether an invoke of the named method is pending.
	/// </summary>

	public bool IsInvoking (string methodName)
	{
		List<Invocation> list = Host.mInvokes;
		for (int i = 0; i < list.Count; ++i)
			if (!list[i].mDone && ReferenceEquals(list[i].mOwner, this) && list[i].mName == methodName) return true;
		return false;
	}

	/// <summary>
	/// Start a coroutine: it runs to its first yield right away, then resumes as the frames go by.
	/// Stopped when the game object is deactivated or destroyed.
	/// </summary>

	public Coroutine StartCoroutine (IEnumerator routine) { return Begin(routine, null); }

	/// <summary>
	/// Start the named coroutine method; StopCoroutine can stop it by that name.
	/// </summary>

	public Coroutine StartCoroutine (string methodName)
	{
		System.Reflection.MethodInfo mi = Host.Find(GetType(), methodName);
		if (mi == null) { Debug.LogError("Coroutine '" + methodName + "' couldn't be started!"); return null; }
		return Begin((IEnumerator)mi.Invoke(this, null), methodName);
	}

	Coroutine Begin (IEnumerator routine, string name)
	{
		if (!mGameObject.activeInHierarchy)
		{
			Debug.LogError("Coroutine couldn't be started because the game object '" + mGameObject.name + "' is inactive!");
			return null;
		}

		Coroutine co = new Coroutine();
		co.mOwner = this;
		co.mName = name;
		co.mStack.Push(routine);
		Host.mCoroutines.Add(co);
		Host.Resume(co);
		return co;
	}

	/// <summary>
	/// Stop the coroutines started by name.
	/// </summary>

	public void StopCoroutine (string methodName) { Stop(methodName); }

	/// <summary>
	/// Stop all coroutines of this script.
	/// </summary>

	public void StopAllCoroutines () { Stop(null); }

	void Stop (string name)
	{
		List<Coroutine> list = Host.mCoroutines;

		for (int i = 0; i < list.Count; ++i)
		{
			Coroutine co = list[i];
			if (!ReferenceEquals(co.mOwner, this)) continue;
			if (name != null && co.mName != name) continue;
			co.mDone = true;
		}
	}
}
}
