using UnityEngine;
using TNet;

/// <summary>
/// Buff bar used in the bottom-right corner of the screen.
/// </summary>

public class UIBuffBar : MonoBehaviour
{
	public GameObject iconPrefab;
	public UIGrid grid;

	/// <summary>
	/// Set in OnEnable and cleared in OnDisable, so the static Refresh() is a no-op while no bar is
	/// enabled.
	/// </summary>
	[System.NonSerialized] static UIBuffBar mInst;
	[System.NonSerialized] TNet.List<UIBuffIcon> mBuffs = new TNet.List<UIBuffIcon>();
	[System.NonSerialized] bool mChanged = false;
	[System.NonSerialized] ControllableEntity mVehicle;

	void OnEnable ()
	{
		mInst = this;
		ControllableEntity.onTakeControl += OnTakeControl;
		// A vehicle may already be controlled before the bar is enabled, so subscribe to it now
		// rather than waiting for onTakeControl.
		mVehicle = ControllableEntity.controlled;
		if (mVehicle) mVehicle.onStatsChanged += Refresh;
	}

	void OnDisable ()
	{
		mInst = null;
		ControllableEntity.onTakeControl -= OnTakeControl;
		if (mVehicle)
		{
			mVehicle.onStatsChanged -= Refresh;
			mVehicle = null;
		}
	}

	void OnTakeControl (ControllableEntity obj)
	{
		// Unsubscribe from the previous vehicle first, or its stat changes would keep flagging
		// this bar after control moves on.
		if (mVehicle) mVehicle.onStatsChanged -= Refresh;
		mVehicle = obj;
		if (mVehicle) mVehicle.onStatsChanged += Refresh;
		// The new vehicle's effects differ, so the bar must be rebuilt on the next Update.
		Refresh();
	}

	/// <summary>
	/// Force a refresh on next Update().
	/// </summary>

	static public void Refresh () { if (mInst) mInst.mChanged = true; }

	/// <summary>
	/// Look for an existing icon for the specified buff.
	/// </summary>

	UIBuffIcon GetBuffIcon (Buff buff)
	{
		for (int i = 0; i < mBuffs.size; ++i)
		{
			UIBuffIcon ic = mBuffs.buffer[i];
			if (ic.buff == buff) return ic;
		}
		return null;
	}

	/// <summary>
	/// Look for an existing icon for the specified skill.
	/// </summary>

	UIBuffIcon GetBuffIcon (Skill skill)
	{
		for (int i = 0; i < mBuffs.size; ++i)
		{
			UIBuffIcon ic = mBuffs.buffer[i];
			if (ic.skill == skill) return ic;
		}
		return null;
	}

	/// <summary>
	/// Add a new icon for the specified buff.
	/// </summary>

	UIBuffIcon AddBuffIcon (Buff buff)
	{
		GameObject go = NGUITools.AddChild(grid.gameObject, iconPrefab);
		// Starts the icon 100 units above its slot, ahead of the grid reposition that follows a
		// change.
		go.transform.localPosition += new Vector3(0f, 100f, 0f);
		go.name = buff.name;
		UIBuffIcon ic = go.GetComponent<UIBuffIcon>();
		ic.buff = buff;
		mBuffs.Add(ic);
		return ic;
	}

	/// <summary>
	/// Add a new icon for the specified skill.
	/// </summary>

	UIBuffIcon AddBuffIcon (Skill skill)
	{
		GameObject go = NGUITools.AddChild(grid.gameObject, iconPrefab);
		go.transform.localPosition += new Vector3(0f, 100f, 0f);
		go.name = skill.name;
		UIBuffIcon ic = go.GetComponent<UIBuffIcon>();
		ic.skill = skill;
		mBuffs.Add(ic);
		return ic;
	}

	/// <summary>
	/// Refresh the bar if it changed, then update every icon's cooldown.
	/// </summary>

	void Update ()
	{
		// While the loading screen is up, neither refreshes nor cooldown updates run; a pending
		// refresh waits until it closes.
		if (UILoadingScreen.isVisible) return;
		if (mChanged) RefreshNow();
		for (int i = 0; i < mBuffs.size; ++i) mBuffs.buffer[i].OnUpdate();
	}

	/// <summary>
	/// Refresh the buff bar, removing all buffs that are invalid.
	/// </summary>

	[ContextMenu("Force refresh")]
	void RefreshNow ()
	{
		// Cleared first so a Refresh() triggered during this rebuild schedules another pass
		// instead of being lost.
		mChanged = false;

		if (mVehicle != null)
		{
			bool changed = false;
			// Mark-and-sweep: every icon starts unused, icons matched to a current buff or active
			// skill are re-marked, and the rest are destroyed below.
			for (int i = 0; i < mBuffs.size; ++i) mBuffs.buffer[i].isUsed = false;
			
			var buffs = mVehicle.buffs;

			if (buffs != null)
			{
				for (int i = 0; i < buffs.size; ++i)
				{
					Buff b = buffs.buffer[i];
					UIBuffIcon bi = GetBuffIcon(b);

					if (bi == null)
					{
						bi = AddBuffIcon(b);
						changed = true;
					}
					
					bi.isUsed = true;
					bi.Refresh();
				}
			}

			var skills = mVehicle.skills;

			if (skills != null)
			{
				for (int i = 0; i < skills.size; ++i)
				{
					Skill s = skills.buffer[i];
					
					// Only active stat or weapon modifier skills get icons; an inactive one stays
					// unmarked and its icon is removed.
					if ((s is SkillStatModifier || s is SkillWeaponModifier) && s.isActive)
					{
						UIBuffIcon bi = GetBuffIcon(s);

						if (bi == null)
						{
							bi = AddBuffIcon(s);
							changed = true;
						}

						bi.isUsed = true;
						bi.Refresh();
					}
				}
			}

			// Clean up unused icons
			for (int i = 0; i < mBuffs.size; ++i)
			{
				UIBuffIcon ic = mBuffs.buffer[i];

				if (!ic.isUsed)
				{
					NGUITools.Destroy(ic.gameObject);
					// Decrement so the element shifted into slot i is not skipped.
					mBuffs.RemoveAt(i--);
					changed = true;
				}
			}

			// The grid is only repositioned when icons were added or removed.
			if (changed) grid.Reposition();
		}
		else
		{
			for (int i = 0; i < mBuffs.size; ++i) NGUITools.Destroy(mBuffs.buffer[i].gameObject);
			mBuffs.Clear();
		}
	}
}
