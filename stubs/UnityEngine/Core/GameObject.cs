// Stand-in for the engine's GameObject: a named, layered, tagged holder of components with an active state.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
/// <summary>
/// Whether SendMessage and BroadcastMessage complain when nothing receives the message.
/// </summary>

public enum SendMessageOptions
{
	RequireReceiver = 0,
	DontRequireReceiver = 1,
}

/// <summary>
/// An object in the scene: a transform plus any number of components.
/// </summary>

public sealed class GameObject : Object
{
	internal bool mActive = true;
	internal bool mDying = false;
	internal bool mKeep = false;
	internal List<Component> mComponents = new List<Component>();
	Transform mTrans;

	/// <summary>
	/// Layer the object is on (0-31).
	/// </summary>

	public int layer;

	/// <summary>
	/// Tag of the object.
	/// </summary>

	public string tag = "Untagged";

	/// <summary>
	/// Create an active object with a transform at the origin.
	/// </summary>

	public GameObject () : this("New Game Object") { }

	/// <summary>
	/// Create an active object with a transform at the origin.
	/// </summary>

	public GameObject (string name)
	{
		mName = name;
		mTrans = new Transform();
		mTrans.mGameObject = this;
		mComponents.Add(mTrans);
		Host.mObjects.Add(this);
	}

	/// <summary>
	/// The object's transform.
	/// </summary>

	public Transform transform { get { return mTrans; } }

	/// <summary>
	/// Whether the object itself is active.
	/// </summary>

	public bool activeSelf { get { return mActive; } }

	/// <summary>
	/// Whether the object and all of its parents are active.
	/// </summary>

	public bool activeInHierarchy
	{
		get
		{
			if (!mActive || mDying) return false;
			Transform p = mTrans.mParent;
			return (object)p == null || p.mGameObject.activeInHierarchy;
		}
	}

	/// <summary>
	/// Activate or deactivate the object, enabling or disabling its hierarchy's scripts.
	/// </summary>

	public void SetActive (bool value)
	{
		if (mActive == value) return;
		mActive = value;
		Host.Refresh(this);
	}

	/// <summary>
	/// Whether the object has the given tag.
	/// </summary>

	public bool CompareTag (string tag) { return this.tag == tag; }

	internal Component AddRaw (Type type)
	{
		Component c = (Component)Activator.CreateInstance(type, true);
		c.mGameObject = this;
		mComponents.Add(c);
		MonoBehaviour mb = c as MonoBehaviour;
		if (mb != null) Host.mBehaviours.Add(mb);
		return c;
	}

	/// <summary>
	/// Add a component, and each one its RequireComponent names that the object lacks; on an active
	/// object their Awake and OnEnable run right away.
	/// </summary>

	public Component AddComponent (Type componentType)
	{
		Component c = AddRaw(componentType);
		AddRequired(componentType);
		Host.Refresh(c);
		return c;
	}

	/// <summary>
	/// Add each component that a RequireComponent on the type names and the object lacks (the engine
	/// can't add an abstract type or the base Renderer).
	/// </summary>

	internal void AddRequired (Type type)
	{
		foreach (RequireComponent rc in type.GetCustomAttributes(typeof(RequireComponent), true))
			foreach (Type t in rc.types)
				if (!t.IsAbstract && t != typeof(Renderer) && GetComponent(t) == null) AddComponent(t);
	}

	/// <summary>
	/// Add a component; on an active object its Awake and OnEnable run right away.
	/// </summary>

	public T AddComponent<T> () where T : Component { return (T)AddComponent(typeof(T)); }

	/// <summary>
	/// First component of the given type on this object, or null.
	/// </summary>

	public T GetComponent<T> ()
	{
		for (int i = 0; i < mComponents.Count; ++i) if (mComponents[i] is T) return (T)(object)mComponents[i];
		return default(T);
	}

	/// <summary>
	/// First component of the given type on this object, or null.
	/// </summary>

	public Component GetComponent (Type type)
	{
		for (int i = 0; i < mComponents.Count; ++i) if (type.IsInstanceOfType(mComponents[i])) return mComponents[i];
		return null;
	}

	/// <summary>
	/// All components of the given type on this object.
	/// </summary>

	public T[] GetComponents<T> ()
	{
		List<T> list = new List<T>();
		for (int i = 0; i < mComponents.Count; ++i) if (mComponents[i] is T) list.Add((T)(object)mComponents[i]);
		return list.ToArray();
	}

	/// <summary>
	/// First component of the given type on this object or its children, searched depth first.
	/// </summary>

	public T GetComponentInChildren<T> (bool includeInactive = false)
	{
		if (!includeInactive && !activeInHierarchy) return default(T);
		T t = GetComponent<T>();
		if (t != null) return t;
		List<Transform> ch = mTrans.mChildren;

		for (int i = 0; i < ch.Count; ++i)
		{
			t = ch[i].mGameObject.GetComponentInChildren<T>(includeInactive);
			if (t != null) return t;
		}
		return default(T);
	}

	/// <summary>
	/// All components of the given type on this object and its children.
	/// </summary>

	public T[] GetComponentsInChildren<T> (bool includeInactive = false)
	{
		List<T> list = new List<T>();
		GetComponentsInChildren(includeInactive, list);
		return list.ToArray();
	}

	/// <summary>
	/// Fill the list with the components of the given type on this object and its active children.
	/// </summary>

	public void GetComponentsInChildren<T> (List<T> results) { GetComponentsInChildren(false, results); }

	/// <summary>
	/// Fill the list with the components of the given type on this object and its children.
	/// </summary>

	public void GetComponentsInChildren<T> (bool includeInactive, List<T> results)
	{
		results.Clear();
		Collect(includeInactive, results);
	}

	void Collect<T> (bool includeInactive, List<T> results)
	{
		if (!includeInactive && !activeInHierarchy) return;
		for (int i = 0; i < mComponents.Count; ++i) if (mComponents[i] is T) results.Add((T)(object)mComponents[i]);
		List<Transform> ch = mTrans.mChildren;
		for (int i = 0; i < ch.Count; ++i) ch[i].mGameObject.Collect(includeInactive, results);
	}

	/// <summary>
	/// First component of the given type on this object or its parents, on active objects only.
	/// </summary>

	public T GetComponentInParent<T> ()
	{
		for (Transform t = mTrans; (object)t != null; t = t.mParent)
		{
			if (!t.mGameObject.activeInHierarchy) continue;
			T c = t.mGameObject.GetComponent<T>();
			if (c != null) return c;
		}
		return default(T);
	}

	/// <summary>
	/// Call the named method on every script of this active object.
	/// </summary>

	public void SendMessage (string methodName, object value = null, SendMessageOptions options = SendMessageOptions.RequireReceiver)
	{
		if (!Host.Send(this, methodName, value, false) && options == SendMessageOptions.RequireReceiver)
			Debug.LogError("SendMessage " + methodName + " has no receiver!");
	}

	/// <summary>
	/// Call the named method on every script of this object and its active children.
	/// </summary>

	public void BroadcastMessage (string methodName, object parameter = null, SendMessageOptions options = SendMessageOptions.RequireReceiver)
	{
		if (!Host.Send(this, methodName, parameter, true) && options == SendMessageOptions.RequireReceiver)
			Debug.LogError("BroadcastMessage " + methodName + " has no receiver!");
	}

	/// <summary>
	/// Call the named method on every script of this object and its active children.
	/// </summary>

	public void BroadcastMessage (string methodName, SendMessageOptions options) { BroadcastMessage(methodName, null, options); }
}
}
