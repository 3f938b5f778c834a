using UnityEngine;
using TNet;

/// <summary>
/// HUD element displayed above an in-game object that belongs to a faction.
/// </summary>

public class UIFactionObjectHUD : MonoBehaviour, IHudElement
{
	public FactionObject target;
	public UIPanel panel;
	[Header("Name")]
	public UIWidget nameRoot;
	public UILabel unitName;
	public UILabel unitFaction;
	public UITweener[] tweens;
	public Color neutralColor;
	public Color friendlyColor;
	public Color hostileColor;
	public UIWidget healthRoot;
	public UISprite healthFG;
	public UIProgressBar healthBar;
	public Gradient healthGradient;
	public UIWidget powerRoot;
	public UIProgressBar powerBar;
	public UIWidget shieldsRoot;
	public UIProgressBar shieldsBar;
	public int iconHeight = 40;

	/// <summary>
	/// Hud text can be either used to apply damage, heal the target, or simply display the specified message.
	/// </summary>

	public HUDText hudTextA, hudTextB, hudTextC;

	/// <summary>
	/// Vertical offset of the first HUD text: X is used while the name is hidden, Y while the name is fully visible.
	/// </summary>

	public Vector2 hudTextOffset;
	public UISprite icon;
	public UISprite iconShadow;

	/// <summary>
	/// Used to keep the HUD element visible in combat, keeping it on screen
	/// </summary>

	[Tooltip("Used to keep the HUD element visible in combat, keeping it on screen")]
	public UIWidget contentWidget;

	/// <summary>
	/// World position used for visibility culling and projection on screen.
	/// </summary>

	public Vector3 worldPos
	{
		// Vehicles use their smoothed transform position so the HUD follows the interpolated
		// motion.
		get
		{
			if (!target) return Vector3.zero;

			Vehicle veh = target as Vehicle;
			if (veh != null)
			{
				SmoothTransform sm = veh.smoothTrans;
				if (sm != null) return sm.trans.position;
			}
			return target.transform.position;
		}
	}

	/// <summary>
	/// Whether the visibility time of this object has expired.
	/// </summary>

	public bool isExpired { get { return expirationTime < Time.time; } }

	/// <summary>
	/// Not serialized, so the -1 "never set" value can't be overwritten by saved data.
	/// </summary>
	[System.NonSerialized]
	public float expirationTime = -1f;

	Transform mTrans;
	Camera gameCamera, uiCamera;
	int mBaseDepth;
	/// <summary>
	/// 255 is the "never shown" state, distinct from the 0 and 1 used by showState.
	/// </summary>
	byte mShowName = 255;
	bool mShowHealth = false;
	bool mShowPower = false;
	bool mShowShields = false;
	GameFaction.Reaction mLastReaction = GameFaction.Reaction.Neutral;
	float mLastDur = 1f, mLastPower = 1f, mLastShields = 1f;
	float mShowHealthTime = -1f;
	float mShowShieldsTime = -1f;
	float mShowPowerTime = -1f;

	void OnEnable()
	{
		HudElements.Add(this);
	}

	void OnDisable()
	{
		HudElements.Remove(this);
	}

	/// <summary>
	/// Everything starts transparent and tweens start inactive, so the first visibility change in
	/// LateUpdate fades them in.
	/// </summary>
	void Awake()
	{
		mTrans = transform;
		mBaseDepth = panel.depth;

		if (healthRoot != null) healthRoot.alpha = 0f;
		if (powerRoot != null) powerRoot.alpha = 0f;
		if (shieldsRoot != null) shieldsRoot.alpha = 0f;
		if (nameRoot != null) nameRoot.alpha = 0f;

		// Disable all hud tweens
		for (int i = 0, imax = tweens.Length; i < imax; ++i)
		{
			UITweener tw = tweens[i];
			GameObject go = tw.gameObject;
			if (go.activeSelf) go.SetActive(false);
		}
	}

