using UnityEngine;
using System;

/// <summary>
/// Camera controller, responsible for following the target vehicle and handling its movement.
/// </summary>

public class GameCamera : MonoBehaviour
{
	public enum AAOption { None, FXAA, TAA, };
	public enum SSAOOption { None, Low, High, };
	public delegate void CanDragCallback (ref bool can);

	protected enum DragMode { None, Camera, Custom }

	/// <summary>
	/// Characteristics of the camera's movement.
	/// None - No movement allowed. Camera will not shift and will follow the vehicle.
	/// Follow - Camera follows the vehicle, but does not projects its own direction.
	/// Limited - Camera follows the vehicle using a leash.
	/// Observers - Camera can be controlled by dragging.
	/// </summary>

	public enum MovementType { None, Observer, Follow, Limited }

	/// <summary>
	/// Global instance is set on enable.
	/// </summary>

	static public GameCamera instance;

	/// <summary>
	/// Camera used by the game.
	/// </summary>

	public Camera unityCamera;

	/// <summary>
	/// Root transform of the camera rig.
	/// </summary>

	public Transform camRoot;

	/// <summary>
	/// Transform that can be moved when dragging while in Limited or Observer mode.
	/// </summary>

	public Transform move;

	/// <summary>
	/// Transform that can be rotated on the Y axis when dragging while in Observer mode.
	/// </summary>

	public Transform pan;

	/// <summary>
	/// Transform that can be rotated on the X axis when dragging.
	/// </summary>

	public Transform tilt;

	/// <summary>
	/// Transform used for zooming in and out.
	/// </summary>

	public Transform zoom;

	/// <summary>
	/// How the camera moves with resect to the degree it is tilted at.
	/// </summary>

	public AnimationCurve zoomCurve;

	/// <summary>
	/// Transform followed when there is no vehicle to chase.
	/// </summary>

	public Transform chaseTarget;

	/// <summary>
	/// The vehicle to follow.
	/// </summary>

	public ControllableEntity chaseVehicle;

	/// <summary>
	/// Specifies how fast the camera lags behind the selected vehicle in the Limited mode.
	/// </summary>

	public float accelerationChase;

	/// <summary>
	/// Specifies how fast the camera moves in the direction opposite the vehicle's movement in the Limited mode.
	/// </summary>

	public float accelerationOffset;

	/// <summary>
	/// Offset to account for the height of the vehicle's pivot when orbiting at a distance.
	/// </summary>

	public float heightOffset;

	/// <summary>
	/// Layer mask used to find the ground under the camera when it isn't following a target.
	/// </summary>

	public LayerMask placementMask;

	/// <summary>
	/// Layer mask to use for camera placement if walls get in the way.
	/// </summary>

	public LayerMask collisionMask;

	/// <summary>
	/// Can be used to add a passive rotation to the camera. Useful for scenic shots
	/// </summary>

	[Tooltip("Can be used to add a passive rotation to the camera. Useful for scenic shots")]
	public float passiveSpin = 0f;

	/// <summary>
	/// Projector indicating the point the camera is orbiting around (only visible in free movement mode while LMB/RMB is held)
	/// </summary>

	[Tooltip("Projector indicating the point the camera is orbiting around (only visible in free movement mode while LMB/RMB is held)")]
	public Projector pivotProjector;

	/// <summary>
	/// When orbiting around a point, the max that the camera can tilt towards levels.
	/// </summary>

	[MinMaxRange(-80f, 80f)]
	public Vector2 tiltLimit = new Vector2(-45f, 80f);

	/// <summary>
	/// Tilt range where the camera will actively start softening the tilt to give a scenic effect.
	/// </summary>

	[MinMaxRange(-80f, 80f)]
	public Vector2 tiltSoftRange = new Vector2(30f, 80f);

	/// <summary>
	/// Zoom range indicates how far the camera can get to the target, even in tight quarters.
	/// </summary>

	[MinMaxRange(0f, 100f)]
	public Vector2 zoomRange = new Vector2(3f, 100f);

	/// <summary>
	/// Whether the camera's height follows the ground when it isn't following a target.
	/// </summary>

