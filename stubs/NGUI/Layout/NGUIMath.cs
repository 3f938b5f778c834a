// Stand-in for the UI library's NGUIMath: angle wrapping, interpolation, placing a UI object over a world position, widget extents.
using UnityEngine;

/// <summary>
/// Math helpers of the UI library.
/// </summary>

static public class NGUIMath
{
	/// <summary>
	/// Unclamped linear interpolation.
	/// </summary>

	static public float Lerp (float from, float to, float factor) { return Mathf.LerpUnclamped(from, to, factor); }

	/// <summary>
	/// The angle brought into the -180..180 range.
	/// </summary>

	static public float WrapAngle (float angle) { return Mathf.DeltaAngle(0f, angle); }

	/// <summary>
	/// Frame-rate independent approach factor for a spring of the given strength.
	/// </summary>

	static float SpringLerp (float strength, float deltaTime) { return 1f - (float)System.Math.Exp(-strength * deltaTime); }

	/// <summary>
	/// Move from toward to like a spring of the given strength over deltaTime.
	/// </summary>

	static public Vector3 SpringLerp (Vector3 from, Vector3 to, float strength, float deltaTime) { return Vector3.Lerp(from, to, SpringLerp(strength, deltaTime)); }

	/// <summary>
	/// Rotate from toward to like a spring of the given strength over deltaTime.
	/// </summary>

	static public Quaternion SpringLerp (Quaternion from, Quaternion to, float strength, float deltaTime) { return Quaternion.Slerp(from, to, SpringLerp(strength, deltaTime)); }

	/// <summary>
	/// Place the UI object at the world position, snapped to the UI camera's screen pixels, keeping its own depth.
	/// </summary>

	static public void OverlayPosition (Transform trans, Vector3 worldPos, Camera uiCam)
	{
		Vector3 sp = uiCam.WorldToScreenPoint(worldPos);
		sp.x = Mathf.Round(sp.x);
		sp.y = Mathf.Round(sp.y);
		worldPos = uiCam.ScreenToWorldPoint(sp);
		Transform parent = trans.parent;
		Vector3 pos = (parent != null) ? parent.InverseTransformPoint(worldPos) : worldPos;
		pos.z = trans.localPosition.z;
		trans.localPosition = pos;
	}

	/// <summary>
	/// Place the UI object over a point of the 3D world: the point seen by worldCam is shown at the same spot of the screen by uiCam.
	/// </summary>

	static public void OverlayPosition (Transform trans, Vector3 worldPos, Camera worldCam, Camera uiCam)
	{
		Vector3 vp = worldCam.WorldToViewportPoint(worldPos);
		OverlayPosition(trans, uiCam.ViewportToWorldPoint(vp), uiCam);
	}

	/// <summary>
	/// Smallest and largest corner, in relativeTo's space, of the widgets under content; false if there are none.
	/// With ignoreDisabled, disabled widgets and inactive objects are left out.
	/// </summary>

	static public bool GetWidgetExtents (Transform relativeTo, Transform content, bool ignoreDisabled, UIWidget skip, out Vector3 min, out Vector3 max)
	{
		min = new Vector3(float.MaxValue, float.MaxValue, float.MaxValue);
		max = new Vector3(float.MinValue, float.MinValue, float.MinValue);
		UIWidget[] widgets = content.GetComponentsInChildren<UIWidget>(!ignoreDisabled);
		bool found = false;

		for (int i = 0; i < widgets.Length; ++i)
		{
			UIWidget w = widgets[i];
			if (w == skip || (ignoreDisabled && !w.enabled)) continue;
			Vector3[] c = w.worldCorners;

			for (int j = 0; j < 4; ++j)
			{
				Vector3 v = relativeTo.InverseTransformPoint(c[j]);
				min = Vector3.Min(min, v);
				max = Vector3.Max(max, v);
			}
			found = true;
		}
		return found;
	}
}
