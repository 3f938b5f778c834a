/*
 * Drives one icon on a drag-and-drop skill bar that stands for either a vehicle attachment point
 * or a skill, with the attachment point taking precedence wherever both are set. Refresh sets up
 * the picture and the key binding, OnUpdate is called repeatedly to recolor the icon, fill the
 * cooldown overlay and build the info label, and OnInventoryChange supplies an ammo count. Press
 * and hover callbacks record state that OnUpdate reads, and a release that deactivates a skill
 * sets a flag that OnUpdate acts on during its next call. Dropping the icon hands it to the
 * enclosing skill bar to be reinserted by horizontal position.
 */
using System;
using UnityEngine;
using TNet;

/// <summary>
/// NGUI vehicle skill bar image script.
/// </summary>

[RequireComponent(typeof(UIGameKeyBinding))]
public class UISkillBarIcon : UIDragDropItem
{
	public Skill skill;
	public VehicleAttachmentPoint ap;
	public UIWidget infoRoot;
	public UISprite sprite;
	public UISprite cooldown;
	public UITexture texture;
	public UILabel lbl;
	public float poiRotation;
	public Color onColor = Color.white;
	public Color offColor = new Color(0.4f, 0.4f, 0.4f, 1f);
	public float poiHeight = 60f;

	[NonSerialized] internal bool isUsed = true;
	/// <summary>
	/// Ammo count from the last inventory change; -1 means no count is shown, either because none
	/// was computed or the turret has fewer than two resources.
	/// </summary>
	[NonSerialized] int mShots = -1;
	/// <summary>
	/// Last whole second written to the label during a cooldown, so the text is rebuilt only when
	/// the shown number changes.
	/// </summary>
	[NonSerialized] int mLastCD;
	[NonSerialized] UIGameKeyBinding mKeyBind;
	/// <summary>
	/// Set by OnPress and OnHover and read by OnUpdate to decide whether the key hint is shown.
	/// </summary>
	[NonSerialized] bool mIsPressed;
	[NonSerialized] bool mIsHover;
	/// <summary>
	/// Set when a release deactivates a skill; OnUpdate deactivates it again on its next call if
	/// the skill still reports active.
	/// </summary>
	[NonSerialized] bool mDeactivate;
	/// <summary>
	/// Snapshot of the binding that KeyBindingChanged compares against.
	/// </summary>
	[NonSerialized] KeyCode mLastKB;
	[NonSerialized] UIKeyBinding.Modifier mLastMod = UIKeyBinding.Modifier.None;
	[NonSerialized] string mLastInfoText;

	/// <summary>
	/// Name of the attachment point or skill.
	/// </summary>

	public string name
	{
		get
		{
			if (ap != null) return ap.uniqueID;
			if (skill != null) return skill.name;
			return null;
		}
	}

	/// <summary>
	/// Is this skill icon in a valid state?
	/// </summary>

	public bool isValid { get { return ap != null || skill != null; } }

	/// <summary>
	/// Has the key binding been changed?
	/// </summary>

	bool KeyBindingChanged ()
	{
		// Reports true once per change and updates the snapshot, so a second call with no change
		// returns false; losing the binding component counts as a change back to no key.
		if (mKeyBind != null)
		{
			if (mKeyBind.keyCode != mLastKB || mKeyBind.modifier != mLastMod)
			{
				mLastKB = mKeyBind.keyCode;
				mLastMod = mKeyBind.modifier;
				return true;
			}
		}
		else if (mLastKB != 0 || mLastMod != UIKeyBinding.Modifier.None)
		{
			mLastKB = KeyCode.None;
			mLastMod = UIKeyBinding.Modifier.None;
			return true;
		}
		return false;
	}

	/// <summary>
	/// Show the tooltip.
	/// </summary>

	void OnTooltip (bool show)
	{
		// The attachment point handles both showing and hiding its own tooltip.
		if (ap != null) ap.OnTooltip(show);
		else if (show && skill != null) UIGameTooltip.Show(skill.visibleName, skill.tooltipText);
		else UIGameTooltip.Hide();
	}

	/// <summary>
	/// Track whether the mouse is hovering over this widget or not.
	/// </summary>