	public bool stickToTerrain = true;

	/// <summary>
	/// How close can the camera get to structures.
	/// </summary>

	public float nearClip = 2f;

	[NonSerialized] protected Vector3 mOffset = Vector3.zero;
	[NonSerialized] protected float mRotChase = 0.5f;
	[NonSerialized] protected DragMode mDragMode;
	[NonSerialized] protected SSAOOption mSSAO = SSAOOption.High;
	[NonSerialized] protected AAOption mAA = AAOption.FXAA;
	[NonSerialized] protected Vector2 mZoom;
	[NonSerialized] protected bool mChaseInCombat;

	[NonSerialized] protected Vector3 mDeltaMove;
	[NonSerialized] protected Vector2 mDeltaRot;

	[NonSerialized] protected bool mBlur;

	/// <summary>
	/// Used to customize how dragging functions -- custom dragging behaviour only works if this callback defaults to or results in 'true'.
	/// </summary>

	[NonSerialized] static public CanDragCallback canDrag;

	[NonSerialized] int mTerrainLayer = -1;
	[NonSerialized] int mPierceMask = -1;
	Transform mLastTarget;
	Vector3 mLastPos;
	Vector3 mLastTargetPos;
	float mAlpha = -1f;

	public float rotationChase
	{
		get
		{
			// When chaseInCombat is off, auto-rotation is suspended while the player's vehicle is
			// in combat.
			if (!mChaseInCombat)
			{
				ControllableEntity ve = ControllableEntity.mine;

				if (ve != null && ve.isInCombat)
				{
					return 0f;
				}
			}
			return mRotChase;
		}
		set
		{
			// Preferences are written only on change, to avoid saving PlayerPrefs every frame.
			if (mRotChase != value)
			{
				mRotChase = value;
				PlayerPrefs.SetFloat("camRotChase", value);
			}
		}
	}

	/// <summary>
	/// Whether the vehicle is constantly being perused in the Limited mode.
	/// </summary>

	public bool chaseInCombat
	{
		get
		{
			return mChaseInCombat;
		}
		set
		{
			if (mChaseInCombat != value)
			{
				mChaseInCombat = value;
				PlayerPrefs.SetInt("chaseInCombat", value ? 1 : 0);
			}
		}
	}

	/// <summary>
	/// Anti-aliasing type used by the game.
	/// </summary>

	public AAOption antiAliasing
	{
		get
		{
			return mAA;
		}
		set
		{
			if (mAA != value)
			{
				mAA = value;
				PlayerPrefs.SetInt("AA", (int)value);
			}
		}
	}

	/// <summary>
	/// Ambient Occlusion type used by the game.
	/// </summary>

	public SSAOOption ssao
	{
		get
		{
			return mSSAO;
		}
		set
		{
			if (mSSAO != value)
			{
				mSSAO = value;
				PlayerPrefs.SetInt("SSAO", (int)mSSAO);
			}
		}
	}

	public bool motionBlur
	{
		get
		{
			return mBlur;
		}
		set
		{
			if (mBlur != value)
			{
				mBlur = value;
				PlayerPrefs.SetInt("Blur", mBlur ? 1 : 0);
			}
		}
	}

	/// <summary>
	/// 0 when completely zoomed in, and 1 when zoomed out all the way.
	/// </summary>

	public float zoomFactor
	{
		get
		{
			// This uses the live zoom transform and divides by the maximum range only, not the
			// span of the range.
			return Mathf.Clamp01(-zoom.localPosition.z / zoomRange.y);
		}
	}

	/// <summary>
	/// 0 when zoomed in, 1 when zoomed out.
	/// </summary>

	public float targetZoomFactor
	{
		get
		{
			// The lesser of the requested and collision-limited zoom is used, so a wall pushing
			// the camera in also counts as zoomed in.
			return Mathf.Clamp01((Mathf.Min(mZoom.x, mZoom.y) - zoomRange.x) / (zoomRange.y - zoomRange.x));
		}
	}

	/// <summary>
	/// Current mode the camera is in, based entirely on circumstances.
	/// </summary>

