using UnityEngine;
using TNet;

/// <summary>
/// Placement rules of an object players build in the world: its footprint, how it snaps when rotated,
/// how it sits on uneven ground, and, for objects of variable height, how tall it is.
/// It sits next to the object's OutpostObject.
/// </summary>

[RequireComponent(typeof(TNObject))]
public class PlaceableObject : TNBehaviour
{
	/// <summary>
	/// Which ground height under the footprint the object is placed at.
	/// </summary>

	public enum PlacementHeight
	{
		Lowest,
		Average,
		Highest,
	}

	[Tooltip("Which ground height under the footprint the object is placed at")]
	public PlacementHeight placementHeight = PlacementHeight.Average;

	[Tooltip("Centre of the object's footprint and volume, relative to its origin")]
	public Vector3 boundsCenter = Vector3.zero;

	[Tooltip("Size of the object's footprint and volume")]
	public Vector3 boundsSize = new Vector3(4f, 1f, 4f);

	[Tooltip("Whether the footprint is a circle (its diameter being the size's X) rather than a rectangle")]
	public bool isCircle = false;

	[Tooltip("Rotation steps while placing, in degrees (0 for free rotation)")]
	public float angleSnap = 90f;

	[Tooltip("Rotation the object is placed at when it can't be rotated")]
	public float angleOffset = 0f;

	[Tooltip("How far the player can raise or lower the object while placing it")]
	public Vector2 heightAdjustment = Vector2.zero;

	[Tooltip("Height the object starts with")]
	public float baseHeight = 1f;

	[Tooltip("Steps by which the object's height changes")]
	public float heightInterval = 0.5f;

	[Tooltip("Lowest height the object can have")]
	public float minHeight = 0.5f;

	[Tooltip("Greatest height the object can have")]
	public float maxHeight = 10f;

	[Tooltip("Whether the top of the object must stay above the water")]
	public bool mustBeAboveWater = false;

	[System.NonSerialized] OutpostObject mFO;
	[System.NonSerialized] bool mChanged = false;
	[System.NonSerialized] float mHeight = -1f;
	[System.NonSerialized] static RaycastHit[] mHits = new RaycastHit[32];

	/// <summary>
	/// The object's outpost building.
	/// </summary>

	public OutpostObject fo { get { if (mFO == null) mFO = GetComponent<OutpostObject>(); return mFO; } }

	/// <summary>
	/// Cached transform.
	/// </summary>

	public Transform trans { get { return transform; } }

	/// <summary>
	/// Cached game object.
	/// </summary>

	public GameObject go { get { return gameObject; } }

	/// <summary>
	/// Position of the object 'as if' the player weren't moving.
	/// </summary>

	public Vector3D truePosition { get { return FloatingOrigin.positionOffset + trans.position; } }

	/// <summary>
	/// Footprint on the ground: width along X, height along Z, centred on the footprint's centre.
	/// </summary>

	public Rect bounds { get { return new Rect(boundsCenter.x - boundsSize.x * 0.5f, boundsCenter.z - boundsSize.z * 0.5f, boundsSize.x, boundsSize.z); } }

	/// <summary>
	/// Whether the player can change the object's height after placing it.
	/// </summary>

	public virtual bool canChangeHeight { get { return false; } }

	/// <summary>
	/// Current height of the object.
	/// </summary>

	public float height { get { return (mHeight < 0f) ? baseHeight : mHeight; } }

	/// <summary>
	/// Whether the player's unit is within reach of the object.
	/// </summary>

	public bool isCloseToPlayer { get { return fo != null && fo.isCloseToPlayer; } }

	/// <summary>
	/// Whether the player may interact with the object.
	/// </summary>

	public bool isInteractable { get { return fo != null && fo.isInteractable; } }

	/// <summary>
	/// Change the object's height, within its limits, for everyone.
	/// </summary>

	public void SetHeight (float h)
	{
		Set("height", Mathf.Clamp(h, minHeight, maxHeight));
	}

	/// <summary>
	/// Note that the object's shape changed; the next Rebuild clears the trees under it.
	/// </summary>

	public void MarkAsChanged () { mChanged = true; }

	/// <summary>
	/// Rebuild the object's shape after its height changed. The base clears the trees its colliders now stand on.
	/// </summary>

	public virtual void Rebuild ()
	{
		if (!mChanged) return;
		mChanged = false;
		var cols = GetComponentsInChildren<Collider>();
		for (int i = 0; i < cols.Length; ++i) PlaceTrees.Invalidate(cols[i]);
	}

	/// <summary>
	/// Take the object apart: its crafting cost is refunded and it is destroyed.
	/// </summary>

	public void DismantleNow ()
	{
		var req = GetComponent<CraftingRequirement>();
		if (req != null) req.RefundResources(1f, 1d, false);
		DestroySelf();
	}

	/// <summary>
	/// Ground heights under the footprint at the specified scene position and rotation: lowest (x), average (y) and highest (z).
	/// Ground is what lies on the layers of the mask, other than the object itself; bodies of other objects found under the
	/// footprint are added to the list.
	/// </summary>

