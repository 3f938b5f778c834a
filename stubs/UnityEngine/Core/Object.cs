// Stand-in for the engine's Object: identity, names, destruction (a destroyed object compares equal to null), cloning and search.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
/// <summary>
/// Flags that hide an object or keep it out of saving; DontSave objects also survive scene loads.
/// </summary>

[Flags]
public enum HideFlags
{
	None = 0,
	HideInHierarchy = 1,
	HideInInspector = 2,
	DontSaveInEditor = 4,
	NotEditable = 8,
	DontSaveInBuild = 16,
	DontUnloadUnusedAsset = 32,
	DontSave = 52,
	HideAndDontSave = 61,
}

/// <summary>
/// Base class of everything the engine creates and destroys.
/// </summary>

public class Object
{
	static int mLastID = 0;

	int mID = ++mLastID;
	internal string mName = "";
	internal bool mDestroyed = false;

	/// <summary>
	/// Name of the object; a component shares its game object's name.
	/// </summary>

	public string name
	{
		get { Component c = this as Component; return (c != null && (object)c.gameObject != null) ? c.gameObject.mName : mName; }
		set { Component c = this as Component; if (c != null && (object)c.gameObject != null) c.gameObject.mName = value; else mName = value; }
	}

	/// <summary>
	/// Whether the object is hidden, not saved, or kept through scene loads.
	/// </summary>

	public HideFlags hideFlags { get; set; }

	/// <summary>
	/// Unique number of this object, different for every object and clone.
	/// </summary>

	public int GetInstanceID () { return mID; }

	public override int GetHashCode () { return mID; }

	public override bool Equals (object other) { return this == (other as Object); }

	public override string ToString () { return name + " (" + GetType().FullName + ")"; }

	/// <summary>
	/// True while the object exists and has not been destroyed.
	/// </summary>

	static public implicit operator bool (Object o) { return (object)o != null && !o.mDestroyed; }

	static public bool operator == (Object a, Object b)
	{
		bool na = (object)a == null || a.mDestroyed;
		bool nb = (object)b == null || b.mDestroyed;
		if (na || nb) return na && nb;
		return (object)a == (object)b;
	}

	static public bool operator != (Object a, Object b) { return !(a == b); }

	/// <summary>
	/// Shallow copy with a new identity, for objects that are not part of a hierarchy.
	/// </summary>

	internal Object CloneAsset ()
	{
		Object o = (Object)MemberwiseClone();
		o.mID = ++mLastID;
		o.mDestroyed = false;
		o.mName = mName + "(Clone)";
		return o;
	}

	/// <summary>
	/// Clone the object: a game object or component brings its whole hierarchy with it.
	/// </summary>

	static public Object Instantiate (Object original) { return Cloner.Clone(original, null, false, Vector3.zero, Quaternion.identity); }

	/// <summary>
	/// Clone the object under a parent, keeping the original's local position.
	/// </summary>

	static public Object Instantiate (Object original, Transform parent) { return Cloner.Clone(original, parent, false, Vector3.zero, Quaternion.identity); }

	/// <summary>
	/// Clone the object at the given world position and rotation.
	/// </summary>

	static public Object Instantiate (Object original, Vector3 position, Quaternion rotation) { return Cloner.Clone(original, null, true, position, rotation); }

	/// <summary>
	/// Typed clone.
	/// </summary>

	static public T Instantiate<T> (T original) where T : Object { return (T)Instantiate((Object)original); }

	/// <summary>
	/// Typed clone under a parent.
	/// </summary>

	static public T Instantiate<T> (T original, Transform parent) where T : Object { return (T)Instantiate((Object)original, parent); }

	/// <summary>
	/// Destroy the object at the end of the frame.
	/// </summary>

	static public void Destroy (Object obj) { Destroy(obj, 0f); }

	/// <summary>
	/// Destroy the object at the end of the first frame that is at least 't' seconds away.
	/// </summary>

	static public void Destroy (Object obj, float t) { if ((object)obj != null) Host.mDestroys.Add(new KeyValuePair<Object, double>(obj, Host.now + t)); }

	/// <summary>
	/// Destroy the object right away.
	/// </summary>

	static public void DestroyImmediate (Object obj) { Host.DestroyNow(obj); }

	/// <summary>
	/// Keep the root object through scene loads.
	/// </summary>

	static public void DontDestroyOnLoad (Object target)
	{
		Component c = target as Component;
		GameObject go = (c != null) ? c.gameObject : target as GameObject;
		if ((object)go != null) go.mKeep = true;
	}

	/// <summary>
	/// First component of the given type on an active object, or null.
	/// </summary>

	static public T FindObjectOfType<T> () where T : Object
	{
		List<GameObject> list = Host.mObjects;
		for (int i = 0; i < list.Count; ++i)
		{
			GameObject go = list[i];
			if (go.mDestroyed || !go.activeInHierarchy) continue;
			T t = go.GetComponent<T>();
			if ((object)t != null) return t;
		}
		return null;
	}

	/// <summary>
	/// All components of the given type on active objects.
	/// </summary>

	static public T[] FindObjectsOfType<T> () where T : Object
	{
		List<T> result = new List<T>();
		List<GameObject> list = Host.mObjects;

		for (int i = 0; i < list.Count; ++i)
		{
			GameObject go = list[i];
			if (go.mDestroyed || !go.activeInHierarchy) continue;
			List<Component> cs = go.mComponents;
			for (int b = 0; b < cs.Count; ++b) if (cs[b] is T) result.Add((T)(object)cs[b]);
		}
		return result.ToArray();
	}
}
}