	/// <summary>
	/// Counts the object as under the pointer when it is highlighted, pressed, or was hit by the
	/// last UI raycast through its rigidbody.
	/// </summary>
	bool IsOver (GameObject targetGO)
	{
		if (targetGO == null) return false;
		if (UICamera.IsHighlighted(targetGO)) return true;
		if (UICamera.IsPressed(targetGO)) return true;
		if (UICamera.lastHit.rigidbody != null && UICamera.lastHit.rigidbody.gameObject == targetGO) return true;
		return false;
	}

	void LateUpdate()
	{
		// Without a live connection the element is kept even after its target is gone.
		if (!target)
		{
			// No reason to keep this window around. It's a leftover from a network play session.
			if (TNManager.isConnected) Destroy(gameObject);
			return;
		}

		GameObject go = target.gameObject;
		ControllableEntity ce = target as ControllableEntity;
		// Hovering, pressing or pointing at the target, or being in combat inside it, keeps the
		// element visible regardless of expiry.
		bool alwaysShow = (IsOver(go) || (ce != null && ce.isInCombat && ce.containsMe));
		bool healthVisible = false, powerVisible = false, shieldsVisible = false;
		bool healthChanged = false, shieldsChanged = false, powerChanged = false;

		// Health bar
		if (healthBar != null)
		{
			float cond = target.condition;
			healthBar.value = cond;

			// The gradient colour is updated on any difference. The change flag and the stored
			// value only move once the difference exceeds 0.01, so tiny drifts don't re-show the
			// bar.
			if (mLastDur != cond)
			{
				if (healthFG != null) healthFG.color = healthGradient.Evaluate(cond);
			}

			if (Mathf.Abs(mLastDur - cond) > 0.01f)
			{
				mLastDur = cond;
				healthChanged = true;
			}
		}

		// Power bar
		if (powerBar != null)
		{
			// Turrets and non-controllable targets get -1, which hides the power bar. Power is
			// shown only to allied viewers.
			float pow = (ce != null && (ce as OutpostTurret) == null) ? ce.powerPercent : -1f;
			powerVisible = (pow >= 0f && ce.reactionToPlayer == GameFaction.Reaction.Allied);
			powerBar.value = pow;

			if (powerVisible && Mathf.Abs(mLastPower - pow) > 0.05f)
			{
				mLastPower = pow;
				powerChanged = true;
			}
		}

		// Shields bar
		if (shieldsBar != null)
		{
			float shields = (ce != null) ? ce.shieldPercent : -1f;
			shieldsVisible = (shields >= 0f);
			shieldsBar.value = shields;

			if (shieldsVisible && Mathf.Abs(mLastShields - shields) > 0.01f)
			{
				mLastShields = shields;
				// A shield change also flags health, so the health bar appears together with the
				// shields bar.
				healthChanged = true;
				shieldsChanged = true;
			}
		}

		float time = Time.time;

		// A change keeps its bar marked as changed for 4 seconds, so the bar stays up briefly
		// after the value settles.
		if (healthChanged) mShowHealthTime = time + 4f;
		if (shieldsChanged) mShowShieldsTime = time + 4f;
		if (powerChanged) mShowPowerTime = time + 4f;

		if (mShowHealthTime > time) healthChanged = true;
		if (mShowShieldsTime > time) shieldsChanged = true;
		if (mShowPowerTime > time) powerChanged = true;

		bool isLocalPlayer = (target == ControllableEntity.mine);

		// Find the game camera, if possible
		if (gameCamera == null) gameCamera = NGUITools.FindCameraForLayer(go.layer);

		// Find the UI camera, if possible
		if (uiCamera == null) uiCamera = NGUITools.FindCameraForLayer(gameObject.layer);

		// We can't do the positioning without the camera
		if (!gameCamera || !uiCamera) return;

		// A value of -1 means no expiry was ever set and is left untouched. Otherwise, while
		// hovered or in combat, expiry is pushed to at least 2 seconds ahead. That keeps the
		// element alive for a moment after the condition ends.
		if (expirationTime != -1f && alwaysShow)
		{
			expirationTime = Mathf.Max(expirationTime, time + 2f);
		}

		Vector3 pos = worldPos;
		pos.y += target.nameHudHeight;

		float mag = GameTools.GetFlatDistance(FloatingOrigin.localPosition, pos);
		Vector3 screenPos = gameCamera.WorldToViewportPoint(pos);
		bool orthographic = gameCamera.orthographic;
		// Only points in front of the camera and within 100 units of flat distance count as
		// visible. Beyond that, the name and bars are hidden.
		bool inFrontOf = (orthographic || screenPos.z > 0f) && mag < 100f && screenPos.z > 0f;

		// The locked target is always shown at full scale
		float prox = (ControllableEntity.playerTargetLock == ce) ? 1f : 1f - mag / 100f;
		float startScaleF = 0.5f;
		float scaleF = Mathf.Lerp(startScaleF, 1f, prox * prox);

		// Clamps the viewport position so the scaled content stays on screen. Width is halved
		// because the element is centred on its position. For example, a 200 px wide widget at
		// scale 1 on a 1000 px camera gives 0.1, so x is kept within 0.1 to 0.9.
		if (ce && contentWidget)
		{
			// Lazy calculation -- the dimensions are somewhat correct as long as they are not scaled by a caller
			float width = contentWidget.width;
			float minY = contentWidget.localCorners[0].y;
			float maxY = contentWidget.localCorners[2].y;

			width *= scaleF * 0.5f;
			minY *= -scaleF;
			maxY *= scaleF;

			width /= gameCamera.pixelWidth;
			int height = gameCamera.pixelHeight;
			minY /= height;
			maxY /= height;

			screenPos.x = Mathf.Clamp(screenPos.x,  width,  1f - width);

			if (screenPos.y < minY) screenPos.y = minY;
			else if (screenPos.y > 1f - maxY) screenPos.y = 1f - maxY;
		}

		bool showName = inFrontOf && (!ce || ce.containerHangar == null);
		bool show = (showName && !isLocalPlayer && (!isExpired || alwaysShow));
		byte showState = (byte)(show ? 1 : 0);
		bool hasText = show || (hudTextA != null && hudTextA.isVisible) || (hudTextB != null && hudTextB.isVisible) || (hudTextC != null && hudTextC.isVisible);

		// Figure out what the name of this unit should be
		bool hasTag = target is ControllableEntity;
		string label0 = null;
		string label1 = null;

		if (show)
		{
			label0 = target.hudLabel0;
			label1 = target.hudLabel1;

			// Ensure that there is some sort of text present
			if (string.IsNullOrEmpty(label0) && string.IsNullOrEmpty(label1)) { show = false; showState = 0; }
		}

		// Elements added earlier get a higher panel depth, so they draw above later ones.
		panel.depth = mBaseDepth - HudElements.IndexOf(this);
		// Hides the whole panel when the point is behind the camera.
		panel.alpha = screenPos.z > 0f ? 1f : 0f;

		// Name visibility
		if (showName)
		{
			GameFaction.Reaction react = target.reactionToPlayer;

			// A value of 255 means the name was never shown. Colours and the icon are not set up
			// until the first time it becomes visible.
			if (mShowName != 255 || show)
			{
				// Colours and the icon are recomputed only when the reaction or the shown state
				// changes, not every frame.
				if (mLastReaction != react || mShowName != showState)
				{
					mLastReaction = react;
					Color color = neutralColor;

					if (react == GameFaction.Reaction.Hostile) color = hostileColor;
					else if (react == GameFaction.Reaction.Friendly) color = friendlyColor;

					if (unitName != null) unitName.color = color;
					if (unitFaction != null) unitFaction.color = color;

					if (icon != null)
					{
						string iconName = target.Get<string>("icon", target.GetComponent<Interactable>() != null ? "Information Icon" : string.Empty);

						if (string.IsNullOrEmpty(iconName) && target as OutpostTurret)
						{
							OutpostTurret turret = target as OutpostTurret;
							if (turret.forTrade) iconName = "Trade Icon";
						}

						icon.color = color;
						
						if (!string.IsNullOrEmpty(iconName))
						{
							icon.gameObject.SetActive(true);

							if (icon.spriteName != iconName)
							{
								icon.spriteName = iconName;
								icon.MakePixelPerfect();

								float h = icon.height;
								float w = icon.width;
								icon.height = iconHeight;
								// Keeps the sprite's aspect ratio at a fixed height. A 64×32
								// sprite with iconHeight 40 becomes 80×40.
								icon.width = Mathf.RoundToInt(w / h * iconHeight);

								if (iconShadow != null)
								{
									iconShadow.spriteName = iconName;
									iconShadow.UpdateAnchors();
								}
							}
						}
						else icon.gameObject.SetActive(false);
					}

					// The outline and shadow use the allegiance colour at a quarter brightness and
					// fully opaque.
					color *= 0.25f;
					color.a = 1f;

					if (unitName != null) unitName.effectColor = color;
					if (unitFaction != null) unitFaction.effectColor = color;
					if (iconShadow != null) iconShadow.color = color;
				}
			}
		}

		if (healthBar != null)
		{
			if (showName && ((alwaysShow && hasTag) || healthBar.value < 0.95f || healthChanged) &&
				((isLocalPlayer && healthChanged) || alwaysShow || !isExpired))
			{
				if (!mShowHealth)
				{
					mShowHealth = true;
					TweenAlpha.Begin(healthRoot.gameObject, 0.15f, 1f, 0f);
				}
			}
			else if (mShowHealth)
			{
				mShowHealth = false;
				TweenAlpha.Begin(healthRoot.gameObject, 0.25f, 0f, 0f);
			}
		}

		if (powerBar != null)
		{
			if (showName && powerVisible && ((alwaysShow && hasTag) || powerBar.value < 0.95f || powerChanged) &&
				((isLocalPlayer && powerChanged) || alwaysShow || !isExpired))
			{
				if (!mShowPower)
				{
					mShowPower = true;
					TweenAlpha.Begin(powerRoot.gameObject, 0.15f, 1f, 0f);
				}
			}
			else if (mShowPower)
			{
				mShowPower = false;
				TweenAlpha.Begin(powerRoot.gameObject, 0.25f, 0f, 0f);
			}
		}

		if (shieldsBar != null)
		{
			if (showName && shieldsVisible && ((alwaysShow && hasTag) || shieldsBar.value < 0.95f || shieldsChanged) &&
				((isLocalPlayer && shieldsChanged) || alwaysShow || !isExpired))
			{
				if (!mShowShields)
				{
					mShowShields = true;
					TweenAlpha.Begin(shieldsRoot.gameObject, 0.15f, 1f, 0f);
				}
			}
			else if (mShowShields)
			{
				mShowShields = false;
				TweenAlpha.Begin(shieldsRoot.gameObject, 0.25f, 0f, 0f);
			}
		}

		// Label visibility change
		if (mShowName != showState)
		{
			mShowName = showState;

			if (show)
			{
				if (unitName != null) unitName.text = label0;
				if (unitFaction != null) unitFaction.text = label1;

				if (nameRoot != null) TweenAlpha.Begin(nameRoot.gameObject, 0.15f, 1f, 0f);

				for (int i = 0, imax = tweens.Length; i < imax; ++i)
				{
					UITweener tw = tweens[i];
					tw.gameObject.SetActive(true);
					// Clears any pending hide callback from an earlier reverse, so it can't
					// deactivate the tween after it plays forward again.
					tw.onFinished.Clear();
					tw.PlayForward();
				}
			}
			else
			{
				// Name fades away faster than the health bar
				float longestRem = 0f;

				for (int i = 0, imax = tweens.Length; i < imax; ++i)
				{
					UITweener tw = tweens[i];
					// Each tween deactivates its object once the reverse finishes. The destroy
					// check below treats active tween objects as still animating.
					tw.SetOnFinished(delegate() { tw.gameObject.SetActive(false); });
					tw.PlayReverse();
					longestRem = Mathf.Max(longestRem, tw.duration);
				}
				// The name fade waits for the longest tween to finish playing in reverse.
				if (nameRoot != null) TweenAlpha.Begin(nameRoot.gameObject, 0.15f, 0f, longestRem);
			}
		}

		// The element destroys itself only when it is hidden, not the local player's and not
		// forced visible. The health and shield bars must have faded to zero, no tween may be
		// active and no HUD text may be visible.
		if (!show && !isLocalPlayer && !alwaysShow)
		{
			if ((healthRoot == null || healthRoot.alpha == 0f) &&
				(shieldsRoot == null || shieldsRoot.alpha == 0f))
			{
				bool animating = false;

				for (int i = 0, imax = tweens.Length; i < imax; ++i)
				{
					UITweener tw = tweens[i];
					if (tw.gameObject.activeInHierarchy)
					{
						animating = true;
						break;
					}
				}

				if (!animating && !hasText)
				{
					Destroy(gameObject);
					return;
				}
			}
		}

		// Move the hud text up as more HUD text appears, so that it doesn't collide with labels.
		if (hudTextA != null)
		{
			Transform trans = hudTextA.transform;
			// The first HUD text rises as the name fades in, so they don't overlap.
			trans.localPosition = new Vector3(0f, Mathf.Lerp(hudTextOffset.x, hudTextOffset.y, nameRoot.alpha), 0f);
		}

		// Cast the object's position into the first UI's camera space
		Vector3 uiPos = uiCamera.ViewportToWorldPoint(screenPos);

		// Convert the world position a local position in the transform's parent
		uiPos = mTrans.parent.InverseTransformPoint(uiPos);

		// Round the values in order to prevent pixel inconsistency
		uiPos.x = Mathf.Round(uiPos.x);
		// Rounding to whole units keeps the element aligned to pixels.
		uiPos.y = Mathf.Round(uiPos.y);
		uiPos.z = 0f;

		// Apply the new position
		mTrans.localPosition = uiPos;
		mTrans.localScale = new Vector3(scaleF, scaleF, scaleF);
	}

	/// <summary>
	/// Add the specified damage value to be displayed in-game. Negative values use the hostile color, positive values the friendly color.
	/// </summary>

	public void AddHUDText (Vector2 val, float duration = 0f)
	{
		if (hudTextA == null) return;

		// Any negative component goes to B in the hostile colour, any positive one to A in the
		// friendly colour. A zero vector adds nothing.
		if (val.x < 0f || val.y < 0f)
		{
			if (hudTextB != null) hudTextB.Add(val, hostileColor, duration);
		}
		else if (val.x > 0f || val.y > 0f)
		{
			hudTextA.Add(val, friendlyColor, duration);
		}
	}

	/// <summary>
	/// Add the specified message to be displayed in-game with the specified text color.
	/// </summary>

	public void AddHUDText (object val, Color c, float duration = 0f)
	{
		// The presence of hudTextA gates the message, but the text itself is added to hudTextC.
		if (hudTextA != null && hudTextC != null) hudTextC.Add(val, c, duration);
	}

	/// <summary>
	/// Add the specified message to be displayed in-game with the default color.
	/// </summary>

	public void AddHUDText (string val, float duration = 0f)
	{
		if (hudTextA != null && hudTextC != null) hudTextC.Add(val, neutralColor, duration);
	}
}