	public MovementType movementType
	{
		get
		{
			if (chaseVehicle != null)
			{
				if (UICraftableObjectList.isVisible)
				{
					FactionOutpost fo = FactionOutpost.closestToPlayer;
					if (fo != null && fo.reactionToPlayer == GameFaction.Reaction.Hostile) return MovementType.Limited;
				}
				return MovementType.Follow;
			}

			if (GameOptions.observerMode) return MovementType.Observer;

			return MovementType.None;
		}
	}

	/// <summary>
	/// When becoming enabled, subscribe to events.
	/// </summary>

	protected virtual void OnEnable()
	{
		instance = this;
		UICamera.onScroll += OnScroll;
		UICamera.onClick += OnClick;
		UICamera.onDragStart += OnDragStart;
		UICamera.onDragEnd += OnDragEnd;
		UICamera.onDrag += OnDrag;
	}

	/// <summary>
	/// Unsubscribe from events.
	/// </summary>

	protected virtual void OnDisable()
	{
		if (instance == this) instance = null;
		HideTutorial();
		UICamera.onScroll -= OnScroll;
		UICamera.onClick -= OnClick;
		UICamera.onDragStart -= OnDragStart;
		UICamera.onDragEnd -= OnDragEnd;
		UICamera.onDrag -= OnDrag;
	}

	/// <summary>
	/// Initialize initial parameters.
	/// </summary>

	protected virtual void Start()
	{
		// Graphics settings are loaded only on rigs that have a camera; chase settings load on
		// every rig.
		if (unityCamera != null)
		{
			mAA = (AAOption)PlayerPrefs.GetInt("AA", (int)mAA);
			mSSAO = (SSAOOption)PlayerPrefs.GetInt("SSAO", (int)mSSAO);
			mBlur = (PlayerPrefs.GetInt("Blur", mBlur ? 1 : 0) == 1);
		}

		mRotChase = PlayerPrefs.GetFloat("camRotChase", mRotChase);
		mChaseInCombat = (PlayerPrefs.GetInt("chaseInCombat", mChaseInCombat ? 1 : 0) == 1);

		if (zoom != null)
		{
			float z = -zoom.localPosition.z;
			mZoom.x = z;
			mZoom.y = z;
		}
	}

	/// <summary>
	/// Update the camera rig's properties.
	/// </summary>

	void Update()
	{
		if (!chaseTarget && !UILoadingScreen.isVisible)
		{
			ControllableEntity ve = ControllableEntity.mine;

			if (ve && !ve.tno.hasBeenDestroyed)
			{
				chaseVehicle = ve;
				chaseTarget = ve.trans;
			}
		}

		if (pivotProjector != null)
		{
			var type = movementType;
			pivotProjector.enabled = (mDragMode == DragMode.Camera && (type == MovementType.Limited || type == MovementType.Observer));
		}
	}

	/// <summary>
	/// Zoom the camera in and out when scrolling.
	/// </summary>

	protected virtual void OnScroll (GameObject go, float delta)
	{
		if (UICamera.isOverUI) return;
		// Zoom changes in proportion to the current distance, so each scroll step feels the same
		// whether the camera is near or far.
		mZoom.x -= delta * mZoom.x;
		mZoom.x = Mathf.Clamp(mZoom.x, zoomRange.x, zoomRange.y);
		UITutorialManager.Complete("zoom camera");
	}

