using UnityEngine;
using System;
using TNet;

public class DraggedObject : MonoBehaviour
{
	[NonSerialized] Material mTempMat;
	[NonSerialized] List<Collider> mCols = new List<Collider>();
	[NonSerialized] List<Renderer> mRens = new List<Renderer>();
	[NonSerialized] List<Material> mMats = new List<Material>();
	[NonSerialized] List<Collider> mCollisions = new List<Collider>();
	[NonSerialized] bool mActive = false;
	[NonSerialized] bool mIgnoreCollisions = false;
	[NonSerialized] GameObject mTempVis = null;

	[NonSerialized] public bool forceCollidingState = false;
	static int mStructural = -1;

	/// <summary>
	/// Whether the dragged object has collisions with nearby geometry.
	/// </summary>

	public bool isColliding
	{
		get
		{
			if (!mIgnoreCollisions)
			{
				// Walks backwards so that destroyed colliders can be removed from the list inside
				// the loop.
				for (int i = mCollisions.size; i > 0; )
				{
					Collider col = mCollisions.buffer[--i];

					if (col)
					{
						// Minable colliders don't block placement when the dragged object is on
						// the Structural layer.
						if (col.CompareTag("Minable"))
						{
							if (mStructural == -1) mStructural = LayerMask.NameToLayer("Structural");

							if (gameObject.layer == mStructural)
							{
								continue;
							}
						}
						return true;
					}
					else mCollisions.RemoveAt(i);
				}
			}
			return false;
		}
	}

	/// <summary>
	/// Enable or disable collisions.
	/// </summary>

	public bool ignoreCollisions { set { mIgnoreCollisions = value; } }

	/// <summary>
	/// Make the object translucent.
	/// </summary>

	public void Activate (Material mat)
	{
		if (mActive) return;
		mActive = true;

		mTempMat = new Material(mat);
		Collider[] cols = GetComponentsInChildren<Collider>(true);
		foreach (Collider col in cols)
		{
			// While dragging, only non-Sensor triggers stay on, so solid colliders don't push
			// against the world. Deactivate reverses this same rule.
			col.enabled = col.isTrigger && !col.gameObject.CompareTag("Sensor");
			mCols.Add(col);
		}

		var renderers = GameTools.GetRenderers(gameObject);
		bool found = false;

		for (int i = 0, imax = renderers.Count; i < imax; ++i)
		{
			var ren = renderers[i];

			if (ren is MeshRenderer || ren is SkinnedMeshRenderer)
			{
				// Renderer found -- it's going to get a proper highlight
				found = true;

				var m = ren.sharedMaterial;
				mMats.Add(m);
				// The translucent material is drawn as a second pass over the original. mMats
				// holds one original per entry in mRens, at the same index.
				ren.sharedMaterials = new Material[] { m, mTempMat };
				mRens.Add(ren);
			}
		}

		// Renderer not found -- create a temporary visualizer
		if (!found)
		{
			mTempVis = DynamicRoot.Create("DO Visualizer");

			if (mTempVis != null)
			{
				var vt = mTempVis.transform;
				vt.parent = transform;
				vt.localPosition = Vector3.zero;
				vt.localRotation = Quaternion.identity;
				vt.localScale = Vector3.one;

				// Assumes the visualizer prefab contains a MeshRenderer.
				var ren = mTempVis.GetComponentInChildren<MeshRenderer>();
				var m = ren.sharedMaterial;
				mMats.Add(m);
				ren.sharedMaterials = new Material[] { m, mTempMat };
				mRens.Add(ren);
			}
		}

		// Sets the red or green colour at once, without waiting for the next frame.
		Update();
	}

	/// <summary>
	/// Revert back to the original material.
	/// </summary>

	public void Deactivate ()
	{
		if (mActive)
		{
			mActive = false;
			for (int i = 0; i < mCols.size; ++i) mCols.buffer[i].enabled = !mCols.buffer[i].isTrigger || mCols.buffer[i].gameObject.CompareTag("Sensor");
			// Each renderer is put back to one material, its first original slot, so any other
			// materials it had are not restored.
			for (int i = 0; i < mRens.size; ++i) mRens.buffer[i].sharedMaterials = new Material[] { mMats.buffer[i] };
			mCols.Clear();
			mRens.Clear();
			mMats.Clear();
			Destroy(mTempMat);
			mTempMat = null;

			if (mTempVis != null)
			{
				DynamicRoot.Destroy(mTempVis);
				mTempVis = null;
			}
		}
	}

	/// <summary>
	/// Trigger collision event handling.
	/// </summary>

	void OnTriggerEnter (Collider col) { mCollisions.Add(col); }

	/// <summary>
	/// Trigger collision event handling.
	/// </summary>

	void OnTriggerExit (Collider col) { mCollisions.Remove(col); }

	/// <summary>
	/// Update the visual state to match the validity.
	/// </summary>

	void Update ()
	{
		if (mTempMat != null) mTempMat.color = (forceCollidingState || isColliding) ? Color.red : Color.green;
	}
}
