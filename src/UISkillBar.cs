/*
 * Keeps a grid of skill-bar icons in step with whichever vehicle the player controls, falling back
 * to the player's own. Update notices a vehicle change, swaps the vehicle's stats and inventory
 * handlers, and sets a dirty flag. RefreshNow then adds icons for toggleable attachment points and
 * available skills, destroys icons that are no longer used, and re-sorts the grid. The icon order
 * is a static list of icon names. It is loaded lazily from PlayerPrefs, edited by Insert and used
 * by OnSort.
 */
using UnityEngine;
using TNet;

/// <summary>
/// Skill bar script managing a grid of all skill buttons for the player's tank.
/// </summary>

public class UISkillBar : MonoBehaviour
{
	public GameObject iconPrefab;
	public UIGrid grid;

	/// <summary>
	/// Lets the static Refresh and Highlight reach the enabled bar; OnDisable clears it only if
	/// this bar still owns it.
	/// </summary>
	[System.NonSerialized] static UISkillBar mInst;
	/// <summary>
	/// Icon names in display order, stored in PlayerPrefs under "Skills" as one '|'-separated
	/// string. It stays null until the first new icon is added in RefreshNow.
	/// </summary>
	[System.NonSerialized] static List<string> mSkillList = null;
	[System.NonSerialized] List<UISkillBarIcon> mSkills = new List<UISkillBarIcon>();
	/// <summary>
	/// Dirty flag set by the static Refresh and consumed by the next Update, so several changes in
	/// one frame cause one rebuild.
	/// </summary>
	[System.NonSerialized] bool mChanged = false;
	[System.NonSerialized] ControllableEntity mVehicle = null;
	/// <summary>
	/// Time before which the outpost turret's resource re-scan in Update is skipped, so it runs at
	/// most once a second.
	/// </summary>
	[System.NonSerialized] float mNextRefresh = 0f;

	void OnEnable () { mInst = this; ControllableEntity.onTakeControl += Refresh; }
	/// <summary>
	/// Refresh(null) unhooks the current vehicle's handlers even when another bar has taken over
	/// mInst.
	/// </summary>
	void OnDisable () { if (mInst == this) { mInst = null; ControllableEntity.onTakeControl -= Refresh; } Refresh(null); }
	void OnInventoryChange (InventoryItem item) { var res = CraftingRequirement.CollectAvailableResources(mVehicle, false); for (int i = 0; i < mSkills.size; ++i) mSkills.buffer[i].OnInventoryChange(res); }

	/// <summary>
	/// Find an existing skill icon.
	/// </summary>

	UISkillBarIcon GetSkillIcon (Skill skill)
	{
		for (int i = 0; i < mSkills.size; ++i)
		{
			var sk = mSkills.buffer[i];
			if (sk.skill == skill) return sk;
		}
		return null;
	}

	UISkillBarIcon GetSkillIcon (VehicleAttachmentPoint ap)
	{
		for (int i = 0; i < mSkills.size; ++i)
		{
			var sk = mSkills.buffer[i];
			if (sk.ap == ap) return sk;
		}
		return null;
	}

	/// <summary>
	/// Add a new skill icon.
	/// </summary>

	UISkillBarIcon AddSkillIcon (Skill skill)
	{
		var go = NGUITools.AddChild(grid.gameObject, iconPrefab);
		go.transform.localPosition += new Vector3(0f, -100f, 0f);
		go.name = skill.name;
		var sk = go.GetComponent<UISkillBarIcon>();
		sk.skill = skill;
		mSkills.Add(sk);
		return sk;
	}

	UISkillBarIcon AddSkillIcon (VehicleAttachmentPoint ap)
	{
		var go = NGUITools.AddChild(grid.gameObject, iconPrefab);
		go.transform.localPosition += new Vector3(0f, -100f, 0f);
		// The GameObject name is the key used by mSkillList, OnSort, Insert and Highlight.
		go.name = ap.uniqueID;
		var sk = go.GetComponent<UISkillBarIcon>();
		sk.ap = ap;
		mSkills.Add(sk);
		return sk;
	}

	/// <summary>
	/// Mark the skill bar as having changed.
	/// </summary>

