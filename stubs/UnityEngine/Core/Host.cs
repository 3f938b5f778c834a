// Stand-in for the engine's player loop: the host's entry (Step/Run/Reset) that plays frames and sends the scripts' messages by name.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
/// <summary>
/// The host's part of the engine, which the engine itself does not have: the start program and the tests
/// call it to play frames. Each frame: Time advances by 1/60 s; the fixed steps due (Time.fixedDeltaTime
/// apart) send FixedUpdate; new scripts get Start; then Update, Invoke calls, coroutines, LateUpdate,
/// end-of-frame coroutines and the destroys that are due.
/// </summary>

static public partial class Host
{
	/// <summary>
	/// Called after each fixed step's FixedUpdate messages (later engine parts hook physics here).
	/// </summary>

	static internal Action onFixedStep;

	/// <summary>
	/// Called at the very end of each frame.
	/// </summary>

	static internal Action onFrameEnd;

	static internal List<GameObject> mObjects = new List<GameObject>();
	static internal List<MonoBehaviour> mBehaviours = new List<MonoBehaviour>();
	static internal List<Coroutine> mCoroutines = new List<Coroutine>();
	static internal List<Invocation> mInvokes = new List<Invocation>();
	static internal List<KeyValuePair<Object, double>> mDestroys = new List<KeyValuePair<Object, double>>();
	static internal bool mQuit = false;
	static Dictionary<Type, Dictionary<string, MethodInfo>> mMethods = new Dictionary<Type, Dictionary<string, MethodInfo>>();

	/// <summary>
	/// The engine's own libraries load with it, before any script runs (images are read through System.Drawing): a
	/// game that watches for libraries loaded into it later sees only its own.
	/// </summary>

