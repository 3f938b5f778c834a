// Stand-in for the engine's Transform: the parent/child hierarchy with local and world position, rotation and scale.
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
/// <summary>
/// Position, rotation and scale of a game object, relative to its parent.
/// </summary>

public class Transform : Component, IEnumerable
{
	internal Transform mParent;
	internal List<Transform> mChildren = new List<Transform>();
	internal Vector3 mPos = Vector3.zero;
	internal Quaternion mRot = Quaternion.identity;
	internal Vector3 mScale = Vector3.one;

	internal Transform () { }

	/// <summary>
	/// Setting the parent keeps the world position, rotation and scale.
	/// </summary>

	public Transform parent { get { return mParent; } set { SetParent(value, true); } }

	/// <summary>
	/// Set the parent, keeping either the world placement or the local values.
	/// </summary>

	public void SetParent (Transform p, bool worldPositionStays)
	{
		if ((object)p == mParent) return;
		Vector3 pos = position;
		Quaternion rot = rotation;
		Vector3 scale = lossyScale;
		bool wasActive = mGameObject.activeInHierarchy;

		if ((object)mParent != null) mParent.mChildren.Remove(this);
		mParent = p;
		if ((object)p != null) p.mChildren.Add(this);

		if (worldPositionStays)
		{
			position = pos;
			rotation = rot;
			Vector3 ps = ((object)p != null) ? p.lossyScale : Vector3.one;
			mScale = new Vector3(scale.x / ps.x, scale.y / ps.y, scale.z / ps.z);
		}
		if (wasActive != mGameObject.activeInHierarchy) Host.Refresh(mGameObject);
	}

	/// <summary>
	/// Number of children.
	/// </summary>

	public int childCount { get { return mChildren.Count; } }

	/// <summary>
	/// Child by index.
	/// </summary>

	public Transform GetChild (int index) { return mChildren[index]; }

	/// <summary>
	/// Enumerate the children.
	/// </summary>

	public IEnumerator GetEnumerator () { return mChildren.ToArray().GetEnumerator(); }

	/// <summary>
	/// Find a child by name, or by a path of names separated by '/'.
	/// </summary>

	public Transform Find (string n)
	{
		Transform t = this;

		foreach (string part in n.Split('/'))
		{
			Transform found = null;
			for (int i = 0; i < t.mChildren.Count && found == null; ++i)
				if (t.mChildren[i].name == part) found = t.mChildren[i];
			if (found == null) return null;
			t = found;
		}
		return t;
	}

	/// <summary>
	/// Whether this transform is the given one or below it.
	/// </summary>

	public bool IsChildOf (Transform p)
	{
		for (Transform t = this; (object)t != null; t = t.mParent) if ((object)t == p) return true;
		return false;
	}

	/// <summary>
	/// Position relative to the parent.
	/// </summary>

	public Vector3 localPosition { get { return mPos; } set { mPos = value; } }

	/// <summary>
	/// Rotation relative to the parent.
	/// </summary>

	public Quaternion localRotation { get { return mRot; } set { mRot = value; } }

	/// <summary>
	/// Scale relative to the parent.
	/// </summary>

	public Vector3 localScale { get { return mScale; } set { mScale = value; } }

	/// <summary>
	/// Rotation relative to the parent, as Euler angles in degrees.
	/// </summary>

	public Vector3 localEulerAngles { get { return mRot.eulerAngles; } set { mRot = Quaternion.Euler(value); } }

	/// <summary>
	/// World position.
	/// </summary>

	public Vector3 position
	{
		get { return ((object)mParent == null) ? mPos : mParent.TransformPoint(mPos); }
		set { mPos = ((object)mParent == null) ? value : mParent.InverseTransformPoint(value); }
	}

	/// <summary>
	/// World rotation.
	/// </summary>

	public Quaternion rotation
	{
		get { return ((object)mParent == null) ? mRot : mParent.rotation * mRot; }
		set { mRot = ((object)mParent == null) ? value : Quaternion.Inverse(mParent.rotation) * value; }
	}

	/// <summary>
	/// World rotation as Euler angles in degrees.
	/// </summary>