	static public void Refresh () { if (mInst) mInst.mChanged = true; }

	/// <summary>
	/// Refresh the skill bar.
	/// </summary>

	[ContextMenu("Force refresh")]
	void RefreshNow ()
	{
		// Cleared first, so a Refresh raised during the rebuild schedules another pass.
		mChanged = false;

		if (mVehicle != null)
		{
			var sorted = false;

			// Mark everything as not being used
			for (int i = 0; i < mSkills.size; ++i)
			{
				var sk = mSkills.buffer[i];
				sk.isUsed = false;
			}

			// Vehicle attachment points
			var aps = mVehicle.attachmentPoints;

			if (aps != null)
			{
				foreach (var ap in aps)
				{
					if (!ap.canBeToggled) continue;

					// See if the skill icon is there already
					var sk = GetSkillIcon(ap);

					if (sk == null)
					{
						sk = AddSkillIcon(ap);

						// The saved order is loaded only once, when the first new icon appears;
						// each new name is then added to the list.
						if (mSkillList == null)
						{
							if (mSkillList == null) mSkillList = new List<string>();
							var sort = PlayerPrefs.GetString("Skills");

							if (!string.IsNullOrEmpty(sort))
							{
								string[] skills = sort.Split('|');
								foreach (string s in skills) mSkillList.Add(s);
							}
						}
						mSkillList.Add(ap.uniqueID, true);
						// A new icon needs a place in the order, so the grid must be re-sorted.
						sorted = true;
					}

					sk.isUsed = true;
					sk.Refresh();
				}
			}

			// Vehicle skills
			var skills2 = mVehicle.skills;

			if (skills2 != null)
			{
				for (int i = 0; i < skills2.size; ++i)
				{
					var skill = skills2.buffer[i];
					if (!skill.isAvailable) continue;

					// See if the skill icon is there already
					var sk = GetSkillIcon(skill);

					if (sk == null)
					{
						sk = AddSkillIcon(skill);

						if (mSkillList == null)
						{
							if (mSkillList == null) mSkillList = new List<string>();
							var sort = PlayerPrefs.GetString("Skills");

							if (!string.IsNullOrEmpty(sort))
							{
								string[] skillNames = sort.Split('|');
								foreach (string s in skillNames) mSkillList.Add(s);
							}
						}
						mSkillList.Add(skill.name, true);
						sorted = true;
					}

					sk.isUsed = true;
					sk.Refresh();
				}
			}

			// The second argument is true only for an outpost turret, matching the timed re-scan
			// in Update.
			var avail = CraftingRequirement.CollectAvailableResources(mVehicle, mVehicle is OutpostTurret);

			for (int i = 0; i < mSkills.size; ++i)
			{
				var sk = mSkills.buffer[i];

				// Icons that the attachment-point and skill passes did not mark are stale and are
				// removed.
				if (!sk.isUsed)
				{
					NGUITools.Destroy(sk.gameObject);
					// Decrementing i makes the loop revisit the slot that the next icon shifts
					// into.
					mSkills.RemoveAt(i--);
					sorted = true;
				}
				else sk.OnInventoryChange(avail);
			}

			// Re-sort the list
			if (sorted)
			{
				// Hooks OnSort in each time a re-sort is needed, so the saved name order sets the
				// icon positions.
				grid.sorting = UIGrid.Sorting.Custom;
				grid.onCustomSort = OnSort;
				grid.Reposition();
			}
		}
		else // Remove all skill icons if there is no vehicle
		{
			for (int i = 0, imax = mSkills.size; i < imax; ++i)
			{
				var sk = mSkills.buffer[i];
				NGUITools.Destroy(sk.gameObject);
			}
			mSkills.Clear();
		}
	}

	/// <summary>
	/// Refresh the visible skill list
	/// </summary>

	void Refresh (ControllableEntity obj)
	{
		// Stop tracking the previous vehicle's stats
		if (mVehicle != null)
		{
			// Handlers are removed before mVehicle is replaced, so the old vehicle no longer
			// triggers refreshes or inventory updates.
			mVehicle.onStatsChanged -= UISkillBar.Refresh;
			if (mVehicle.inventory != null) mVehicle.inventory.onChange -= OnInventoryChange;
		}

		// Start tracking this vehicle's stats
		mVehicle = obj;

		if (mVehicle != null)
		{
			mVehicle.onStatsChanged += UISkillBar.Refresh;
			if (mVehicle.inventory != null) mVehicle.inventory.onChange += OnInventoryChange;
		}

		Refresh();
	}

