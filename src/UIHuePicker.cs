using UnityEngine;
using System.Collections.Generic;

/// <summary>
/// Helper class that makes it possible to select a value using a horizontal or vertical axis.
/// The coordinates of the touch are translated to a local texture coordinate, which is in turn
/// translated to a relative 0-1 'value'. Another widget can then listen to the on-change event
/// notification and alter its own appearance as a function of 'value'.
/// </summary>

[RequireComponent(typeof(UITexture))]
public class UIHuePicker : MonoBehaviour
{
	/// <summary>
	/// Set only while onChange handlers run, so a listener can tell which picker raised the event;
	/// null at all other times.
	/// </summary>
	static public UIHuePicker current;

	/// <summary>
	/// Whether the texture is set up as vertical or horizontal.
	/// As it stands it only supports one or the other, not both at the same time.
	/// </summary>

	public bool vertical = false;

	/// <summary>
	/// Currently selected hue.
	/// </summary>

	[Range(0f, 360f)] public float value = 0f;

	/// <summary>
	/// Widget that will serve as the selection, if any.
	/// </summary>

	public UIWidget selectionWidget;

	// Cached value.
	[System.NonSerialized] Transform mTrans;
	[System.NonSerialized] UITexture mUITex;
	/// <summary>
	/// Normalised 0-1 position along the texture; value is this times 360.
	/// </summary>
	float mPos = 0f;
	[System.NonSerialized] UICamera mCam;

	/// <summary>
	/// Color picking callbacks.
	/// </summary>

	public List<EventDelegate> onChange = new List<EventDelegate>();

	/// <summary>
	/// Ensure we have necessary components.
	/// </summary>

	void Start ()
	{
		mTrans = transform;
		mUITex = GetComponent<UITexture>();
		// Resolved once at start, so Sample and Select use the camera that renders this widget's
		// layer.
		mCam = UICamera.FindCameraForLayer(gameObject.layer);
		// Applies the inspector hue on startup so the selection widget matches it and listeners
		// get an initial notification.
		Select(value);
	}

	/// <summary>
	/// Sample the local texture coordinates on press and on drag.
	/// </summary>

	void OnPress (bool pressed)
	{
		// Controller presses are skipped here; OnClick samples for them instead.
		if (enabled && pressed && UICamera.currentScheme != UICamera.ControlScheme.Controller)
			Sample();
	}

	/// <summary>
	/// Sample the local texture coordinates while dragging.
	/// </summary>

	void OnDrag (Vector2 delta)
	{
		if (enabled) Sample();
	}

	/// <summary>
	/// Pan functionality for controllers/keyboards.
	/// </summary>

	void OnPan (Vector2 delta)
	{
		if (enabled)
		{
			// The pan amount moves the 0-1 position, clamped; Select takes the hue in degrees.
			mPos = Mathf.Clamp01(mPos + delta.x);
			Select(mPos * 360f);
		}
	}

	/// <summary>
	/// Sample the local texture coordinates on release event.
	/// </summary>

	void OnDragEnd () { if (enabled) Sample(); }

	/// <summary>
	/// We have to use the OnClick event for controller selection.
	/// </summary>

	void OnClick () { if (enabled) Sample(); }

	/// <summary>
	/// Determine the texture position based on the current event position.
	/// </summary>

	void Sample (bool triggerEvent = true)
	{
		// Determine the position based on the last event position
		Vector3 v = UICamera.lastEventPosition;

		// Convert the mouse/touch coordinate to UI coordinates
		v = mCam.cachedCamera.ScreenToWorldPoint(v);

		// Find the position relative to the texture
		v = mTrans.InverseTransformPoint(v);

		// Get the widget's corner positions relative to the current rotation and scale
		Vector3[] corners = mUITex.localCorners;

		float val = 0f;

		if (vertical)
		{
			// Maps the local y between the bottom-left and top-right corners to 0-1. A zero-height
			// texture divides by zero, and Clamp01 does not filter NaN.
			val = Mathf.Clamp01((v.y - corners[0].y) / (corners[2].y - corners[0].y));
		}
		else
		{
			// Same mapping along x, e.g. corners at -100 and 100 with a touch at 50 give 0.75, so
			// a hue of 270.
			val = Mathf.Clamp01((v.x - corners[0].x) / (corners[2].x - corners[0].x));
		}

		mPos = val;

		// Position the widget within the picker, if any
		if (selectionWidget != null)
		{
			v = GetSelectionPos(corners);
			v = mTrans.TransformPoint(v);
			NGUIMath.OverlayPosition(selectionWidget.transform, v, mCam.cachedCamera);
		}

		value = mPos * 360f;

		if (triggerEvent)
		{
			current = this;
			EventDelegate.Execute(onChange);
			current = null;
		}
	}

	/// <summary>
	/// Select the specified position.
	/// </summary>

	public float Select (float hue, bool triggerEvent = true)
	{
		value = hue;

		// Before Start runs, only value is stored; the position and selection are updated on the
		// first Select from Start.
		if (mUITex == null) return mPos;

		// Hue 180 gives 0.5, the middle of the texture. Hues outside 0-360 are not clamped here.
		mPos = hue / 360f;

		// Position the widget within the picker, if any
		if (selectionWidget != null)
		{
			Vector3 pos = GetSelectionPos(mUITex.localCorners);
			pos = mTrans.TransformPoint(pos);
			NGUIMath.OverlayPosition(selectionWidget.transform, pos, mCam.cachedCamera);
		}

		if (triggerEvent)
		{
			current = this;
			EventDelegate.Execute(onChange);
			current = null;
		}
		return mPos;
	}

	/// <summary>
	/// Returns a local point on the picker: mPos along the slider axis, centred across the other
	/// axis.
	/// </summary>
	Vector3 GetSelectionPos (Vector3[] corners)
	{
		Vector3 pos = Vector3.zero;

		if (vertical)
		{
			pos.x = Mathf.Lerp(corners[0].x, corners[2].x, 0.5f);
			pos.y = Mathf.Lerp(corners[0].y, corners[2].y, mPos);
		}
		else
		{
			pos.x = Mathf.Lerp(corners[0].x, corners[2].x, mPos);
			pos.y = Mathf.Lerp(corners[0].y, corners[2].y, 0.5f);
		}
		return pos;
	}
}