	public Vector3 eulerAngles { get { return rotation.eulerAngles; } set { rotation = Quaternion.Euler(value); } }

	/// <summary>
	/// World scale: the product of the scales up the hierarchy.
	/// </summary>

	public Vector3 lossyScale
	{
		get
		{
			Vector3 s = mScale;
			for (Transform t = mParent; (object)t != null; t = t.mParent) s = new Vector3(s.x * t.mScale.x, s.y * t.mScale.y, s.z * t.mScale.z);
			return s;
		}
	}

	/// <summary>
	/// World forward (Z) axis; setting it turns the object to face that way.
	/// </summary>

	public Vector3 forward { get { return rotation * Vector3.forward; } set { rotation = Quaternion.LookRotation(value); } }

	/// <summary>
	/// World up (Y) axis; setting it turns the object so its up axis points that way.
	/// </summary>

	public Vector3 up { get { return rotation * Vector3.up; } set { rotation = Quaternion.FromToRotation(Vector3.up, value); } }

	/// <summary>
	/// World right (X) axis.
	/// </summary>

	public Vector3 right { get { return rotation * Vector3.right; } }

	/// <summary>
	/// Local point to world point.
	/// </summary>

	public Vector3 TransformPoint (Vector3 p)
	{
		p = mRot * new Vector3(p.x * mScale.x, p.y * mScale.y, p.z * mScale.z) + mPos;
		return ((object)mParent == null) ? p : mParent.TransformPoint(p);
	}

	/// <summary>
	/// World point to local point.
	/// </summary>

	public Vector3 InverseTransformPoint (Vector3 p)
	{
		if ((object)mParent != null) p = mParent.InverseTransformPoint(p);
		p = Quaternion.Inverse(mRot) * (p - mPos);
		return new Vector3(p.x / mScale.x, p.y / mScale.y, p.z / mScale.z);
	}

	/// <summary>
	/// Local direction to world direction, unaffected by scale.
	/// </summary>

	public Vector3 TransformDirection (Vector3 d) { return rotation * d; }

	/// <summary>
	/// World direction to local direction, unaffected by scale.
	/// </summary>

	public Vector3 InverseTransformDirection (Vector3 d) { return Quaternion.Inverse(rotation) * d; }

	/// <summary>
	/// Local vector to world vector, affected by rotation and scale.
	/// </summary>

	public Vector3 TransformVector (Vector3 v)
	{
		v = mRot * new Vector3(v.x * mScale.x, v.y * mScale.y, v.z * mScale.z);
		return ((object)mParent == null) ? v : mParent.TransformVector(v);
	}

	/// <summary>
	/// World vector to local vector, affected by rotation and scale.
	/// </summary>

	public Vector3 InverseTransformVector (Vector3 v)
	{
		if ((object)mParent != null) v = mParent.InverseTransformVector(v);
		v = Quaternion.Inverse(mRot) * v;
		return new Vector3(v.x / mScale.x, v.y / mScale.y, v.z / mScale.z);
	}

	/// <summary>
	/// Turn the forward axis toward the target, with the up axis toward worldUp.
	/// </summary>

	public void LookAt (Transform target, Vector3 worldUp) { rotation = Quaternion.LookRotation(target.position - position, worldUp); }

	/// <summary>
	/// Matrix from local space to world space.
	/// </summary>

	public Matrix4x4 localToWorldMatrix
	{
		get
		{
			Matrix4x4 m = Matrix4x4.TRS(mPos, mRot, mScale);
			return ((object)mParent == null) ? m : mParent.localToWorldMatrix * m;
		}
	}

	/// <summary>
	/// Matrix from world space to local space.
	/// </summary>

	public Matrix4x4 worldToLocalMatrix
	{
		get
		{
			Matrix4x4 m = Matrix4x4.TRS(Vector3.zero, Quaternion.identity, new Vector3(1f / mScale.x, 1f / mScale.y, 1f / mScale.z)) *
				Matrix4x4.TRS(Vector3.zero, Quaternion.Inverse(mRot), Vector3.one) *
				Matrix4x4.TRS(-mPos, Quaternion.identity, Vector3.one);
			return ((object)mParent == null) ? m : m * mParent.worldToLocalMatrix;
		}
	}
}
}
