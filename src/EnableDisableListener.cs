using UnityEngine;
using TNet;

/// <summary>
/// Simple script that invokes callbacks when the object gets enabled or disabled.
/// </summary>

public class EnableDisableListener : MonoBehaviour
{
	public System.Action onEnable;
	public System.Action onDisable;

	/// <summary>
	/// The callbacks are plain delegates. A listener assigned after enabling misses that OnEnable.
	/// </summary>
	void OnEnable ()
	{
		if (onEnable != null) onEnable();
	}

	void OnDisable ()
	{
		if (onDisable != null) onDisable();
	}
}
