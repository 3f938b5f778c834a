/*
 * Places a HUD marker over a world target each frame, showing its distance and tinting it by the
 * target's reaction to the player. The target is either a transform or a radar entry, and when
 * neither is valid the marker destroys itself. Crossing the viewport edge fades the content panel
 * in or out. Draw depth follows the marker's order in HudElements.
 */
using UnityEngine;

/// <summary>
/// Target marker indicates the distance to the target and projects its position to the edge of the screen if it's off-screen.
/// </summary>

public class UITargetMarker : MonoBehaviour, IHudElement, TNet.IStartable
{
	[System.NonSerialized] public Transform targetTransform;
	[System.NonSerialized] public FactionObject targetObject;
	[System.NonSerialized] public UIRadar.Entry targetEntry;
	public UIPanel content;
	public UILabel distance;
	public UISprite crosshairs;
	[System.NonSerialized] public Camera gameCamera;
	[System.NonSerialized] public Camera uiCamera;
	/// <summary>
	/// -1 means the marker never expires; any other value is the Time.time after which it is
	/// hidden.
	/// </summary>
	[System.NonSerialized] public float expirationTime = -1f;

	public static TNet.List<UIResourceMarker> list = new TNet.List<UIResourceMarker>();
	int mBaseDepth;
	/// <summary>
	/// -1 is an unknown state, so the first LateUpdate always runs a show or hide transition.
	/// </summary>
	int mIsVisible = -1;
	Transform mTrans;
	Color mCrossColor;
	Color mDistColor;

	public Vector3 worldPos
	{
		get
		{
			if (targetTransform != null) return targetTransform.position;
			// Radar entries hold an absolute position, so the floating origin offset is subtracted
			// to get scene coordinates.
			if (targetEntry != null) return targetEntry.truePosition - FloatingOrigin.positionOffset;
			return Vector3.zero;
		}
	}

	public bool isExpired { get { return expirationTime != -1f && expirationTime < Time.time; } }

	/// <summary>
	/// Cache the transform and the panel's base depth.
	/// </summary>

	void Awake ()
	{
		mTrans = transform;
		mBaseDepth = content.depth;
		content.alpha = 0f;
		content.gameObject.SetActive(false);
		TNet.TNUpdater.AddStart(this);
	}

	/// <summary>
	/// Track the instances
	/// </summary>

	void OnEnable () { HudElements.Add(this); }
	void OnDisable () { HudElements.Remove(this); }

	/// <summary>
	/// Cache the colors.
	/// </summary>

	public void OnStart ()
	{
		mCrossColor = crosshairs.color;
		mDistColor = distance.color;
		LateUpdate();
	}

	/// <summary>
	/// Position the UI element every frame.
	/// </summary>

	void LateUpdate ()
	{
		if (targetTransform || (targetEntry != null && targetEntry.isValid))
		{
			if (gameCamera == null)
				gameCamera = targetTransform != null ? NGUITools.FindCameraForLayer(targetTransform.gameObject.layer) : Camera.main;

			if (uiCamera == null)
				uiCamera = NGUITools.FindCameraForLayer(gameObject.layer);

			if (gameCamera == null || uiCamera == null) return;
			// Later entries in HudElements draw lower: with base depth 10, the third element
			// (index 2) gets depth 8.
			content.depth = mBaseDepth - HudElements.IndexOf(this);

			Vector3 pos = worldPos;
			float dist = GameTools.GetFlatDistance(FloatingOrigin.localPosition, pos);
			Vector3 pos1 = gameCamera.WorldToViewportPoint(pos);
			// The marker is visible only strictly inside the viewport and, for perspective
			// cameras, in front of the camera (z > 0).
			bool vis = !isExpired && (gameCamera.orthographic || pos1.z > 0f) && pos1.x > 0f && pos1.x < 1f && pos1.y > 0f && pos1.y < 1f;
			bool show = vis == true;

			if (mIsVisible != (vis ? 1 : 0))
			{
				mIsVisible = (vis ? 1 : 0);

				if (show)
				{
					content.gameObject.SetActive(true);
					TweenAlpha.Begin(content.gameObject, 0.1f, 1f, 0f);
				}
				else
				{
					// Fade out over 0.2 seconds, then deactivate the panel when the tween
					// finishes.
					TweenAlpha tween = TweenAlpha.Begin(content.gameObject, 0.2f, 0f, 0f);
					EventDelegate.Set(tween.onFinished, delegate ()
					{
						content.gameObject.SetActive(false);
					});
				}
			}

			// Keeps updating during a fade-out, since the panel stays active until the fade ends.
			if (show || content.gameObject.activeSelf)
			{
				if (targetObject != null)
				{
					GameFaction.Reaction reac = targetObject.reactionToPlayer;
					crosshairs.color = UIGameChat.GetReactionColor(reac, mCrossColor);
					distance.color = UIGameChat.GetReactionColor(reac, mDistColor);
				}
				else
				{
					crosshairs.color = mCrossColor;
					distance.color = mDistColor;
				}

				if (MyPlayer.isInCombat)
				{
					// In combat the distance label is shown only beyond 80 units, measured before
					// conversion to meters.
					bool showDist = (dist > 80f);

					if (distance.gameObject.activeSelf != showDist)
						distance.gameObject.SetActive(showDist);

					if (showDist)
						distance.text = Localization.Format("metersX", Game.UnitsToMeters(dist).ToString("N0"));
				}
				else
				{
					// Always show the distance when not in combat
					if (!distance.gameObject.activeSelf)
						distance.gameObject.SetActive(true);

					distance.text = Localization.Format("metersX", Game.UnitsToMeters(dist).ToString("N0"));
				}

				// Maps the viewport point through the UI camera into the parent's local space,
				// rounded to whole units on a flat z.
				Vector3 pos2 = uiCamera.ViewportToWorldPoint(pos1);
				pos2 = mTrans.parent.InverseTransformPoint(pos2);
				pos2.x = Mathf.Round(pos2.x);
				pos2.y = Mathf.Round(pos2.y);
				pos2.z = 0f;
				mTrans.localPosition = pos2;
			}
		}
		else Destroy(gameObject);
	}
}
