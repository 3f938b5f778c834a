/*
 * Displays one research technology as a node with a title, a description, cost and resource needs,
 * a checkmark, previews of what it unlocks and a boost badge. Refresh does a full rebuild the
 * first time it runs, on localization or when called with full=true. The rebuild looks the tech up
 * by researchName, gathers tooltip text from its VehicleModification buffs and spawns the unlock
 * previews. Later calls only rewrite the labels and the badge. Callers set researchName and
 * outpost before Start runs the first refresh, and isDone switches to the completed text and
 * appends the buff effects.
 */
using System.Text;
using TNet;
using UnityEngine;

public class UIResearchNode : MonoBehaviour
{
	[Header("References")]
	public UILabel	title;
	public UILabel	description;
	public GameObject previewPrefab;
	public UIGrid grid;
	public EnvelopContent envelop;
	public UILabel scienceLabel;
	public UIWidget checkmark;
	public UIWidget inspiredRoot;
	public UILabel inspiredLabel;

	[Header("Content")]
	public string researchName;

	[System.NonSerialized] public FactionOutpost outpost;
	[System.NonSerialized] public Technology tech;
	[System.NonSerialized] public bool isDone = false;
	/// <summary>
	/// Reused across UpdateLabels calls by resetting its length rather than allocating again.
	/// </summary>
	[System.NonSerialized] StringBuilder mSb;
	[System.NonSerialized] string mEffect;
	/// <summary>
	/// Starts true so the first Refresh rebuilds, and is cleared as soon as a rebuild begins.
	/// </summary>
	[System.NonSerialized] bool mFullRefresh = true;

	/// <summary>
	/// Activate the checkmark.
	/// </summary>

	public void SetActive (bool val) { checkmark.enabled = val; }

	/// <summary>
	/// Upon start, perform the refresh.
	/// </summary>

	protected void Start () { Refresh(); }

	/// <summary>
	/// Perform a full refresh of the research tech.
	/// </summary>

	public void Refresh (bool full = false)
	{
		if (full) mFullRefresh = true;

		// Clears previews from an earlier rebuild so AddPreview does not stack duplicates.
		if (mFullRefresh && grid.transform.childCount != 0)
		{
			NGUITools.DestroyChildren(grid.transform);
		}

		if (mFullRefresh)
		{
			mFullRefresh = false;
			var go = gameObject;
			tech = Technology.Get(researchName);

			if (tech != null)
			{
				title.text = tech.localizedName;

				if (tech.buffs != null)
				{
					bool first = true;
					var sb = new StringBuilder();

					for (int i = 0; i < tech.buffs.size; ++i)
					{
						System.Type type = UnityTools.GetType(tech.buffs.buffer[i]);
						if (type == null) continue;

						if (type.IsSubclassOf(typeof(VehicleModification)))
						{
							// The modification is added to this GameObject only to read its data
							// for tooltip text, and is destroyed again within the same pass.
							var comp = go.AddComponent(type);
							var mod = comp as VehicleModification;

							// The localized "Faction Effect" heading is written once, before the
							// first modification's text.
							if (first)
							{
								first = false;
								sb.Append(GameTools.HighlightText("[i]" + Localization.Get("Faction Effect") + "[/i]"));
							}
							mod.data.AppendTooltipText(sb, "Modifiers");
							Object.DestroyImmediate(comp);
						}
					}
					mEffect = sb.ToString();
				}
				UpdateLabels();

				if (tech.unlocks != null)
				{
					for (int i = 0; i < tech.unlocks.size; ++i)
						AddPreview(tech.unlocks.buffer[i], tech);
					grid.Reposition();
				}
			}
			else UpdateLabels();

			go.BroadcastMessage("UpdateAnchors", SendMessageOptions.DontRequireReceiver);
			go.BroadcastMessage("UpdateAnchors", SendMessageOptions.DontRequireReceiver);
			// Runs after the labels and grid are filled so the envelope fits the new content.
			if (envelop != null) envelop.Execute();
		}
		else if (tech != null) UpdateLabels();

		if (inspiredRoot != null)
		{
			if (tech == null || outpost == null)
			{
				inspiredRoot.alpha = 0f;
			}
			else
			{
				float boost = 0f;

				// The badge shows the larger of two bonuses. If the tech isn't inspired and
				// allianceBoost is 1.25, it shows "Alliance Boost" with "+25%". If an inspired
				// boost of 0.5 beats an alliance boost of 0.25, it keeps "Research Boost".
				if (tech == outpost.inspiredResearch)
				{
					boost = Technology.inspireBoost - 1f;
				}

				var lbl = "Research Boost";

				if (outpost.faction.AllyHasTech(tech.name))
				{
					var ab = Technology.allianceBoost - 1f;
					if (ab > boost)
					{
						boost = ab;
						lbl = "Alliance Boost";
					}
				}

				if (boost > 0f)
				{
					var percent = "+" + (boost * 100f).ToString("N0") + "%";
					inspiredLabel.text = Localization.Format(lbl, percent);
					inspiredRoot.alpha = 1f;
				}
				else inspiredRoot.alpha = 0f;
			}
		}
	}

