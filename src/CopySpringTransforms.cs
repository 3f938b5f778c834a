using TNet;
using UnityEngine;

/// <summary>
/// Allows for copying the local position and rotation of the specified Transform.
/// </summary>

public class CopySpringTransforms : MonoBehaviour
{
	Transform mTrans, mSrc;
	SpringTransform[] mSrcSprings;
	List<Transform> mDestSprings = new List<Transform>();
	List<Transform> mChildren = new List<Transform>();

	/// <summary>
	/// Various classes will want to take advantage of knowing the source.
	/// </summary>

	public Transform source { get { return mSrc; } set { mSrc = value; UpdateHierarchy(); } }

	/// <summary>
	/// Update the hierarchy.
	/// </summary>

	void UpdateHierarchy ()
	{
		// Children go back to this object before the old copies are destroyed, so they are not
		// destroyed along with them.
		ReparentChildren(mTrans);
		DeleteDestSprings();
		CopySpringStructure();
	}

	/// <summary>
	/// Reparent all children to the specified transform.
	/// </summary>

	void ReparentChildren (Transform trans)
	{
		for (int i = 0; i < mChildren.size; ++i)
		{
			mChildren.buffer[i].parent = trans;
		}
	}

	/// <summary>
	/// Destroy the current set of destination springs.
	/// </summary>

	void DeleteDestSprings ()
	{
		// Walks backwards because each copy is a child of the previous one.
		for (int i = mDestSprings.size; i > 0; )
		{
			Transform t = mDestSprings.buffer[--i];
			// Entries may already be destroyed, so null is skipped.
			if (t != null) Object.Destroy(t.gameObject);
		}
		mDestSprings.Clear();
	}

	/// <summary>
	/// Copy the point between the source springs and our own.
	/// </summary>

	void CopySpringStructure ()
	{
		// Assumes the source springs form a single nested chain; each copy is parented under the
		// previous one in the order they are returned.
		mSrcSprings = mSrc.GetComponentsInChildren<SpringTransform>();

		Transform myCurrent = transform;

		// Create the root destination spring that handles this parent
		GameObject go = new GameObject("Copy of " + source.name);
		Transform go_t = go.transform;
		go_t.parent = myCurrent;
		go_t.localPosition = Vector3.zero;
		go_t.localRotation = Quaternion.identity;
		go_t.localScale = Vector3.one;
		// The root copy always follows both position and rotation of the source, whatever its
		// spring flags.
		CopyLocalPosition p = go_t.gameObject.AddComponent<CopyLocalPosition>();
		p.source = source.transform;
		CopyLocalRotation r = go_t.gameObject.AddComponent<CopyLocalRotation>();
		r.source = source.transform;
		mDestSprings.Add(go_t);

		myCurrent = go.transform;

		// Go through all the source springs
		for (int i = 0; i < mSrcSprings.Length; ++i)
		{
			go = new GameObject("Copy of " + mSrcSprings[i].name);
			go_t = go.transform;
			go_t.parent = myCurrent;
			go_t.localPosition = Vector3.zero;
			go_t.localRotation = Quaternion.identity;
			go_t.localScale = Vector3.one;

			if (mSrcSprings[i].position)
			{
				p = go_t.gameObject.AddComponent<CopyLocalPosition>();
				p.source = mSrcSprings[i].transform;
			}

			if (mSrcSprings[i].rotation)
			{
				r = go_t.gameObject.AddComponent<CopyLocalRotation>();
				r.source = mSrcSprings[i].transform;
			}

			mDestSprings.Add(go_t);
			myCurrent = go_t;
		}

		// Now all that the last destination spring needs to do is re-parent it's children to itself
		ReparentChildren(myCurrent);
	}

	void Awake ()
	{
		mTrans = transform;

		// Only the direct children present at Awake are tracked; children added later are not
		// moved by reparenting.
		foreach (Transform child in transform)
			mChildren.Add(child);
	}

	void Update () { }
}
