using UnityEngine;

/// <summary>
/// Add this class to objects that need to store/restore their initial position when the game starts.
/// </summary>

public class InitialTransform : MonoBehaviour
{
	/// <summary>
	/// These values are only valid once Start has run; until then the public properties read the
	/// live transform instead.
	/// </summary>
	Vector3 mLocalPosition;
	Quaternion mLocalRotation;
	Vector3 mLocalScale;

	bool canRevert = false;
	bool started = false;

	/// <summary>
	/// The initial state of the transform.
	/// </summary>

	public Vector3 localPosition { get { return started ? mLocalPosition : transform.localPosition; } }
	public Quaternion localRotation { get { return started ? mLocalRotation : transform.localRotation; } }
	public Vector3 localScale { get { return started ? mLocalScale : transform.localScale; } }

	/// <summary>
	/// Save the initial state.
	/// </summary>

	void Start ()
	{
		mLocalPosition = transform.localPosition;
		mLocalRotation = transform.localRotation;
		mLocalScale = transform.localScale;

		canRevert = true;
		started = true;
	}

	/// <summary>
	/// Revert the transform back to its initial state.
	/// </summary>

	public void Revert ()
	{
		// Calling Revert before Start would write zeroed fields, so it does nothing until the
		// initial state has been captured.
		if (!canRevert) return;

		transform.localPosition = mLocalPosition;
		transform.localRotation = mLocalRotation;
		transform.localScale = mLocalScale;
	}

	/// <summary>
	/// Revert all children objects back to their initial state
	/// </summary>

	static public void RevertChildrenOf (GameObject go)
	{
		// This includes the component on go itself and only finds active children, so inactive
		// objects keep their current transform.
		InitialTransform[] trans = go.GetComponentsInChildren<InitialTransform>();

		for (int i = 0; i < trans.Length; ++i)
			trans[i].Revert();
	}
}
