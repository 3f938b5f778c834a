// Stand-in for the UI library's TweenScale: tweens its object's local scale.
using UnityEngine;

/// <summary>
/// Tweens the local scale from 'from' to 'to'.
/// </summary>

public class TweenScale : UITweener
{
	public Vector3 from = Vector3.one;
	public Vector3 to = Vector3.one;

	/// <summary>
	/// The object's local scale.
	/// </summary>

	public Vector3 value { get { return transform.localScale; } set { transform.localScale = value; } }

	protected override void OnUpdate (float factor, bool isFinished) { value = Vector3.Lerp(from, to, factor); }

	/// <summary>
	/// Scale the object from its current scale to the given one.
	/// </summary>

	static public TweenScale Begin (GameObject go, float duration, Vector3 scale)
	{
		TweenScale comp = Begin<TweenScale>(go, duration);
		comp.from = comp.value;
		comp.to = scale;

		return comp;
	}
}