	static Host () { System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(System.Drawing.Bitmap).TypeHandle); }

	/// <summary>
	/// Current game time in seconds (the fixed time during FixedUpdate).
	/// </summary>

	static internal double now { get { return Time.mInFixed ? Time.mFixedTime : Time.mTime; } }

	/// <summary>
	/// Play one frame.
	/// </summary>

	static public void Step ()
	{
		++Time.frameCount;
		Time.mTime = Time.frameCount * (double)Time.frameStep;
		SceneManager.Finish();
		StartNew();

		while (Time.mFixedTime + Time.fixedDeltaTime <= Time.mTime + 1e-6)
		{
			Time.mFixedTime += Time.fixedDeltaTime;
			Time.mInFixed = true;
			SendAll("FixedUpdate");
			if (onFixedStep != null) onFixedStep();
			Time.mInFixed = false;
		}

		StartNew();
		SendAll("Update");
		RunInvokes();
		RunCoroutines(false);
		SendAll("LateUpdate");
		RunCoroutines(true);

		for (int i = 0; i < mDestroys.Count; ++i)
		{
			if (mDestroys[i].Value > Time.mTime + 1e-6) continue;
			Object obj = mDestroys[i].Key;
			mDestroys.RemoveAt(i--);
			DestroyNow(obj);
		}

		mObjects.RemoveAll(g => g.mDestroyed);
		mBehaviours.RemoveAll(b => b.mDestroyed);
		mCoroutines.RemoveAll(c => c.mDone);
		mInvokes.RemoveAll(v => v.mDone);
		if (onFrameEnd != null) onFrameEnd();
	}

	/// <summary>
	/// Play the given number of frames, stopping early once Application.Quit has been called.
	/// </summary>

	static public void Run (int frames) { for (int i = 0; i < frames && !mQuit; ++i) Step(); }

	/// <summary>
	/// Destroy every object (kept ones too), drop pending invokes, coroutines and destroys, and set the clock back to 0.
	/// </summary>

	static public void Reset ()
	{
		GameObject[] all = mObjects.ToArray();
		for (int i = 0; i < all.Length; ++i) if ((object)all[i].transform.mParent == null) DestroyNow(all[i]);
		mObjects.Clear();
		mBehaviours.Clear();
		mCoroutines.Clear();
		mInvokes.Clear();
		mDestroys.Clear();
		Time.frameCount = 0;
		Time.mTime = 0;
		Time.mFixedTime = 0;
		mQuit = false;
		SceneManager.mPending = null;
	}

	/// <summary>
	/// The most-derived method of that name with at most one parameter, of any access, or null.
	/// </summary>

	static internal MethodInfo Find (Type type, string name)
	{
		Dictionary<string, MethodInfo> d;
		if (!mMethods.TryGetValue(type, out d)) mMethods[type] = d = new Dictionary<string, MethodInfo>();
		MethodInfo mi;

		if (!d.TryGetValue(name, out mi))
		{
			for (Type t = type; mi == null && t != typeof(MonoBehaviour) && t != null; t = t.BaseType)
			{
				foreach (MethodInfo m in t.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
				{
					if (m.Name != name || m.IsGenericMethodDefinition) continue;
					int n = m.GetParameters().Length;
					if (n == 0) { mi = m; break; }
					if (n == 1 && mi == null) mi = m;
				}
			}
			d[name] = mi;
		}
		return mi;
	}

	/// <summary>
	/// Send a message to one script. An exception is logged, as the engine does, and the frame goes on.
	/// A message that returns an IEnumerator (such as 'IEnumerator Start') runs as a coroutine.
	/// </summary>

	static internal bool Call (MonoBehaviour mb, string name, object arg)
	{
		MethodInfo mi = Find(mb.GetType(), name);
		if (mi == null) return false;

		try
		{
			IEnumerator e = mi.Invoke(mb, mi.GetParameters().Length == 0 ? null : new object[] { arg }) as IEnumerator;
			if (e != null) mb.StartCoroutine(e);
		}
		catch (TargetInvocationException ex) { Debug.LogException(ex.InnerException); }
		catch (ArgumentException ex) { Debug.LogException(ex); }
		return true;
	}

	/// <summary>
	/// Send a message to every script of an active object (and its active children), enabled or not.
	/// Later engine parts send their own messages (collisions, rendering) through this.
	/// </summary>

	static internal bool Send (GameObject go, string name, object arg, bool children)
	{
		if (!go.activeInHierarchy) return false;
		bool found = false;
		Component[] cs = go.mComponents.ToArray();

		for (int i = 0; i < cs.Length; ++i)
		{
			MonoBehaviour mb = cs[i] as MonoBehaviour;
			if (mb != null && !mb.mDestroyed && Call(mb, name, arg)) found = true;
		}

		if (children)
		{
			Transform[] ch = go.transform.mChildren.ToArray();
			for (int i = 0; i < ch.Length; ++i) if (Send(ch[i].mGameObject, name, arg, true)) found = true;
		}
		return found;
	}

	static void SendAll (string name)
	{
		for (int i = 0, n = mBehaviours.Count; i < n; ++i)
		{
			MonoBehaviour mb = mBehaviours[i];
			if (mb.mStarted && mb.mOn && !mb.mDestroyed) Call(mb, name, null);
		}
	}

	static void StartNew ()
	{
		for (int i = 0, n = mBehaviours.Count; i < n; ++i)
		{
			MonoBehaviour mb = mBehaviours[i];
			if (mb.mStarted || !mb.mOn || mb.mDestroyed) continue;
			mb.mStarted = true;
			Call(mb, "Start", null);
		}
	}

	/// <summary>
	/// Bring each script of the hierarchy in line with its object's active state: Awake the first time the
	/// object is active, then OnEnable or OnDisable as it becomes enabled and active or stops being so.
	/// </summary>

	static internal void Refresh (GameObject go)
	{
		Component[] cs = go.mComponents.ToArray();
		for (int i = 0; i < cs.Length; ++i) Refresh(cs[i]);

		Transform[] ch = go.transform.mChildren.ToArray();
		for (int i = 0; i < ch.Length; ++i) Refresh(ch[i].mGameObject);
	}

	/// <summary>
	/// Bring a script, an audio source (which may play on being enabled) or a rigidbody (which leaves the physics scene
	/// while its object is inactive, and comes back where its object then is) in line with its object's active state.
	/// </summary>

	static internal void Refresh (Component c)
	{
		MonoBehaviour mb = c as MonoBehaviour;
		if (mb != null) Refresh(mb);
		else if (c is AudioSource) ((AudioSource)c).Refresh();
		else if (c is Rigidbody && !c.gameObject.activeInHierarchy) ((Rigidbody)c).mStarted = false;
	}

	static internal void Refresh (MonoBehaviour mb)
	{
		if (mb.mDestroyed) return;
		bool active = mb.mGameObject.activeInHierarchy;

		if (active && !mb.mAwake && !mb.mDying)
		{
			mb.mAwake = true;
			Call(mb, "Awake", null);
		}

		bool on = mb.mEnabled && !mb.mDying && mb.mGameObject.activeInHierarchy;

		if (on && !mb.mOn)
		{
			mb.mOn = true;
			Call(mb, "OnEnable", null);
		}
		else if (!on && mb.mOn)
		{
			mb.mOn = false;
			if (!mb.mGameObject.activeInHierarchy) mb.StopAllCoroutines();
			Call(mb, "OnDisable", null);
		}
	}

	static void RunInvokes ()
	{
		for (int i = 0, n = mInvokes.Count; i < n; ++i)
		{
			Invocation iv = mInvokes[i];
			if (iv.mDone || iv.mDue > Time.mTime + 1e-6) continue;
			if (iv.mOwner.mDestroyed) { iv.mDone = true; continue; }
			if (iv.mRate > 0f) iv.mDue += iv.mRate;
			else iv.mDone = true;
			if (!Call(iv.mOwner, iv.mName, null))
				Debug.LogError("Trying to Invoke method: " + iv.mOwner.GetType().Name + "." + iv.mName + " couldn't be called.");
		}
	}

	static void RunCoroutines (bool endOfFrame)
	{
		for (int i = 0, n = mCoroutines.Count; i < n; ++i)
		{
			Coroutine co = mCoroutines[i];
			if (co.mDone) continue;
			if (co.mOwner.mDestroyed) { co.mDone = true; continue; }
			object w = co.mWait;
			bool resume;
			if (endOfFrame) resume = w is WaitForEndOfFrame;
			else if (w is WaitForEndOfFrame) resume = false;
			else if (w is Coroutine) resume = ((Coroutine)w).mDone;
			else resume = co.mFrame < Time.frameCount && co.mDue <= Time.mTime + 1e-6;
			if (resume) Resume(co);
		}
	}

	/// <summary>
	/// Run a coroutine to its next yield. A yielded IEnumerator runs nested; when it ends, its parent goes on.
	/// A coroutine that yielded a Coroutine goes on when that one ends.
	/// </summary>

	static internal void Resume (Coroutine co)
	{
		while (co.mStack.Count > 0 && !co.mDone)
		{
			IEnumerator e = co.mStack.Peek();
			bool more;

			try { more = e.MoveNext(); }
			catch (Exception ex) { Debug.LogException(ex); break; }

			if (!more) { co.mStack.Pop(); continue; }
			object y = e.Current;
			if (y is IEnumerator) { co.mStack.Push((IEnumerator)y); continue; }
			co.mWait = y;
			co.mFrame = Time.frameCount;
			co.mDue = (y is WaitForSeconds) ? now + ((WaitForSeconds)y).mSeconds : 0;
			return;
		}
		co.mDone = true;

		// Coroutines waiting for this one go on right away
		for (int i = 0; i < mCoroutines.Count; ++i)
			if (mCoroutines[i].mWait == co && !mCoroutines[i].mDone) Resume(mCoroutines[i]);
	}

	/// <summary>
	/// Destroy an object now: a game object's scripts get OnDisable and OnDestroy, with its whole hierarchy.
	/// </summary>

	static internal void DestroyNow (Object obj)
	{
		if ((object)obj == null || obj.mDestroyed) return;
		GameObject go = obj as GameObject;

		if (go != null)
		{
			if (go.mDying) return;
			go.mDying = true;
			Refresh(go);
			SendDestroy(go);
			Transform p = go.transform.mParent;
			if ((object)p != null) p.mChildren.Remove(go.transform);
			MarkDestroyed(go);
			return;
		}

		MonoBehaviour mb = obj as MonoBehaviour;

		if (mb != null)
		{
			if (mb.mDying) return;
			mb.mDying = true;
			Refresh(mb);
			if (mb.mAwake) Call(mb, "OnDestroy", null);
		}

		Component c = obj as Component;
		if (c != null) c.mGameObject.mComponents.Remove(c);
		obj.mDestroyed = true;
	}

	static void SendDestroy (GameObject go)
	{
		Component[] cs = go.mComponents.ToArray();

		for (int i = 0; i < cs.Length; ++i)
		{
			MonoBehaviour mb = cs[i] as MonoBehaviour;
			if (mb != null && mb.mAwake && !mb.mDestroyed) Call(mb, "OnDestroy", null);
		}

		Transform[] ch = go.transform.mChildren.ToArray();
		for (int i = 0; i < ch.Length; ++i) SendDestroy(ch[i].mGameObject);
	}

	static void MarkDestroyed (GameObject go)
	{
		go.mDestroyed = true;
		for (int i = 0; i < go.mComponents.Count; ++i) go.mComponents[i].mDestroyed = true;
		List<Transform> ch = go.transform.mChildren;
		for (int i = 0; i < ch.Count; ++i) MarkDestroyed(ch[i].mGameObject);
	}
}
}
