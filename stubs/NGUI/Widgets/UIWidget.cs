// Stand-in for the UI library's UIWidget: a rectangle with colour, alpha, size, depth and pivot; corners come from size and pivot.
using UnityEngine;

/// <summary>
/// Base of the visible UI elements (sprites, textures, labels).
/// </summary>

public class UIWidget : UIRect
{
	/// <summary>
	/// Which point of the rectangle sits at the transform's position.
	/// </summary>

	public enum Pivot { TopLeft, Top, TopRight, Left, Center, Right, BottomLeft, Bottom, BottomRight }

	/// <summary>
	/// One edge's anchor: the edge follows the target's side at 'relative' (0 = left/bottom, 1 = right/top) plus 'absolute' pixels.
	/// </summary>

	[System.Serializable]
	public class AnchorPoint
	{
		public Transform target;
		public float relative = 0f;
		public int absolute = 0;

		public AnchorPoint () { }
		public AnchorPoint (float relative) { this.relative = relative; }
	}

	public AnchorPoint leftAnchor = new AnchorPoint(0f);
	public AnchorPoint rightAnchor = new AnchorPoint(1f);
	public AnchorPoint bottomAnchor = new AnchorPoint(0f);
	public AnchorPoint topAnchor = new AnchorPoint(1f);

	[SerializeField] protected Color mColor = Color.white;
	[SerializeField] protected Pivot mPivot = Pivot.Center;
	[SerializeField] protected int mWidth = 100;
	[SerializeField] protected int mHeight = 100;
	[SerializeField] protected int mDepth = 0;
	[SerializeField] protected Material mMat;

	/// <summary>
	/// Tint colour; its alpha is the widget's alpha.
	/// </summary>

	public Color color { get { return mColor; } set { mColor = value; } }

	/// <summary>
	/// Own alpha (the colour's alpha).
	/// </summary>

	public override float alpha { get { return mColor.a; } set { mColor.a = value; } }

	/// <summary>
	/// Set the colour but keep the current alpha.
	/// </summary>

	public void SetColorNoAlpha (Color c) { mColor.r = c.r; mColor.g = c.g; mColor.b = c.b; }

	/// <summary>
	/// Width in pixels (at least 2).
	/// </summary>

	public int width { get { return mWidth; } set { mWidth = Mathf.Max(2, value); } }

	/// <summary>
	/// Height in pixels (at least 2).
	/// </summary>

	public int height { get { return mHeight; } set { mHeight = Mathf.Max(2, value); } }

	/// <summary>
	/// Draw order within the panel.
	/// </summary>

	public int depth { get { return mDepth; } set { mDepth = value; } }

	/// <summary>
	/// Pivot point of the rectangle.
	/// </summary>

	public Pivot pivot { get { return mPivot; } set { mPivot = value; } }

	/// <summary>
	/// Pivot as a 0..1 offset from the bottom-left corner.
	/// </summary>

	public Vector2 pivotOffset
	{
		get
		{
			int p = (int)mPivot;
			return new Vector2((p % 3) * 0.5f, 1f - (p / 3) * 0.5f);
		}
	}

	/// <summary>
	/// Material the widget is drawn with.
	/// </summary>

	public virtual Material material { get { return mMat; } set { mMat = value; } }

	/// <summary>
	/// Texture the widget shows, if any.
	/// </summary>

	public virtual Texture mainTexture { get { return (mMat != null) ? mMat.mainTexture : null; } set { if (mMat != null) mMat.mainTexture = value; } }

	/// <summary>
	/// Local-space corners: bottom-left, top-left, top-right, bottom-right.
	/// </summary>

	public Vector3[] localCorners
	{
		get
		{
			Vector2 po = pivotOffset;
			float x0 = -po.x * mWidth, y0 = -po.y * mHeight;
			float x1 = x0 + mWidth, y1 = y0 + mHeight;
			return new Vector3[] { new Vector3(x0, y0), new Vector3(x0, y1), new Vector3(x1, y1), new Vector3(x1, y0) };
		}
	}

	/// <summary>
	/// World-space corners, in the same order as localCorners.
	/// </summary>

	public Vector3[] worldCorners
	{
		get
		{
			Vector3[] c = localCorners;
			Transform t = cachedTransform;
			for (int i = 0; i < 4; ++i) c[i] = t.TransformPoint(c[i]);
			return c;
		}
	}

	/// <summary>
	/// Local-space centre of the rectangle.
	/// </summary>

	public Vector3 localCenter { get { Vector3[] c = localCorners; return Vector3.Lerp(c[0], c[2], 0.5f); } }

	/// <summary>
	/// Whether the widget can currently be seen (enabled, active, and not fully transparent).
	/// </summary>

	public bool isVisible { get { return enabled && cachedGameObject.activeInHierarchy && finalAlpha > 0.001f; } }

	/// <summary>
	/// Place and size the widget so that its rectangle covers x, y (bottom-left, parent space) to x + w, y + h.
	/// </summary>

	public void SetRect (float x, float y, float w, float h)
	{
		Vector2 po = pivotOffset;
		width = Mathf.RoundToInt(w);
		height = Mathf.RoundToInt(h);
		Vector3 pos = cachedTransform.localPosition;
		pos.x = Mathf.Round(x + po.x * w);
		pos.y = Mathf.Round(y + po.y * h);
		cachedTransform.localPosition = pos;
	}

	/// <summary>
	/// Snap the position to whole pixels; subclasses also take the size of their content.
	/// </summary>

	public virtual void MakePixelPerfect ()
	{
		Vector3 pos = cachedTransform.localPosition;
		pos.x = Mathf.Round(pos.x);
		pos.y = Mathf.Round(pos.y);
		cachedTransform.localPosition = pos;
	}

	/// <summary>
	/// Whether any edge follows a target.
	/// </summary>

	bool isAnchored { get { return leftAnchor.target || rightAnchor.target || bottomAnchor.target || topAnchor.target; } }

	/// <summary>
	/// Move the anchored edges to their targets' sides (plus the absolute offsets).
	/// </summary>

	public void UpdateAnchors ()
	{
		if (!isAnchored) return;
		Vector3[] c = localCorners;
		Vector3 pos = cachedTransform.localPosition;
		float l = leftAnchor.target ? GetAnchorPos(leftAnchor, true) : pos.x + c[0].x;
		float r = rightAnchor.target ? GetAnchorPos(rightAnchor, true) : pos.x + c[2].x;
		float b = bottomAnchor.target ? GetAnchorPos(bottomAnchor, false) : pos.y + c[0].y;
		float t = topAnchor.target ? GetAnchorPos(topAnchor, false) : pos.y + c[2].y;
		SetRect(l, b, r - l, t - b);
	}

	float GetAnchorPos (AnchorPoint ap, bool horizontal)
	{
		UIWidget w = ap.target.GetComponent<UIWidget>();
		Vector3 a = ap.target.position, b = a;
		if (w != null) { Vector3[] wc = w.worldCorners; a = wc[0]; b = wc[2]; }

		Transform parent = cachedTransform.parent;

		if (parent != null)
		{
			a = parent.InverseTransformPoint(a);
			b = parent.InverseTransformPoint(b);
		}
		return horizontal ? Mathf.Lerp(a.x, b.x, ap.relative) + ap.absolute : Mathf.Lerp(a.y, b.y, ap.relative) + ap.absolute;
	}

	protected virtual void Start () { UpdateAnchors(); }
}
