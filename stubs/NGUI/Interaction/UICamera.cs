// Stand-in for the UI library's UICamera: the event system state (touch id, positions, hovered/selected objects, scheme, tooltips)
// and the press/click/drag/scroll notifications; the host's Click and Drag helpers and its scroll send them the way a pointer does.
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Sends UI events to objects: OnPress, OnClick, OnSelect, OnDragStart, OnDrag, OnDragEnd, OnHover, OnTooltip messages,
/// and the matching static listeners.
/// </summary>

public class UICamera : MonoBehaviour
{
	public enum ControlScheme { Mouse, Touch, Controller }

	public delegate void VoidDelegate (GameObject go);
	public delegate void BoolDelegate (GameObject go, bool state);
	public delegate void FloatDelegate (GameObject go, float delta);
	public delegate void VectorDelegate (GameObject go, Vector2 delta);
	public delegate void MoveDelegate (Vector2 delta);
	public delegate void OnSchemeChange ();

	/// <summary>
	/// Every enabled UI camera.
	/// </summary>

	static public List<UICamera> list = new List<UICamera>();

	static public VoidDelegate onClick;
	static public BoolDelegate onPress;
	static public FloatDelegate onScroll;
	static public VectorDelegate onDrag;
	static public VoidDelegate onDragStart;
	static public VoidDelegate onDragEnd;
	static public MoveDelegate onMouseMove;
	static public OnSchemeChange onSchemeChange;

	/// <summary>
	/// Touch of the event being sent: -1 left, -2 right, -3 middle mouse button; -100 outside of events.
	/// </summary>

	static public int currentTouchID = -100;

	/// <summary>
	/// Key or button of the event being sent.
	/// </summary>

	static public KeyCode currentKey = KeyCode.None;

	/// <summary>
	/// Screen position of the last event.
	/// </summary>

	static public Vector2 lastEventPosition = Vector2.zero;

	/// <summary>
	/// World position of the last event.
	/// </summary>

	static public Vector3 lastWorldPosition = Vector3.zero;

	/// <summary>
	/// World ray of the last event.
	/// </summary>

	static public Ray lastWorldRay = new Ray();

	/// <summary>
	/// Hit of the last event: the point and distance along lastWorldRay.
	/// </summary>

	static public RaycastHit lastHit = new RaycastHit();

	/// <summary>
	/// Object under the pointer.
	/// </summary>

	static public GameObject hoveredObject;

	/// <summary>
	/// Object showing its tooltip.
	/// </summary>

	static public GameObject tooltipObject;

	/// <summary>
	/// When set, controller axes read as zero.
	/// </summary>

	static public bool ignoreControllerInput = false;

	static ControlScheme mScheme = ControlScheme.Mouse;
	static GameObject mSelected;
	static GameObject mPressed;
	static float mTooltipTime = 0f;

	/// <summary>
	/// Input device in use; changing it notifies onSchemeChange.
	/// </summary>

	static public ControlScheme currentScheme
	{
		get { return mScheme; }
		set
		{
			if (mScheme == value) return;
			mScheme = value;
			if (onSchemeChange != null) onSchemeChange();
		}
	}

	/// <summary>
	/// Object holding the focus (text inputs get typed text). Changing it sends OnSelect(false) to the old one and OnSelect(true) to the new one.
	/// </summary>

	static public GameObject selectedObject
	{
		get { return mSelected; }
		set
		{
			if (mSelected == value) return;
			GameObject old = mSelected;
			mSelected = value;
			if (old != null) Notify(old, "OnSelect", false);
			if (value != null) Notify(value, "OnSelect", true);
		}
	}

	/// <summary>
	/// Whether a text input has the focus.
	/// </summary>

	static public bool inputHasFocus { get { return mSelected != null && mSelected.activeInHierarchy && mSelected.GetComponent<UIInput>() != null; } }

	/// <summary>
	/// Whether the pointer is over a UI object (one under a UIRoot).
	/// </summary>