	protected void OnHover (bool isOver)
	{
		mIsHover = isOver;
	}

	/// <summary>
	/// Deactivate the skill on release.
	/// </summary>

	protected override void OnPress (bool isPressed)
	{
		// Recorded before the touch checks so mouse-wheel presses still update the hover/press
		// display state.
		mIsPressed = isPressed;
		base.OnPress(isPressed);

		// Don't do anything with a mouse wheel press
		if (UICamera.currentTouchID == -2 || UICamera.currentTouchID == -3) return;

		// BUGFIX: not all skills react to "press"
		if (skill != null && skill.reactToPress)
		{
			ActiveSkill activeSkill = skill as ActiveSkill;

			// Skills that react to press activate on press down and are deactivated on release
			// only if they are an ActiveSkill that is currently active.
			if (isPressed)
			{
				skill.Activate();
			}
			else if (activeSkill != null && activeSkill.isActive)
			{
				activeSkill.Deactivate();
				mDeactivate = true;
			}
		}
	}

	/// <summary>
	/// This function is called whenever the inventory changes.
	/// </summary>

	public void OnInventoryChange (List<CompoundRecord> available)
	{
		// Reset first so an attachment point without a qualifying turret shows no ammo.
		mShots = -1;

		if (ap != null)
		{
			VehicleWeaponTurret vwt = ap.functionalPart as VehicleWeaponTurret;

			// Only turrets with at least two resources get an ammo count.
			if (vwt != null && vwt.resources != null && 1 < vwt.resources.Length)
				mShots = vwt.CountAmmo(available);
		}
	}

	/// <summary>
	/// Activate the skill on click.
	/// </summary>

	protected override void OnClick ()
	{
		base.OnClick();

		// Touch ID -2 opens a popup menu below; -3 is ignored entirely.
		if (UICamera.currentTouchID == -3) return;

		if (ap != null)
		{
			if (UICamera.currentTouchID == -2)
			{
				GameAudio.PlayTap();

				// Right-click: show popup list
				UIPopupList popup = GameWindows.popupList;
				// Falls back to the generic popup list when the game window has none.
				if (popup == null) popup = UIGenericPopupList.instance;

				if (popup != null)
				{
					popup.Clear();
					popup.isLocalized = false;
					popup.AddItem(Localization.Get("keyBinding Set"), mKeyBind.Rebind);

					if (ap.hasOptions)
						popup.AddItem(Localization.Get("ShowProps"), delegate() { UICamera.currentTouchID = -2; ap.OnClick(); } );

					popup.Show();
				}
			}
			else ap.OnClick();
		}
		else if (skill != null)
		{
			if (UICamera.currentTouchID == -2)
			{
				GameAudio.PlayTap();

				// Right-click: show popup list
				UIPopupList popup = GameWindows.popupList;
				if (popup == null) popup = UIGenericPopupList.instance;

				if (popup != null)
				{
					popup.Clear();
					popup.isLocalized = false;
					popup.AddItem(Localization.Get("keyBinding Set"), mKeyBind.Rebind);
					skill.AddMenuOptions(popup);
					popup.Show();
				}
			}
			else if (!skill.reactToPress)
			{
				// Press-reacting skills were already handled in OnPress; for an active skill that
				// should already be active, a click does nothing unless it is a toggle.
				ActiveSkill ac = skill as ActiveSkill;

				if (ac != null)
				{
					if (!ac.shouldBeActive)
					{
						ac.Activate();
					}
					else if (ac.isToggle)
					{
						ac.Deactivate();
					}
				}
				else
				{
					skill.Activate();
				}
			}
		}
	}

	/// <summary>
	/// Update the display.
	/// </summary>

