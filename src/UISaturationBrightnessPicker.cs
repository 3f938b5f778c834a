/*
 * Maps pointer and pan input over a UITexture to a saturation and brightness pair, each in 0..1,
 * moves a marker widget to that spot, and notifies onChange listeners. Press, drag, drag-end and
 * click go through Sample, which turns the last event's screen position into the texture's local
 * space. Pan nudges the stored position and goes through Select. Start caches the transform,
 * texture and camera that both paths use. While listeners run, the static current points at the
 * picker that fired.
 */
using UnityEngine;
using System.Collections.Generic;

/// <summary>
/// Saturation/Brightness picker.
/// </summary>

public class UISaturationBrightnessPicker : MonoBehaviour
{
	/// <summary>
	/// Set only while onChange executes, so listeners can read the firing picker; null at all other
	/// times.
	/// </summary>
	static public UISaturationBrightnessPicker current;

	public UIWidget selectionWidget;
	public float saturation;
	public float brightness;
	public List<EventDelegate> onChange = new List<EventDelegate>();

	Transform mTrans;
	UITexture mUITex;
	UICamera mCam;
	/// <summary>
	/// Normalized selection, with x as saturation and y as brightness.
	/// </summary>
	Vector2 mPos;

	void Start ()
	{
		mTrans = transform;
		mUITex = GetComponent<UITexture>();
		mCam = UICamera.FindCameraForLayer(gameObject.layer);
		// Applies the serialized values so the marker starts in the right place; listeners are
		// notified here as well.
		Select(saturation, brightness, true);
	}

	/// <summary>
	/// Presses are ignored under the controller scheme, so a controller press does not sample the
	/// last pointer position.
	/// </summary>
	void OnPress (bool pressed) { if (enabled && pressed && UICamera.currentScheme != UICamera.ControlScheme.Controller) Sample(); }
	void OnDrag (Vector2 delta) { if (enabled) Sample(); }

	void OnPan (Vector2 delta)
	{
		if (enabled)
		{
			// The pan delta is added in normalized units, so a position of 0.9 plus 0.3 clamps to
			// 1.
			mPos.x = Mathf.Clamp01(mPos.x + delta.x);
			mPos.y = Mathf.Clamp01(mPos.y + delta.y);
			Select(mPos);
		}
	}

	void OnDragEnd () { if (enabled) Sample(); }
	void OnClick () { if (enabled) Sample(); }

	/// <summary>
	/// Change the current selection to the specified value.
	/// </summary>

	public void Select (Vector2 satBright) { Select(satBright.x, satBright.y, true); }

	/// <summary>
	/// Change the current selection to the specified value.
	/// </summary>

	public void Select (float saturation, float brightness, bool triggerEvent = true)
	{
		// Out-of-range input is clamped, so (1.4, -0.2) becomes (1, 0).
		Vector2 pos = new Vector2(Mathf.Clamp01(saturation), Mathf.Clamp01(brightness));
		// The fields are written too, so onChange listeners read the new selection.
		mPos = pos;
		this.saturation = pos.x;
		this.brightness = pos.y;

		if (selectionWidget != null && mUITex != null)
		{
			Vector3[] corners = mUITex.localCorners;

			// The normalized value is mapped back between corners 0 and 2; with corners at x -50
			// and 50, a value of 0.25 gives -25.
			pos.x = Mathf.Lerp(corners[0].x, corners[2].x, mPos.x);
			pos.y = Mathf.Lerp(corners[0].y, corners[2].y, mPos.y);

			pos = mTrans.TransformPoint(pos);
			NGUIMath.OverlayPosition(selectionWidget.transform, pos, mCam.cachedCamera);
		}

		// Notify the listeners
		if (triggerEvent)
		{
			current = this;
			EventDelegate.Execute(onChange);
			current = null;
		}
	}

	/// <summary>
	/// Sample the pixel located at the specified world coordinates.
	/// </summary>

	void Sample (bool triggerEvent = true)
	{
		Vector3 pos = UICamera.lastEventPosition;
		pos = mCam.cachedCamera.ScreenToWorldPoint(pos);
		// Moves the point into the texture's local space so it can be compared with localCorners.
		pos = mTrans.InverseTransformPoint(pos);

		Vector3[] corners = mUITex.localCorners;

		// This inverts the Lerp in Select, so local x 0 between -50 and 50 gives 0.5; points
		// outside the texture clamp to its edge.
		mPos.x = Mathf.Clamp01((pos.x - corners[0].x) / (corners[2].x - corners[0].x));
		mPos.y = Mathf.Clamp01((pos.y - corners[0].y) / (corners[2].y - corners[0].y));

		if (selectionWidget != null)
		{
			// The marker follows the clamped position rather than the raw pointer, so it stays
			// inside the texture.
			pos.x = Mathf.Lerp(corners[0].x, corners[2].x, mPos.x);
			pos.y = Mathf.Lerp(corners[0].y, corners[2].y, mPos.y);

			pos = mTrans.TransformPoint(pos);
			NGUIMath.OverlayPosition(selectionWidget.transform, pos, mCam.cachedCamera);
		}

		saturation = mPos.x;
		brightness = mPos.y;

		// Notify the listeners
		if (triggerEvent)
		{
			current = this;
			EventDelegate.Execute(onChange);
			current = null;
		}
	}
}
