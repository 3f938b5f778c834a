using UnityEngine;

/// <summary>
/// Automatically adjustable script that adjusts the visibility of the selected object.
/// </summary>

[RequireComponent(typeof(Renderer))]
public class AutoAdjustableObject : AutoAdjustable
{
	[Tooltip("Object that will be shown or hidden based on the state")]
	public GameObject target;
	[Range(0f, 1f)]
	[Tooltip("Alpha threshold before the object gets enabled")]
	public float threshold = 0.5f;

	/// <summary>
	/// -1 forces the first change to apply SetActive either way.
	/// </summary>
	[System.NonSerialized] int mState = -1;

	/// <summary>
	/// Update the fading alpha value.
	/// </summary>

	protected override void OnChange ()
	{
		if (target)
		{
			// Uses the unscaled state, so the multiplier does not move the threshold.
			if (mValue01 > threshold)
			{
				if (mState != 1)
				{
					mState = 1;
					target.SetActive(true);
				}
			}
			else if (mState != 0)
			{
				mState = 0;
				target.SetActive(false);
			}
		}
		base.OnChange();
	}
}