	/// <summary>
	/// Only the right mouse button is handled, identified by NGUI touch ID -2.
	/// </summary>
	protected virtual void OnClick (GameObject go)
	{
		// Don't allow clicking while the mouse is over a UI manager
		if (UICamera.isOverUI || UICamera.currentTouchID != -2 || go == null) return;

		// First try to find who is the owner of the object
		FactionObject pho = go.GetComponentInParent<FactionObject>();

		if (pho != null)
		{
			ControllableEntity ve = pho as ControllableEntity;

			// Only vehicles can be clicked on
			if (ve)
			{
				// Don't allow clicking on the vehicle while it's in combat, and it's not a drone.
				if (ve.isInCombat && !ve.isDrone) return;

				// Don't allow clicking on the vehicle if it's hostile.
				if (ve.reactionToPlayer == GameFaction.Reaction.Hostile) return;

				TNet.UIOptionsWindow.Show(pho.gameObject);
			}
		}
		else
		{
			// If nothing has been found, see if the object is physically based
			Rigidbody rb = go.GetComponent<Rigidbody>();

			if (rb != null)
			{
				TNet.UIOptionsWindow.Show(go);
			}
			else
			{
				// Layer and mask lookups are cached once; -1 marks them as not yet resolved.
				if (mTerrainLayer == -1)
					mTerrainLayer = LayerMask.NameToLayer("Terrain");

				// Ignore rogue objects located above the terrain layer
				if (go.layer != mTerrainLayer) return;

				// If something is more expensive to do, it's better to do it here, where it won't lag as much
				if (mPierceMask == -1)
					mPierceMask = LayerMask.GetMask("Default", "Structural", "Vehicle", "Platform");

				RaycastHit hit;

				// Clicking spawns a non-interactible collider -- meaning that we need to pierce objects to find the real one
				if (!Physics.Raycast(UICamera.lastWorldRay, out hit,
					(UICamera.lastWorldRay.origin - UICamera.lastWorldPosition).magnitude + 5f, mPierceMask,
					QueryTriggerInteraction.Ignore)) return;

				// Repeat the same test
				pho = hit.collider.GetComponentInParent<FactionObject>();

				if (pho != null)
				{
					TNet.UIOptionsWindow.Show(pho.gameObject);
				}
				else
				{
					rb = hit.rigidbody;
					// The options window opens for the clicked object, not the object hit through
					// it.
					if (rb != null) TNet.UIOptionsWindow.Show(go);
				}
			}
		}
	}

	/// <summary>
	/// Detect dragging start events.
	/// </summary>

	protected virtual void OnDragStart (GameObject go)
	{
		// The custom callback can veto a drag. A new drag can't start while another is active or a
		// UI element has focus.
		if (mDragMode != DragMode.None || UICamera.uiHasFocus) return;

		if (canDrag != null)
		{
			bool val = true;
			canDrag(ref val);
			if (!val) return;
		}

		mDragMode = DragMode.Camera;
	}

	/// <summary>
	/// Adjust the pitch and yaw of the camera if it's being dragged in the horizontal direction.
	/// </summary>

	protected virtual void OnDrag (GameObject go, Vector2 delta)
	{
		if (GameOptions.invertMouse) delta.y = -delta.y;

		if (mDragMode == DragMode.Camera)
		{
			// If the left or middle mouse button is held, move the camera around
			if (UICamera.currentKey == KeyCode.Mouse0 || UICamera.currentKey == KeyCode.Mouse2)
			{
				var type = movementType;

				if (type == MovementType.Limited || type == MovementType.Observer)
				{
					if (move != null)
					{
						var cam = MainCamera.instance;
						if (!cam) return;
						Plane plane;

						var camTrans = cam.transform;
						var t = move.position;

						if (UICamera.currentKey == KeyCode.Mouse0)
						{
							var f = camTrans.forward;

							// If the camera is mostly looking down, then given that the camera is not able to tilt up,
							// use a horizontal plane for accurate computations.

							if (Mathf.Abs(f.y) < 0.3f)
							{
								// Forward-facing plane
								plane = new Plane(camTrans.TransformDirection(Vector3.back), t);
							}
							else
							{
								// Hovering/sub-hovering plane
								plane = new Plane((f.y < 0f) ? Vector3.up : Vector3.down, t);
							}
						}
						else
						{
							// Forward-facing plane
							plane = new Plane(camTrans.TransformDirection(Vector3.back), t);
						}

						var lastPos = UICamera.lastEventPosition;
						var beforeDrag = lastPos - delta;
						var rayBefore = cam.ScreenPointToRay(beforeDrag);
						var rayAfter = cam.ScreenPointToRay(lastPos);
						float dist0, dist1;

						if (plane.Raycast(rayBefore, out dist0) && plane.Raycast(rayAfter, out dist1))
						{
							var pos0 = rayBefore.GetPoint(dist0);
							var pos1 = rayAfter.GetPoint(dist1);
							// The world-space difference between the two cursor hits moves the rig
							// opposite to the drag, so the ground follows the cursor.
							mDeltaMove += (pos0 - pos1);
						}
					}
				}
			}
			else
			{
				// Pitch and yaw the camera
				mDeltaRot.x -= delta.y * 0.25f;
				mDeltaRot.y += delta.x * 0.25f;
			}
		}
	}

