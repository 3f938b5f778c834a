using UnityEngine;

/// <summary>
/// Adds an instance of the prefab as a child of this object, then removes this component.
/// </summary>

public class AddChildObject : MonoBehaviour
{
	/// <summary>
	/// Start retries in case the prefab was assigned after Awake ran.
	/// </summary>
	public GameObject prefab;

	void Awake ()
	{
		if (prefab)
		{
			NGUITools.AddChild(gameObject, prefab);
			Destroy(this);
		}
	}

	void Start ()
	{
		if (prefab)
		{
			NGUITools.AddChild(gameObject, prefab);
			Destroy(this);
		}
	}
}