	static public bool isOverUI { get { return hoveredObject != null && NGUITools.FindInParents<UIRoot>(hoveredObject) != null; } }

	/// <summary>
	/// Whether the UI takes the input: a text input has the focus or the pointer is over the UI.
	/// </summary>

	static public bool uiHasFocus { get { return inputHasFocus || isOverUI; } }

	/// <summary>
	/// Number of touches and buttons currently held.
	/// </summary>

	static public int CountInputSources () { return mPressed != null ? 1 : 0; }

	/// <summary>
	/// Whether the object is being pressed.
	/// </summary>

	static public bool IsPressed (GameObject go) { return go != null && mPressed == go; }

	/// <summary>
	/// Whether the pointer is over the object.
	/// </summary>

	static public bool IsHighlighted (GameObject go) { return go != null && hoveredObject == go; }

	/// <summary>
	/// Input axis, zero while controller input is ignored.
	/// </summary>

	static public float GetAxis (string name) { return ignoreControllerInput ? 0f : Input.GetAxis(name); }

	/// <summary>
	/// Whether the key went down this frame.
	/// </summary>

	static public bool GetKeyDown (KeyCode key) { return Input.GetKeyDown(key); }

	/// <summary>
	/// Hide the shown tooltip (sends OnTooltip(false)).
	/// </summary>

	static public void HideTooltip ()
	{
		mTooltipTime = 0f;
		if (tooltipObject == null) return;
		GameObject go = tooltipObject;
		tooltipObject = null;
		Notify(go, "OnTooltip", false);
	}

	/// <summary>
	/// Hide the tooltip and show the hovered object's tooltip after the delay.
	/// </summary>

	static public void ResetTooltip (float delay)
	{
		HideTooltip();
		mTooltipTime = Time.time + delay;
	}

	/// <summary>
	/// Keep the tooltip about to show from showing.
	/// </summary>

	static public void CancelNextTooltip () { mTooltipTime = 0f; }

	/// <summary>
	/// Send the message (with the argument, if not null) to the object's components, if it is active.
	/// </summary>

	static public void Notify (GameObject go, string funcName, object obj)
	{
		if (go != null && go.activeInHierarchy) go.SendMessage(funcName, obj, SendMessageOptions.DontRequireReceiver);
	}

	/// <summary>
	/// The UI camera drawing the layer, or null.
	/// </summary>

	static public UICamera FindCameraForLayer (int layer)
	{
		for (int i = 0; i < list.Count; ++i)
		{
			Camera cam = list[i].cachedCamera;
			if (cam != null && (cam.cullingMask & (1 << layer)) != 0) return list[i];
		}
		return null;
	}

	[System.NonSerialized] Camera mCam;

	/// <summary>
	/// The camera on this object.
	/// </summary>

	public Camera cachedCamera { get { if (mCam == null) mCam = GetComponent<Camera>(); return mCam; } }

	void OnEnable () { list.Add(this); }
	void OnDisable () { list.Remove(this); }

	void Update ()
	{
		if (list.Count == 0 || list[0] != this) return;
		float scroll = Input.GetAxis("Mouse ScrollWheel");

		if (scroll != 0f)
		{
			if (onScroll != null) onScroll(hoveredObject, scroll);
			Notify(hoveredObject, "OnScroll", scroll);
		}

		if (mTooltipTime != 0f && Time.time >= mTooltipTime && tooltipObject == null && hoveredObject != null)
		{
			mTooltipTime = 0f;
			tooltipObject = hoveredObject;
			Notify(tooltipObject, "OnTooltip", true);
		}
	}

	static void SetEventPosition (GameObject go, Vector2 screenPos)
	{
		lastEventPosition = screenPos;
		UICamera uic = FindCameraForLayer(go.layer);

		if (uic != null)
		{
			lastWorldRay = uic.cachedCamera.ScreenPointToRay(screenPos);
			lastWorldPosition = uic.cachedCamera.ScreenToWorldPoint(screenPos);
		}
		else lastWorldPosition = go.transform.position;

		lastHit = new RaycastHit();
		lastHit.point = lastWorldPosition;
		lastHit.distance = Vector3.Distance(lastWorldRay.origin, lastWorldPosition);
	}