	/// <summary>
	/// Clear the drag mode immediately.
	/// </summary>

	protected virtual void OnDragEnd (GameObject go)
	{
		mDragMode = DragMode.None;

		if (UICamera.currentKey == KeyCode.Mouse1)
		{
			UITutorialManager.Complete("rotate camera");
		}
	}

	/// <summary>
	/// Update the camera placement as necessary.
	/// </summary>

	protected virtual void LateUpdate()
	{
		if (UILoadingScreen.isVisible)
		{
			// During loading the follow state is reset, so the first frame afterwards snaps to the
			// target rather than blending from a stale position. A y of exactly 0 is taken as
			// unset and replaced with the terrain height.
			mAlpha = -1f;
			mLastTarget = null;
			mLastPos = FloatingOrigin.localPosition;
			mLastTargetPos = mLastPos;
			if (mLastPos.y == 0f) mLastPos.y = ProceduralTerrain.SampleHeight(mLastPos.x, mLastPos.z);
			camRoot.position = mLastPos;
			return;
		}

		// Don't move the camera while an item is being placed
		if (UIGameItemObject.draggedPlaceable != null)
		{
			return;
		}

		float delta = Time.deltaTime * 20f;
		var yawTrans = pan;
		if (!yawTrans) yawTrans = move;

		if (yawTrans != null)
		{
			Vector3 euler = yawTrans.localEulerAngles;

			if (passiveSpin != 0f)
			{
				mDeltaRot.y += Time.deltaTime * passiveSpin;
			}
			else if (Drararix.InputManager.isIdle)
			{
				// With no input, a slow idle spin of 2 degrees per second is added unless
				// passiveSpin overrides it.
				mDeltaRot.y += Time.deltaTime * 2f;
			}

			// The yaw delta is used up exponentially: each frame applies part of the pending
			// rotation and keeps the rest, so drags glide to a stop. Because delta is deltaTime *
			// 20, a frame slower than 0.05 s applies all of the rotation at once.
			float pitchAdjustment = Mathf.Lerp(mDeltaRot.y, 0f, delta);
			euler.y += mDeltaRot.y - pitchAdjustment;
			yawTrans.localEulerAngles = euler;
			mDeltaRot.y = pitchAdjustment;
		}

		var type = movementType;

		if (type == MovementType.Limited || type == MovementType.Observer)
		{
			if (move != null)
			{
				Vector3 deltaMoveFactor = Vector3.Lerp(mDeltaMove, Vector3.zero, delta);
				move.position += mDeltaMove - deltaMoveFactor;
				mDeltaMove = deltaMoveFactor;
			}
		}

		if (tilt != null)
		{
			Vector3 euler = tilt.localEulerAngles;
			float pitchAdjustment = Mathf.Lerp(mDeltaRot.x, 0f, delta);
			euler.x += mDeltaRot.x - pitchAdjustment;
			// The angle is wrapped into the -180..180 range before clamping, because Unity reports
			// euler angles as 0..360 and a slight upward tilt would otherwise clamp to the top
			// limit.
			euler.x = Mathf.Clamp(NGUIMath.WrapAngle(euler.x), tiltLimit.x, tiltLimit.y);
			tilt.localEulerAngles = euler;
			mDeltaRot.x = pitchAdjustment;
		}

		if (type == MovementType.Limited || type == MovementType.Observer)
		{
			FollowTarget(null, null, type);
			return;
		}

		// Currently controlled vehicle is used as the default target of following.
		if (chaseVehicle != null)
		{
			FollowTarget(chaseVehicle.trans, chaseVehicle.rb, type, chaseVehicle.orbitHeightOffset);
			return;
		}

		// Fallback to no-follow actions
		FollowTarget(chaseTarget, null, type);
	}

