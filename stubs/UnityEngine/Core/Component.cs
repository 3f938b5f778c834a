// Stand-in for the engine's Component and Behaviour: parts attached to a game object, forwarding to it; behaviours can be enabled.
using System.Collections.Generic;

namespace UnityEngine
{
/// <summary>
/// Base class of everything attached to a game object.
/// </summary>

public class Component : Object
{
	internal GameObject mGameObject;

	/// <summary>
	/// The game object this component is attached to.
	/// </summary>

	public GameObject gameObject { get { return mGameObject; } }

	/// <summary>
	/// The transform of the game object.
	/// </summary>

	public Transform transform { get { return mGameObject.transform; } }

	/// <summary>
	/// Tag of the game object.
	/// </summary>

	public string tag { get { return mGameObject.tag; } set { mGameObject.tag = value; } }

	/// <summary>
	/// Whether the game object has the given tag.
	/// </summary>

	public bool CompareTag (string tag) { return mGameObject.tag == tag; }

	/// <summary>
	/// First component of the given type on the game object, or null.
	/// </summary>

	public T GetComponent<T> () { return mGameObject.GetComponent<T>(); }

	/// <summary>
	/// All components of the given type on the game object.
	/// </summary>

	public T[] GetComponents<T> () { return mGameObject.GetComponents<T>(); }

	/// <summary>
	/// First component of the given type on the game object or its children.
	/// </summary>

	public T GetComponentInChildren<T> (bool includeInactive = false) { return mGameObject.GetComponentInChildren<T>(includeInactive); }

	/// <summary>
	/// All components of the given type on the game object and its children.
	/// </summary>

	public T[] GetComponentsInChildren<T> (bool includeInactive = false) { return mGameObject.GetComponentsInChildren<T>(includeInactive); }

	/// <summary>
	/// Fill the list with the components of the given type on the game object and its children.
	/// </summary>

	public void GetComponentsInChildren<T> (bool includeInactive, List<T> results) { mGameObject.GetComponentsInChildren(includeInactive, results); }

	/// <summary>
	/// First component of the given type on the game object or its parents.
	/// </summary>

	public T GetComponentInParent<T> () { return mGameObject.GetComponentInParent<T>(); }

	/// <summary>
	/// Call the named method on every script of the game object.
	/// </summary>

	public void SendMessage (string methodName, object value = null, SendMessageOptions options = SendMessageOptions.RequireReceiver) { mGameObject.SendMessage(methodName, value, options); }

	/// <summary>
	/// Call the named method on every script of the game object and its children.
	/// </summary>

	public void BroadcastMessage (string methodName, object parameter = null, SendMessageOptions options = SendMessageOptions.RequireReceiver) { mGameObject.BroadcastMessage(methodName, parameter, options); }

	/// <summary>
	/// Call the named method on every script of the game object and its children.
	/// </summary>

	public void BroadcastMessage (string methodName, SendMessageOptions options) { mGameObject.BroadcastMessage(methodName, null, options); }
}

/// <summary>
/// A component that can be enabled and disabled.
/// </summary>

public class Behaviour : Component
{
	internal bool mEnabled = true;

	/// <summary>
	/// Enabling or disabling a script on an active object calls its OnEnable or OnDisable.
	/// </summary>

	public bool enabled
	{
		get { return mEnabled; }
		set
		{
			if (mEnabled == value) return;
			mEnabled = value;
			if ((object)mGameObject != null) Host.Refresh(this);
		}
	}

	/// <summary>
	/// Whether the behaviour is enabled and its game object active.
	/// </summary>

	public bool isActiveAndEnabled { get { return mEnabled && mGameObject.activeInHierarchy; } }
}
}