	public Vector3 SampleHeight (Vector3 pos, Quaternion rot, int mask, List<Rigidbody> hitRBs)
	{
		if (hitRBs != null) hitRBs.Clear();
		float lo = float.MaxValue, hi = float.MinValue, sum = 0f;
		int count = 0;

		for (int i = 0; i < 5; ++i)
		{
			Vector3 p = pos + rot * GetFootprintPoint(i);
			int hits = Physics.RaycastNonAlloc(new Ray(p + Vector3.up * 500f, Vector3.down), mHits, 1000f);
			float ground = float.MinValue;

			for (int b = 0; b < hits; ++b)
			{
				var hit = mHits[b];
				if (IsMine(hit.collider)) continue;
				var rb = hit.collider.attachedRigidbody;
				if (rb != null && hitRBs != null && !hitRBs.Contains(rb)) hitRBs.Add(rb);
				if ((mask & (1 << hit.collider.gameObject.layer)) != 0 && hit.point.y > ground) ground = hit.point.y;
			}

			if (ground == float.MinValue) continue;
			lo = Mathf.Min(lo, ground);
			hi = Mathf.Max(hi, ground);
			sum += ground;
			++count;
		}
		if (count == 0) return new Vector3(pos.y, pos.y, pos.y);
		return new Vector3(lo, sum / count, hi);
	}

	/// <summary>
	/// Same as above, with the position and the heights in true coordinates.
	/// </summary>

	public Vector3 SampleHeight (Vector3D pos, Quaternion rot, int mask, List<Rigidbody> hitRBs)
	{
		Vector3D offset = FloatingOrigin.positionOffset;
		Vector3 h = SampleHeight((Vector3)(pos - offset), rot, mask, hitRBs);
		float y = (float)offset.y;
		return new Vector3(h.x + y, h.y + y, h.z + y);
	}

	/// <summary>
	/// Something that rests on top of the object (or, going down, that the top would sink into), other than the specified object.
	/// </summary>

	public GameObject CheckAbove (GameObject ignore, bool includeTriggers, bool down)
	{
		float top = height;
		var col = CastFootprint(down ? top - heightInterval : top, top + 0.5f, includeTriggers, ignore);
		if (col == null) return null;
		return (col.attachedRigidbody != null) ? col.attachedRigidbody.gameObject : col.gameObject;
	}

	/// <summary>
	/// Collider of another object within the object's volume, extended upwards by the specified amount. Null if there's none.
	/// </summary>

	public Collider OverlapVolume (float extra)
	{
		return CastFootprint(0.05f, height + extra, false, null);
	}

	Collider CastFootprint (float from, float to, bool includeTriggers, GameObject ignore)
	{
		int terrain = LayerMask.NameToLayer("Terrain");
		var q = includeTriggers ? QueryTriggerInteraction.Collide : QueryTriggerInteraction.Ignore;
		var t = trans;

		for (int i = 0; i < 5; ++i)
		{
			Vector3 p = t.position + t.rotation * GetFootprintPoint(i) * 0.9f;
			int hits = Physics.RaycastNonAlloc(new Ray(p + Vector3.up * to, Vector3.down), mHits, to - from, Physics.DefaultRaycastLayers, q);

			for (int b = 0; b < hits; ++b)
			{
				var col = mHits[b].collider;
				if (IsMine(col) || col.gameObject.layer == terrain) continue;
				if (ignore != null && (col.gameObject == ignore || (col.attachedRigidbody != null && col.attachedRigidbody.gameObject == ignore))) continue;
				return col;
			}
		}
		return null;
	}

	bool IsMine (Collider col) { return col.transform.IsChildOf(trans); }

	/// <summary>
	/// Points of the footprint that the ground is sampled at: its centre, then four around its edge.
	/// </summary>

	Vector3 GetFootprintPoint (int index)
	{
		Vector2 dir = (isCircle ? mCircle : mBox)[index];
		float sz = isCircle ? boundsSize.x : boundsSize.z;
		return new Vector3(boundsCenter.x + dir.x * boundsSize.x * 0.5f, 0f, boundsCenter.z + dir.y * sz * 0.5f);
	}

	static Vector2[] mBox = { Vector2.zero, new Vector2(1f, 1f), new Vector2(-1f, 1f), new Vector2(1f, -1f), new Vector2(-1f, -1f) };
	static Vector2[] mCircle = { Vector2.zero, new Vector2(1f, 0f), new Vector2(0f, 1f), new Vector2(-1f, 0f), new Vector2(0f, -1f) };

	/// <summary>
	/// A newly built object settles on the ground by its rules: its origin at the chosen ground height and,
	/// if its height can change, tall enough to rise its starting height above the highest ground under it. A
	/// variable-height object stays at its base height: the builder charges its recipe once, and each step above
	/// that its LowerByOne refunds is one its RaiseByOne paid for.
	/// </summary>

	void Settle ()
	{
		var t = trans;
		Vector3 h = SampleHeight(t.position, t.rotation, LayerMask.GetMask("Terrain", "Structural", "Platform"), null);
		Vector3 pos = t.position;
		pos.y = (placementHeight == PlacementHeight.Lowest) ? h.x : (placementHeight == PlacementHeight.Average ? h.y : h.z);
		t.position = pos;

		if (canChangeHeight && !(this is VariableHeightObject))
		{
			float needed = h.z - pos.y + baseHeight;
			if (heightInterval > 0f) needed = Mathf.CeilToInt(needed / heightInterval - 0.001f) * heightInterval;
			SetHeight(needed);
		}
		else SetHeight(baseHeight);
	}

	protected virtual void OnSetData (DataNode data)
	{
		float h = Get("height", -1f);

		if (h >= 0f && h != mHeight)
		{
			mHeight = h;
			MarkAsChanged();
			Rebuild();
		}
	}

	protected override void Awake ()
	{
		base.Awake();
		mFO = GetComponent<OutpostObject>();
	}

	public override void OnStart ()
	{
		base.OnStart();
		if (tno == null) return;
		tno.onDataChanged += OnSetData;
		if (UIGameItemObject.draggedPlaceable != this && tno.isMine && tno.Get("height") == null) Settle();
		else OnSetData(tno.dataNode);
	}

	protected void OnDestroy () { if (tno != null) tno.onDataChanged -= OnSetData; }
}
