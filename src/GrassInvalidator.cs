using UnityEngine;
using Drararix;

/// <summary>
/// Attaching this script to a game object will clear the grass around it.
/// </summary>

public class GrassInvalidator : MonoBehaviour, TNet.IStartable
{
	public enum Type { Circle, Rectangle, }

	public Type type = Type.Rectangle;
	public float width = 1f;
	public float height = 1f;

	int mID = 0;
	Transform mTrans;

	void Awake () { TNet.TNUpdater.AddStart(this); }

	public void OnStart ()
	{
		// If this is meant to be a ghostly building blocker, don't run this logic
		if (UIGameItemObject.draggedObject != null)
		{
			var po = GetComponentInParent<PlaceableObject>();
			if (po != null && po.gameObject == UIGameItemObject.draggedObject.gameObject) return;
		}

		// A zero ID marks the invalidator as never started, so OnEnable and OnDisable do nothing
		// before OnStart runs or when it bailed out early.
		mID = GetInstanceID();
		mTrans = transform;
		OnEnable();
	}

	void OnEnable ()
	{
		if (mID != 0)
		{
			if (type == Type.Rectangle)
				Grass.Invalidate(mTrans.position, width, height, transform.rotation, mID);
			else
				Grass.Invalidate(mTrans.position, width * 0.5f, mID);
		}
	}

	void OnDisable ()
	{
		if (mID != 0 && !Game.isShuttingDown)
		{
			Grass.RemoveInvalidators(mID);
		}
	}
}