	/// <summary>
	/// Update the text labels.
	/// </summary>

	void UpdateLabels ()
	{
		if (mSb == null) mSb = new StringBuilder();
		else mSb.Length = 0;

		if (tech != null)
		{
			string info;

			if (isDone)
			{
				var key = tech.name + " Done";
				// The completed text under "<name> Done" is used only when the lookup returns
				// neither an empty string nor the key itself; otherwise it falls back to the
				// normal info.
				info = Localization.Get(key, false);

				if (string.IsNullOrEmpty(info) || info == key)
				{
					info = tech.localizedInfo;
				}
			}
			else
			{
				info = tech.localizedInfo;
			}

			mSb.Append(info);

			// Update the cost displayed on this node
			double progress = 0.0;
			var faction = (outpost != null) ? outpost.faction : null;

			// A finished node, or one with no outpost, shows the faction's full cost. Otherwise it
			// shows spent and total, such as "250 / 1,000", and the 0.25 progress scales down the
			// remaining resources below.
			if (isDone || outpost == null)
			{
				scienceLabel.text = tech.CalculateCost(faction).ToString("N0");
			}
			else
			{
				var vec = faction.GetResearchProgress(tech);
				progress = (vec.y != 0.0) ? (vec.x / vec.y) : 0.0;
				scienceLabel.text = (vec.x != 0.0) ? vec.x.ToString("N0") + " / " + vec.y.ToString("N0") : vec.y.ToString("N0");
			}

			if (!isDone && tech.resources != null && tech.resources.Count > 0 )
			{
				mSb.Append("\n");
				var veh = ControllableEntity.mine;
				var res = CraftingRequirement.CollectAvailableResources(outpost);
				// Defaults to 293.15 when there is no local entity.
				double temp = (veh != null) ? veh.externalTemperature : 293.15;
				// The multiplier combines the unfinished fraction, the lab multiplier, the server
				// tech cost and a per-tier compounding increase. With techInc at 0.1 and tier 3,
				// that last factor is 1.1^2 = 1.21.
				double mult = (1.0 - progress) * ScienceLabObject.CalculateResourceMultiplier(outpost);
				mult *= GameServerConfig.techCost * MathD.Pow(1.0 + GameServerConfig.techInc, tech.tier - 1);

				CraftingRequirement.ConsumeAvailableResources(res, tech.resources, mult, 1.0, 1.0, 0.0, int.MaxValue, false);

				for (int i = 0; i < tech.resources.size; ++i)
				{
					CompoundRecord rec = tech.resources.buffer[i];
					mSb.Append("\n");
					CraftingRequirement.Append(mSb, rec.name, rec.value * mult, res, temp);
				}
			}
		}
		else
		{
			title.text = string.IsNullOrEmpty(researchName) ? "??" : researchName;
			mSb.Append("??");
			scienceLabel.text = "??";
		}

		// Buff effects appear only on finished nodes, after a blank line if text already precedes
		// them.
		if (isDone && !string.IsNullOrEmpty(mEffect))
		{
			if (mSb.Length != 0)
				mSb.Append("\n\n");

			mSb.Append(mEffect);
		}
		description.text = mSb.ToString();
	}

	/// <summary>
	/// Full refresh on localization.
	/// </summary>

	protected void OnLocalize ()
	{
		mFullRefresh = true;
		Refresh();
	}

	/// <summary>
	/// Instantiate a preview of what the specified research might end up unlocking.
	/// </summary>

	protected void AddPreview (string prefabName, Technology tech)
	{
		// Each preview is a grid child, and its missing tech is computed for the player's faction
		// relative to this node's tech.
		var go = NGUITools.AddChild(grid.gameObject, previewPrefab);
		var item = go.GetComponent<UIPrefabItem>();
		item.prefabName = prefabName;
		item.missingTech = Technology.Get(new InventoryItem(prefabName), GameFaction.mine, tech);
	}
}