	public void OnUpdate ()
	{
		// BUGFIX: not all skill bars have their key binding specified at the start
		if (mKeyBind == null) mKeyBind = GetComponent<UIGameKeyBinding>();

		if (mDeactivate)
		{
			mDeactivate = false;
			ActiveSkill activeSkill = skill as ActiveSkill;
			if (activeSkill.isActive) activeSkill.Deactivate();
		}

		// Is this skill active?
		bool isActive = false;

		// With a skill, the icon is off when it has no vehicle, or the vehicle is inactive and the
		// skill cannot be used; without one, it is off when there is no attachment point, entity,
		// or active entity.
		if (skill != null ? (skill.vehicle == null || (!skill.vehicle.isActive && !skill.canUse)) :
			(ap == null || ap.entity == null || !ap.entity.isActive))
		{
			cooldown.fillAmount = 0f;
			sprite.color = offColor;
		}
		else if (ap != null && ap.item != null)
		{
			if (ap.isActive)
			{
				cooldown.fillAmount = 1f;
				texture.color = new Color(0.6f, 0.6f, 0.6f);
				// Lerp at 0.6 darkens the item color, e.g. a white item becomes (0.6, 0.6, 0.6).
				sprite.color = Color.Lerp(Color.black, ap.item.color, 0.6f);
			}
			else
			{
				cooldown.fillAmount = 0f;
				texture.color = Color.white;
				sprite.color = ap.item.color;
			}
		}
		else if (skill != null)
		{
			if (skill.isActive)
			{
				cooldown.fillAmount = 1f;
				sprite.color = offColor;
				// Forces the info label below to show the key hint even without hover or press.
				isActive = true;
			}
			else
			{
				float remaining = skill.remainingCooldown;

				if (remaining > 0f)
				{
					float cd = skill.cooldown;
					// The divisor is clamped to 0.5, e.g. a 0.2 s cooldown with 0.2 s remaining
					// fills 0.4 of the overlay instead of all of it.
					if (cd < 0.5f) cd = 0.5f;
					cooldown.fillAmount = skill.remainingCooldown / cd;
					sprite.color = offColor;

					// Rounds up, so 2.3 seconds remaining shows 3.
					int sec = Mathf.CeilToInt(remaining);

					if (sec != mLastCD)
					{
						mLastCD = sec;
						lbl.text = sec + " (T)";
					}
					infoRoot.alpha = 1f;
					// Returns early so the countdown text is not replaced by key or ammo info.
					return;
				}
				else
				{
					cooldown.fillAmount = 0f;
					sprite.color = skill.canUse ? onColor : offColor;
				}
			}
		}

		// We can't display info if this is not hovered or used
		if (mIsPressed || mIsHover || isActive || (mShots != -1 && mShots < 100))
		{
			// Ammo under 100 is shown at all times, while larger counts appear only while hovered.
			string info = null;

			if (mIsPressed || mIsHover || isActive)
			{
				bool validKey = (mKeyBind != null && mKeyBind.keyCode != KeyCode.None);
				// An active skill without a key shows a fixed marker instead of a key name.
				info = validKey ? mKeyBind.ToString() : (isActive ? "(Y)" : null);
			}

			if (mShots != -1)
			{
				// Ammo text stands alone or goes on a new line after the key; 0 and counts under
				// 100 get colored markup, and hovered counts of 1000 or more collapse, e.g. 1500
				// shows ">1k".
				if (string.IsNullOrEmpty(info))
				{
					if (mShots == 0) info = "[c][ff0000](KIN)0";
					else if (mShots < 100) info = "[c][ff9900](KIN)" + mShots;
					else if (mIsHover) info = (mShots < 1000) ? "(KIN)" + mShots : "(KIN)>1k";
				}
				else
				{
					if (mShots == 0) info += "\n[c][ff0000](KIN)0";
					else if (mShots < 100) info += "\n[c][ff9900](KIN)" + mShots;
					else if (mIsHover) info += (mShots < 1000) ? "\n(KIN)" + mShots : "\n(KIN)>1k";
				}
			}

			lbl.text = info;
			// Reset so the next cooldown rewrites the label even if it starts on the same second
			// as before.
			mLastCD = 0;
			infoRoot.alpha = string.IsNullOrEmpty(info) ? 0f : 1f;
		}
		else infoRoot.alpha = 0f;
	}

	/// <summary>
	/// Refresh the skill bar icon.
	/// </summary>

