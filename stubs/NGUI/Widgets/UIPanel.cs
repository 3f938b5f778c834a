// Stand-in for the UI library's UIPanel, UIRoot and UIDrawCall: a panel's alpha and depth apply to the widgets under it; nothing is drawn.
using UnityEngine;

/// <summary>
/// Groups widgets: its alpha multiplies theirs, its depth orders it among panels.
/// </summary>

public class UIPanel : UIRect
{
	/// <summary>
	/// Called when the panel creates a draw call object (no draw calls are created here: nothing is drawn).
	/// </summary>

	public delegate void OnCreateDrawCall (UIDrawCall dc, MeshFilter filter, MeshRenderer ren);

	/// <summary>
	/// Draw call creation notification.
	/// </summary>

	[System.NonSerialized] public OnCreateDrawCall onCreateDrawCall;

	[SerializeField] float mAlpha = 1f;
	[SerializeField] int mDepth = 0;

	/// <summary>
	/// Offset of the clipped content (scroll views move it).
	/// </summary>

	public Vector2 clipOffset = Vector2.zero;

	/// <summary>
	/// Panel alpha, applied to every widget under it.
	/// </summary>

	public override float alpha { get { return mAlpha; } set { mAlpha = Mathf.Clamp01(value); } }

	/// <summary>
	/// Draw order among panels.
	/// </summary>

	public int depth { get { return mDepth; } set { mDepth = value; } }
}

/// <summary>
/// Top of a UI hierarchy.
/// </summary>

public class UIRoot : MonoBehaviour { }

/// <summary>
/// The object a panel draws its widgets with (drawing is not done here).
/// </summary>

public class UIDrawCall : MonoBehaviour { }
