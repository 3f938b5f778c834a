using UnityEngine;
using TNet;

/// <summary>
/// Anything in the world that belongs to a faction: vehicles, turrets, outposts and their buildings.
/// It knows where it truly is (in double precision, through the floating origin), whose it is and the colours it wears.
/// </summary>

public partial class FactionEntity : TNBehaviour
{
	[System.NonSerialized] protected Transform mTrans;
	[System.NonSerialized] protected GameObject mGo;
	[System.NonSerialized] protected Rigidbody mRb;

	/// <summary>
	/// Cached transform.
	/// </summary>

	public Transform trans { get { if (mTrans == null) Cache(); return mTrans; } }

	/// <summary>
	/// Cached game object.
	/// </summary>

	public GameObject go { get { if (mTrans == null) Cache(); return mGo; } }

	/// <summary>
	/// Cached rigidbody, if the entity has one.
	/// </summary>

	public Rigidbody rb { get { if (mTrans == null) Cache(); return mRb; } }

	/// <summary>
	/// Position of the entity 'as if' the player weren't moving: the floating origin's offset plus the scene position.
	/// </summary>

	public Vector3D truePosition
	{
		get { return FloatingOrigin.positionOffset + trans.position; }
		set { trans.position = value - FloatingOrigin.positionOffset; }
	}

	/// <summary>
	/// Whether the local player owns this entity (an entity that is not networked is always its own).
	/// </summary>

	public bool isMine { get { return tno == null || tno.isMine; } }

	/// <summary>
	/// ID of the faction the entity belongs to, kept in its data.
	/// </summary>

	public virtual uint factionID { get { return Get<uint>("faction"); } }

	/// <summary>
	/// Colour scheme of the specified type: the one painted on this entity ("VC" for vehicles, "SC" for structures), or one kept in the old format.
	/// Null if the entity has none of its own.
	/// </summary>

	public virtual ColorScheme GetColorScheme (ColorScheme.Type type)
	{
		ColorScheme cs = Get<ColorScheme>((type == ColorScheme.Type.Vehicle) ? "VC" : "SC");
		if (cs == null && tno != null && ColorScheme.HasOldStyleData(tno.dataNode, type)) cs = ColorScheme.OldStyleLoad(tno.dataNode, type);
		return cs;
	}

	/// <summary>
	/// Distance to the specified scene position.
	/// </summary>

	public float GetDistanceTo (Vector3 pos) { return Mathf.Sqrt(GetSqrDistanceTo(pos)); }

	/// <summary>
	/// Distance to the specified true position.
	/// </summary>

	public float GetDistanceTo (Vector3D pos) { return (float)(truePosition - pos).magnitude; }

	/// <summary>
	/// Horizontal distance to the specified true X and Z coordinates.
	/// </summary>

	public float GetDistanceTo (double x, double z)
	{
		return Mathf.Sqrt(GetSqrDistanceTo(x, z));
	}

	/// <summary>
	/// Squared distance to the specified scene position.
	/// </summary>

	public float GetSqrDistanceTo (Vector3 pos) { return (trans.position - pos).sqrMagnitude; }

	/// <summary>
	/// Squared distance to the specified true position.
	/// </summary>

	public float GetSqrDistanceTo (Vector3D pos) { return (float)(truePosition - pos).sqrMagnitude; }

	/// <summary>
	/// Squared horizontal distance to the specified scene X and Z coordinates.
	/// </summary>

	public float GetSqrDistanceTo (float x, float z)
	{
		Vector3 pos = trans.position;
		x -= pos.x;
		z -= pos.z;
		return x * x + z * z;
	}

	/// <summary>
	/// Squared horizontal distance to the specified true X and Z coordinates.
	/// </summary>

	public float GetSqrDistanceTo (double x, double z)
	{
		Vector3D pos = truePosition;
		x -= pos.x;
		z -= pos.z;
		return (float)(x * x + z * z);
	}

	/// <summary>
	/// Squared horizontal distance to the specified scene position.
	/// </summary>

	public float GetFlatSqrDistanceTo (Vector3 pos) { return GetSqrDistanceTo(pos.x, pos.z); }

	/// <summary>
	/// Squared horizontal distance to the specified true position.
	/// </summary>

	public float GetFlatSqrDistanceTo (Vector3D pos)
	{
		Vector3D diff = truePosition - pos;
		return (float)(diff.x * diff.x + diff.z * diff.z);
	}

	/// <summary>
	/// Horizontal distance to the specified scene position.
	/// </summary>

	public float GetFlatDistanceTo (Vector3 pos) { return Mathf.Sqrt(GetFlatSqrDistanceTo(pos)); }

	/// <summary>
	/// Horizontal distance to the specified true position.
	/// </summary>

	public float GetFlatDistanceTo (Vector3D pos) { return Mathf.Sqrt(GetFlatSqrDistanceTo(pos)); }

	protected override void Awake ()
	{
		base.Awake();
		Cache();
	}

	/// <summary>
	/// Cache the components used often.
	/// </summary>

	protected virtual void Cache ()
	{
		mTrans = transform;
		mGo = gameObject;
		mRb = GetComponent<Rigidbody>();
	}
}