	static Vector2 GetScreenPos (GameObject go)
	{
		UICamera uic = FindCameraForLayer(go.layer);
		return (uic != null) ? (Vector2)uic.cachedCamera.WorldToScreenPoint(go.transform.position) : lastEventPosition;
	}

	static void Press (GameObject go, int touchID)
	{
		currentTouchID = touchID;
		currentKey = (touchID == -2) ? KeyCode.Mouse1 : (touchID == -3) ? KeyCode.Mouse2 : KeyCode.Mouse0;
		currentScheme = ControlScheme.Mouse;
		hoveredObject = go;
		mPressed = go;
		HideTooltip();
		if (onPress != null) onPress(go, true);
		Notify(go, "OnPress", true);
		if (touchID == -1) selectedObject = go;
	}

	static void Release (GameObject go, bool click)
	{
		mPressed = null;
		if (onPress != null) onPress(go, false);
		Notify(go, "OnPress", false);

		if (click)
		{
			if (onClick != null) onClick(go);
			Notify(go, "OnClick", null);
		}
		currentTouchID = -100;
		currentKey = KeyCode.None;
	}

	/// <summary>
	/// Host helper: click the object with a mouse button (touch id -1 left, -2 right, -3 middle) at its screen position:
	/// press (selecting it for the left button), release and click, as a pointer would.
	/// </summary>

	static public void Click (GameObject go, int touchID = -1)
	{
		SetEventPosition(go, GetScreenPos(go));
		Press(go, touchID);
		Release(go, true);
	}

	/// <summary>
	/// The object whose collider is nearest along the ray through the screen position of the layer's UI camera,
	/// leaving out the dragged object and the items being dragged; null with no camera or nothing hit.
	/// </summary>

	static GameObject FindUnder (GameObject go, Vector2 screenPos)
	{
		UICamera uic = FindCameraForLayer(go.layer);
		if (uic == null) return null;
		RaycastHit[] hits = new RaycastHit[64];
		int n = Physics.RaycastNonAlloc(uic.cachedCamera.ScreenPointToRay(screenPos), hits, float.PositiveInfinity, uic.cachedCamera.cullingMask);
		GameObject best = null;
		float dist = float.PositiveInfinity;

		for (int i = 0; i < n; ++i)
		{
			Transform t = hits[i].collider.transform;
			bool dragged = t.IsChildOf(go.transform);
			for (int d = 0; d < UIDragDropItem.draggedItems.Count; ++d) dragged |= t.IsChildOf(UIDragDropItem.draggedItems[d].transform);
			if (!dragged && hits[i].distance < dist) { best = t.gameObject; dist = hits[i].distance; }
		}
		return best;
	}

	/// <summary>
	/// Host helper: drag the object with a mouse button (touch id -1 left, -2 right, -3 middle) from one screen position
	/// to another: press, drag start, one drag of the whole distance, drag end and release, as a pointer would (a drag
	/// is not a click); the object under the pointer where the drag ends is the hovered object the drop lands on.
	/// </summary>

	static public void Drag (GameObject go, Vector2 from, Vector2 to, int touchID = -1)
	{
		SetEventPosition(go, from);
		Press(go, touchID);
		if (onDragStart != null) onDragStart(go);
		Notify(go, "OnDragStart", null);
		SetEventPosition(go, to);
		Vector2 delta = to - from;
		if (onDrag != null) onDrag(go, delta);
		Notify(go, "OnDrag", delta);
		hoveredObject = FindUnder(go, to);
		if (onDragEnd != null) onDragEnd(go);
		Notify(go, "OnDragEnd", null);
		Release(go, false);
	}
}
