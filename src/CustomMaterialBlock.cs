using UnityEngine;
using System;

/// <summary>
/// If an object contains this script, the renderer's material property block can be specified manually, without using a custom material.
/// </summary>

[ExecuteInEditMode]
public class CustomMaterialBlock : MonoBehaviour
{
	/// <summary>
	/// Gets the renderer and its shared material before the block is filled, so a callback can read
	/// or set material state.
	/// </summary>
	public delegate void OnWillRenderMaterial (Renderer ren, Material mat);
	public delegate void OnWillRenderBlock (MaterialPropertyBlock block);

	[NonSerialized] Renderer mRen;
	[NonSerialized] MaterialPropertyBlock mBlock;

	[NonSerialized] public OnWillRenderMaterial onPrepare;
	[NonSerialized] public OnWillRenderBlock onRender;

	void OnEnable () {}

	/// <summary>
	/// Since we aren't exclusive, we must clear out our property block, otherwise it's going to bleed through.
	/// </summary>

	void OnDisable ()
	{
		if (mRen)
		{
			if (mRen.sharedMaterial != null)
			{
				if (mBlock != null)
				{
					mBlock.Clear();
					mRen.SetPropertyBlock(mBlock);
				}
			}
			else mRen.enabled = false;
		}
	}

	/// <summary>
	/// Set our material's property block.
	/// </summary>

	void OnWillRenderObject ()
	{
		// With no callbacks left there is nothing to apply, so the component switches itself off
		// until a callback is added again.
		if (onPrepare == null && onRender == null)
		{
			enabled = false;
			return;
		}

		// The block is reused and cleared each time, so values from earlier frames or removed
		// callbacks never carry over.
		if (mBlock == null) mBlock = new MaterialPropertyBlock();
		else mBlock.Clear();

		if (mRen == null) mRen = GetComponent<Renderer>();

		if (mRen)
		{
			Material mat = mRen.sharedMaterial;

			if (mat != null)
			{
				if (onPrepare != null) onPrepare(mRen, mat);
				if (onRender != null) onRender(mBlock);
				// onPrepare runs before onRender, and the block is applied only after both have
				// run.
				mRen.SetPropertyBlock(mBlock);
			}
			else mRen.enabled = false;
		}
		else enabled = false;
	}
}