	public void Refresh ()
	{
		// BUGFIX: not all skill bars have their key binding specified at the start
		if (mKeyBind == null) mKeyBind = GetComponent<UIGameKeyBinding>();

		// Attachment points take their picture from the item prefab and a digit key from their ID,
		// while skills take a sprite name and a key string stored on the skill.
		if (ap != null)
		{
			if (texture != null)
			{
				InventoryItem item = ap.item;

				if (item != null && item.prefab != null)
				{
					if (item.prefab.thumbnail == null)
						PrefabManager.UpdatePreview(item.prefab, 0f);

					texture.enabled = true;
					texture.mainTexture = item.prefab.thumbnail;
					sprite.spriteName = "Plain";

					if (mKeyBind != null)
					{
						string id = ap.uniqueID;

						// IDs ap0 through ap8 map to keys 1 through 9, e.g. "ap3" gets Alpha4; any
						// other ID is left unbound.
						if (id == "ap0") mKeyBind.keyCode = KeyCode.Alpha1;
						else if (id == "ap1") mKeyBind.keyCode = KeyCode.Alpha2;
						else if (id == "ap2") mKeyBind.keyCode = KeyCode.Alpha3;
						else if (id == "ap3") mKeyBind.keyCode = KeyCode.Alpha4;
						else if (id == "ap4") mKeyBind.keyCode = KeyCode.Alpha5;
						else if (id == "ap5") mKeyBind.keyCode = KeyCode.Alpha6;
						else if (id == "ap6") mKeyBind.keyCode = KeyCode.Alpha7;
						else if (id == "ap7") mKeyBind.keyCode = KeyCode.Alpha8;
						else if (id == "ap8") mKeyBind.keyCode = KeyCode.Alpha9;
						else mKeyBind.keyCode = KeyCode.None;

						mKeyBind.modifier = UIKeyBinding.Modifier.None;

						mKeyBind.bindingName = id;
						mKeyBind.visibleName = item.localizedName;
						mKeyBind.UpdateKeyBindings();
						// Right-click rebinding is turned off because right-click opens the popup
						// in OnClick, which offers the rebind entry itself.
						mKeyBind.rightClickRebind = false;
					}
				}
				else texture.enabled = false;
			}
		}
		else if (skill != null)
		{
			if (texture != null) texture.enabled = false;
			string spriteName = skill.Get<string>("sprite");
			if (spriteName != null) sprite.spriteName = spriteName;

			if (mKeyBind != null)
			{
				string key = skill.Get<string>("key");

				if (string.IsNullOrEmpty(key))
				{
					mKeyBind.keyCode = KeyCode.None;
					// A skill with no key string gets no key and the Any modifier.
					mKeyBind.modifier = UIKeyBinding.Modifier.Any;
				}
				else UIKeyBinding.GetKeyCode(key, out mKeyBind.keyCode, out mKeyBind.modifier);

				mKeyBind.bindingName = skill.name;
				mKeyBind.visibleName = skill.visibleName;
				mKeyBind.UpdateKeyBindings();
				mKeyBind.rightClickRebind = false;
			}
		}
	}

	/// <summary>
	/// Can't drag skills without a vehicle or while the vehicle is in combat.
	/// </summary>

	protected override void OnDragDropStart ()
	{
		// Returning without calling the base method cancels the drag.
		if (ap != null)
		{
			if (ap.entity == null || ap.entity.isInCombat) return;
		}
		else if (skill == null || skill.vehicle == null || skill.vehicle.isInCombat) return;

		base.OnDragDropStart();
	}

	/// <summary>
	/// We don't want to repop on release.
	/// </summary>

	protected override void OnDragDropRelease (GameObject surface)
	{
		if (mParent != null)
		{
			// The skill bar reorders the icon using its world X position before the base release
			// runs.
			UISkillBar sb = mParent.GetComponentInParent<UISkillBar>();
			if (sb != null) sb.Insert(this, mTrans.position.x);
			base.OnDragDropRelease(surface);
		}
	}

	/// <summary>
	/// Add this icon as a point of interest.
	/// </summary>

	public void AddPointOfInterest ()
	{
		// Offsets the point of interest upward by poiHeight on the Y axis.
		UIPointOfInterest.Add(transform, new Vector3(0f, poiHeight, 0f), poiRotation);
	}
}