	/// <summary>
	/// Show the appropriate skills.
	/// </summary>

	void Update ()
	{
		// Nothing is tracked while the loading screen is shown.
		if (UILoadingScreen.isVisible) return;
		var veh = ControllableEntity.controlled;
		// The directly controlled entity wins; otherwise the player's own vehicle is shown.
		if (veh == null) veh = ControllableEntity.mine;

		if (mVehicle != veh) Refresh(veh);
		if (mChanged) RefreshNow();
		else if (mVehicle is OutpostTurret && mNextRefresh < Time.time)
		{
			mNextRefresh = Time.time + 1f;
			var avail = CraftingRequirement.CollectAvailableResources(mVehicle, true);
			for (int i = 0; i < mSkills.size; ++i) mSkills.buffer[i].OnInventoryChange(avail);
		}

		// Every icon gets a per-frame update, including frames with no rebuild.
		for (int i = 0; i < mSkills.size; ++i) mSkills.buffer[i].OnUpdate();
	}

	public void Insert (UISkillBarIcon skill, float x)
	{
		if (skill == null) return;
		var skillName = skill.name;
		// The dragged name is removed first, so re-inserting it never leaves a duplicate.
		mSkillList.Remove(skillName);

		float closest = float.MaxValue;
		float dx = float.MaxValue;
		string next = null;

		for (int i = 0; i < mSkills.size; ++i)
		{
			var temp = mSkills.buffer[i];
			if (temp == skill) continue;
			// Icons bound to neither a skill nor an attachment point are not used as drop targets.
			if (temp.skill == null && temp.ap == null) continue;

			// Finds the icon whose x is closest to the drop point and keeps the signed offset.
			// Dropping at x=50 beside an icon at 80 gives del=-30.
			var del = x - temp.transform.position.x;
			var ad = Mathf.Abs(del);

			if (ad < closest)
			{
				closest = ad;
				dx = del;
				next = temp.name;
			}
		}

		if (next != null)
		{
			var index = mSkillList.IndexOf(next);

			if (index != -1)
			{
				// A negative offset means the drop landed left of the neighbour, so the name goes
				// before it; otherwise it goes after.
				if (dx < 0f) mSkillList.Insert(index, skillName);
				else mSkillList.Insert(index + 1, skillName);
			}
			else mSkillList.Add(skillName);
		}

		if (mSkillList.size > 0)
		{
			System.Text.StringBuilder sb = new System.Text.StringBuilder();
			sb.Append(mSkillList.buffer[0]);

			for (int i = 1; i < mSkillList.size; ++i)
			{
				sb.Append("|");
				sb.Append(mSkillList.buffer[i]);
			}

			// The order is saved only while connected; otherwise the edit lasts for this session
			// only.
			if (TNManager.isConnected) PlayerPrefs.SetString("Skills", sb.ToString());
		}
	}

	int OnSort (Transform a, Transform b)
	{
		if (a == b) return 0;
		var skillA = a.GetComponent<UISkillBarIcon>();
		var skillB = b.GetComponent<UISkillBarIcon>();

		// Invalid or inactive icons get 1000 and sort after listed ones. A name missing from the
		// list gets -1 and sorts first.
		int ia = skillA.isValid && NGUITools.GetActive(skillA) ? mSkillList.IndexOf(skillA.name) : 1000;
		int ib = skillB.isValid && NGUITools.GetActive(skillB) ? mSkillList.IndexOf(skillB.name) : 1000;
		return (ia).CompareTo(ib);
	}

	static public void Highlight (string skillName)
	{
		if (mInst != null)
		{
			for (int i = 0; i < mInst.mSkills.size; ++i)
			{
				var skill = mInst.mSkills.buffer[i];

				// Only the first icon with a matching name is marked.
				if (skill.name == skillName)
				{
					skill.AddPointOfInterest();
					break;
				}
			}
		}
	}
}