	public static float EaseInOut(float val)
	{
		return val - Mathf.Sin(val * Mathf.PI * 2f) / (Mathf.PI * 2f);
	}

	/// <summary>
	/// Main update logic of this camera. Called within LateUpdate(), since everything must be resolved first.
	/// </summary>

	protected void FollowTarget(Transform target, Rigidbody rb, MovementType mov, float extraOffset = 0f)
	{
		float delta = Time.deltaTime;

		// Velocity-based offset calculation
		Vector3 vel = (rb != null && !rb.isKinematic) ? rb.velocity : Vector3.zero;
		Vector3 forward = Vector3.forward;
		Vector3 upDir = Game.upDirection;

		if (target != null)
		{
			forward = Vector3.ProjectOnPlane(target.forward, upDir);
			var targetForwardMag = forward.magnitude;

			// If we have a valid forward vector, project forward velocity onto it to compute a smoother offset
			if (targetForwardMag > 0f)
			{
				forward /= targetForwardMag;
				vel = Vector3.Project(vel, forward);
			}
			else
			{
				vel = Vector3.zero;
				forward = Vector3.forward;
			}
		}

		// Calculate velocity offset
		float mag = vel.magnitude;

		// Speed is capped at 10 so fast vehicles don't push the camera far ahead; for example, a
		// velocity of 25 is scaled by 10/25 down to length 10.
		if (mag > 10f) vel *= (10f / mag);

		Vector3 vo = vel;
		// The offset acceleration scales with zoom, from 10% of accelerationOffset when fully
		// zoomed in to 100% when fully out. With accelerationOffset 4 and zoomFactor 0.5, accel is
		// 4 * 0.55 = 2.2.
		float accel = accelerationOffset * (0.1f + 0.9f * zoomFactor);
		if (accel != 0f) vo /= Mathf.Abs(accel);
		mag = vo.magnitude;

		// Update the position of the camera rig
		Vector3 targetPos;
		// q is squared so it falls off quickly as the camera zooms out; targetZoomFactor 0.5 gives
		// q = 0.25.
		float q = 1f - targetZoomFactor;
		q *= q;

		if (target)
		{
			targetPos = target.position;

			if (rb != null)
			{
				targetPos += target.rotation * rb.centerOfMass;
			}

			if (mag != 0f)
			{
				// The lead offset grows with speed but is capped at length accel, and it fades as
				// the camera zooms in: q is 1 fully zoomed in, where (1 - q) removes the offset
				// entirely. Lerping at accelerationChase lets the camera lag behind the vehicle
				// instead of snapping to it.
				mOffset = Vector3.Lerp(mOffset, ((mag < 1f) ? vo : (vo / mag)) * -accel * (1f - q), delta * accelerationChase);
				targetPos -= mOffset;
			}
		}
		else
		{
			if (move != null) targetPos = move.position;
			else targetPos = transform.position;

			if (stickToTerrain)
			{
				// Always take into account the terrain height
				float tp;
				RaycastHit hit;

				if (Physics.Raycast(targetPos + Vector3.up * 50f, Vector3.down, out hit, 100f,
					(int)placementMask, QueryTriggerInteraction.Ignore))
				{
					tp = hit.point.y;
				}
				else
				{
					tp = ProceduralTerrain.SampleHeight(targetPos.x, targetPos.z);
				}

				// Make the camera jump less frequently by using a soft range for height
				if (mov == MovementType.Limited || mov == MovementType.Observer)
				{
					extraOffset = Mathf.Max(extraOffset, 8f);
				}
				else
				{
					extraOffset = Mathf.Max(extraOffset, 2f);
				}

				// Terrain below zero is treated as water level, so the rig is held at 0.
				if (tp < 0f)
				{
					targetPos.y = 0f;
				}
				else
				{
					// A followed target is never pushed below its own height. Without a target,
					// the rig rides the ground height.
					targetPos.y = (target != null) ? Mathf.Max(targetPos.y, tp) : tp;
				}
			}
		}

		// When the target changes, the rig blends from where it was toward the new target over
		// about one second instead of jumping. mAlpha -1 means no previous position exists (after
		// loading), so the rig snaps. If a blend is still running, it restarts from the point it
		// had reached so far.
		if (mLastTarget != target)
		{
			mLastTarget = target;

			if (mAlpha == -1f)
			{
				mLastPos = targetPos;
				mAlpha = 1f;
			}
			else
			{
				mLastPos = Vector3.Lerp(mLastPos, mLastTargetPos, EaseInOut(mAlpha));
				mAlpha = 0f;
			}
		}
		else if (mAlpha == 1f)
		{
			mLastPos = targetPos;
		}

		if (mAlpha != 1f)
		{
			// EaseInOut maps 0 to 0 and 1 to 1 with zero slope at both ends, so the blend starts
			// and stops smoothly; mAlpha advances by elapsed seconds.
			targetPos = Vector3.Lerp(mLastPos, targetPos, EaseInOut(mAlpha));
			mAlpha += Time.deltaTime;

			if (mAlpha > 1f) mAlpha = 1f;
		}
		else if (stickToTerrain)
		{
			if (mov == MovementType.Limited || mov == MovementType.Observer)
				targetPos.y = Mathf.Lerp(mLastTargetPos.y, targetPos.y, delta * 5f);
		}

		if (mov == MovementType.Limited)
		{
			var ctv = chaseVehicle;

			if (ctv != null)
			{
				// Leash logic -- prevent the camera from drifting away
				Vector3 focus = ctv.trans.position;
				Vector3 dir = targetPos - focus;
				float dist = dir.magnitude;

				// The leash keeps the free-moving camera within 80 units of the chased vehicle. A
				// point 100 units away is pulled back along the same direction to 80.
				if (dist > 80f)
				{
					targetPos = focus + dir / dist * 80f;
				}
			}
		}

		mLastTargetPos = targetPos;

		if (pan != null)
		{
			Vector3 localPos = pan.localPosition;
			localPos.x = 0f;
			localPos.y = Mathf.Lerp(localPos.y, extraOffset, delta * 5f);
			localPos.z = 0f;

			pan.localPosition = localPos;
		}
		else targetPos.y += extraOffset;

		camRoot.position = targetPos;

		// Compute the velocity-based factor to use
		float factor = Mathf.Clamp01(vel.magnitude * 0.2f);
		factor *= factor;

		// Rounding to two decimals makes tiny stored values such as 0.004 count as zero, which
		// disables auto-rotation.
		float rot = Mathf.Round(rotationChase * 100f) / 100f;

		// Rotation speed depends on the zoom, with the zoomed-in version being faster
		float rotationSpeed = Mathf.Lerp(rot * 3f, rot * 10f, q) * delta;

		// If this camera is being dragged around, stop all optional rotation
		if (mDragMode == DragMode.None)
		{
			// Horizontal pan control
			vel.y = 0f;

			if (pan != null && rot != 0f && target != null)
			{
				if (rot < 0f)
				{
					// A negative rotationChase turns the pan back toward world identity instead of
					// toward the vehicle's heading. Both directions are scaled by the squared
					// speed factor, so a stationary vehicle never rotates the camera.
					pan.rotation = Quaternion.Slerp(pan.rotation, Quaternion.identity, -factor * rotationSpeed);
				}
				else
				{
					pan.rotation = Quaternion.Slerp(pan.rotation, Quaternion.LookRotation(forward), factor * rotationSpeed);
				}
			}

			// Vertical tilt control
			if (tilt != null)
			{
				Vector3 te = tilt.localEulerAngles;
				te.x = Mathf.Clamp(NGUIMath.WrapAngle(te.x), tiltSoftRange.x, tiltSoftRange.y);
				tilt.localRotation = Quaternion.Slerp(tilt.localRotation, Quaternion.Euler(te), factor * delta);
			}
		}

		if (zoom != null)
		{
			// Additional rotation caused by the side sliding of the vehicle causes the camera to roll
			if (target != null && rot > 0f && chaseVehicle != null && mDragMode == DragMode.None)
			{
				var trueForward = Vector3.Cross(target.right, upDir).normalized;
				var forwardRight = Vector3.Cross(upDir, trueForward);
				var right = target.right;

				var angle = Vector3.Angle(forwardRight, right) * 0.25f;

				// Roll grows with the sideways tilt of the vehicle, at a quarter of the angle, and
				// the sign follows which way the right vector leans. Non-air vehicles roll at a
				// quarter of the speed.
				var localRot = Quaternion.Slerp(Quaternion.identity, Quaternion.Euler(0f, 0f, Vector3.Dot(upDir, right) < 0f ? -angle : angle), factor);
				zoom.localRotation = Quaternion.Slerp(zoom.localRotation, localRot, chaseVehicle is AirVehicle ? rotationSpeed : rotationSpeed * 0.25f);
			}
			else zoom.localRotation = Quaternion.Slerp(zoom.localRotation, Quaternion.identity, delta * 3f);
		}

		// Update the zoom range
		if (zoom != null)
		{
			float zr = tiltSoftRange.y - tiltSoftRange.x;
			// Between the soft tilt bounds, zoomCurve scales the distance by a normalized tilt
			// from 0 to 1; outside them, or when the soft range is empty, the scale is 1.
			float zd = ((tilt != null) && zr > 0f) ? zoomCurve.Evaluate((NGUIMath.WrapAngle(tilt.localEulerAngles.x) - tiltSoftRange.x) / zr) : 1f;
			float target0 = mZoom.x * zd;

			// Collision checks
			if (collisionMask != 0)
			{
				RaycastHit hit;
				var whereAmI = zoom.position;
				// The sphere radius stays between 0.1 and 90% of heightOffset, so it never exceeds
				// the pivot height. With nearClip 2 and heightOffset 1 it becomes 0.9.
				var ns = Mathf.Clamp(nearClip, 0.1f, Mathf.Max(0.1f, 0.9f * heightOffset));
				if (pan != null) targetPos = pan.position;

				// Terrain height sampling is used as a faster hit
				float th = ProceduralTerrain.SampleHeight(whereAmI.x, whereAmI.z);
				var dir = Vector3.Normalize(whereAmI - targetPos);

				// The sphere cast runs only when the camera is already below the terrain or near
				// geometry, which keeps the usual frame cheap.
				if (whereAmI.y < th || Physics.CheckSphere(whereAmI, ns * 2f, (int)collisionMask))
				{
					if (Physics.SphereCast(targetPos, ns, dir, out hit, target0, (int)collisionMask, QueryTriggerInteraction.Ignore))
					{
						// mZoom.y holds the collision-limited distance. Moving closer snaps at
						// once so the camera never clips into walls, while moving back out is
						// eased.
						mZoom.y = hit.distance;

						float min = Mathf.Min(target0, mZoom.y);
						float now = -zoom.localPosition.z;
						if (min < now) zoom.localPosition = new Vector3(0f, 0f, -min);
						else zoom.localPosition = new Vector3(0f, 0f, -Mathf.Lerp(now, min, delta * 3f));
						return;
					}
				}

				// With no obstruction the collision limit resets to the requested zoom.
				mZoom.y = mZoom.x;
				float distance = -zoom.localPosition.z;
				zoom.localPosition = new Vector3(0f, 0f, -Mathf.Lerp(distance, target0, delta * 3f));
			}
			else zoom.localPosition = new Vector3(0f, 0f, -target0);
		}
	}

	/// <summary>
	/// Show navigation controls tutorial.
	/// </summary>

	public void Tutorial()
	{
		UITutorialManager.Show("rotate camera", false);
		UITutorialManager.Show("zoom camera", false);
	}

	/// <summary>
	/// Hide navigation controls tutorial.
	/// </summary>

	void HideTutorial()
	{
		UITutorialManager.Hide("rotate camera");
		UITutorialManager.Hide("zoom camera");
	}
}
