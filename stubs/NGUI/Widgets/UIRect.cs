// Stand-in for the UI library's UIRect: the base of widgets and panels, with alpha that panels pass down.
using UnityEngine;

/// <summary>
/// Base of everything the UI library lays out: widgets and panels.
/// </summary>

public abstract class UIRect : MonoBehaviour
{
	[System.NonSerialized] Transform mTrans;
	[System.NonSerialized] GameObject mGo;

	/// <summary>
	/// The object's transform.
	/// </summary>

	public Transform cachedTransform { get { if (mTrans == null) mTrans = transform; return mTrans; } }

	/// <summary>
	/// The object's game object.
	/// </summary>

	public GameObject cachedGameObject { get { if (mGo == null) mGo = gameObject; return mGo; } }

	/// <summary>
	/// Own alpha (0..1).
	/// </summary>

	public abstract float alpha { get; set; }

	/// <summary>
	/// Alpha as shown: own alpha times the alpha of every panel above.
	/// </summary>

	public float finalAlpha { get { UIPanel p = parentPanel; return (p != null) ? alpha * p.finalAlpha : alpha; } }

	/// <summary>
	/// The closest panel above this object (not counting itself).
	/// </summary>

	public UIPanel parentPanel
	{
		get
		{
			Transform p = cachedTransform.parent;
			return (p != null) ? NGUITools.FindInParents<UIPanel>(p.gameObject) : null;
		}
	}
}
