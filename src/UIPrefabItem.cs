/*
 * Shows a prefab's thumbnail, spins it while the pointer hovers, and builds its tooltip. Start
 * looks up the prefab by prefabName and assigns its thumbnail, rendering one first if none exists.
 * If the lookup fails, the texture and this component are switched off. OnHover sets the flag that
 * Update reads to advance or unwind the preview rotation, and subscribes to mouse moves so the
 * tooltip follows the pointer. The static ShowTooltip builds title and text from faction-object or
 * vehicle-part data, a missing-technology notice, or crafting costs, and list items reuse it.
 */
using System.Text;
using UnityEngine;

/// <summary>
/// All visual components of a prefab list.
/// </summary>

public class UIPrefabItem : MonoBehaviour
{
	public UITexture texture;
	public UISprite lockIcon;
	public string prefabName;
	public int depthAdjustment = 0;

	[System.NonSerialized] public Technology missingTech;
	[System.NonSerialized] protected PrefabManager.Prefab mPrefab;
	[System.NonSerialized] protected bool mIsHovering = false;
	[System.NonSerialized] protected float mRotation = 0f;

	/// <summary>
	/// Find the requested prefab.
	/// </summary>

	protected void Start ()
	{
		 mPrefab = PrefabManager.Get(prefabName, true, false);

		if (mPrefab != null)
		{
			if (lockIcon != null) lockIcon.enabled = (missingTech != null);
			// Thumbnails are rendered on first use, at rotation 0.
			if (mPrefab.thumbnail == null) PrefabManager.UpdatePreview(mPrefab, 0f);
			texture.mainTexture = mPrefab.thumbnail;
		}
		else
		{
			Debug.LogWarning("Unable to find prefab '" + prefabName + "'");
			texture.enabled = false;
			enabled = false;
		}
	}

	/// <summary>
	/// Hover is hover. Needed so that dragging OnHover(false) calls don't desync the depth.
	/// </summary>

	protected void OnHover (bool isOver)
	{
		// Acting only on a change keeps the depth adjustments paired and the mouse handler
		// subscribed at most once. Without it, a repeated OnHover(false) during a drag would
		// subtract depthAdjustment twice.
		if (mIsHovering != isOver)
		{
			mIsHovering = isOver;

			if (isOver)
			{
				if (depthAdjustment != 0 && texture)
					texture.depth += depthAdjustment;

				UICamera.tooltipObject = gameObject;
				UICamera.onMouseMove += OnMove;
			}
			else
			{
				UICamera.onMouseMove -= OnMove;

				if (depthAdjustment != 0 && texture)
					texture.depth -= depthAdjustment;
			}
		}
	}

	/// <summary>
	/// Ensure that we don't have the hover status.
	/// </summary>

	protected void OnEnable () { OnHover(false); }

	/// <summary>
	/// Drop the hover status so the mouse-move handler and depth are released.
	/// </summary>

	protected void OnDisable () { OnHover(false); }

	/// <summary>
	/// Update the position of the tooltip.
	/// </summary>

	protected void OnMove (Vector2 delta) { UIGameTooltip.Reposition(); }

	/// <summary>
	/// Rotate the thumbnail over time.
	/// </summary>

	protected void Update ()
	{
		if (mIsHovering)
		{
			// Spins at 60 degrees per second. mRotation is not wrapped while hovering, only when
			// it eases back.
			PrefabManager.UpdatePreview(mPrefab, (mRotation += Time.deltaTime * 60f));
		}
		else if (mRotation != 0f)
		{
			// Repeat wraps the angle into [0, 360). MoveTowardsAngle then turns it toward 0 the
			// short way at 360 degrees per second; e.g. 300 with a 0.1 s frame becomes 336.
			mRotation = Mathf.MoveTowardsAngle(Mathf.Repeat(mRotation, 360f), 0f, Time.deltaTime * 360f);
			// Values a hair from 0 or 360 are the same angle, so they snap to 0 and the preview
			// stops being re-rendered.
			if (mRotation < 0.001f || mRotation > 359.999f) mRotation = 0f;
			PrefabManager.UpdatePreview(mPrefab, mRotation);
		}
	}

	/// <summary>
	/// Tooltip callback. If the prefab lookup failed, it only hides the tooltip.
	/// </summary>
	protected void OnTooltip (bool show)
	{
		if (show && mPrefab != null)
		{
			ShowTooltip(mPrefab, missingTech);
		}
		else UIGameTooltip.Hide();
	}

	/// <summary>
	/// A null prefab, or one without a GameObject, hides the tooltip instead.
	/// </summary>
	static public void ShowTooltip (PrefabManager.Prefab prefab, Technology missingTech = null)
	{
		GameObject test = (prefab != null) ? prefab.prefab : null;

		if (test != null)
		{
			string title = null;
			string text = null;

			FactionObject fo = test.GetComponent<FactionObject>();
			VehiclePart vp = test.GetComponent<VehiclePart>();

			// If this object has no faction-specific modifications, return the object name
			if (fo == null && vp == null)
			{
				title = prefab.name.ToUpper();
			}
			else
			{
				StringBuilder sb = new StringBuilder();

				if (fo != null)
				{
					title = fo.tooltipTitle;
					fo.FillTooltipText(sb);
				}
				else if (vp != null)
				{
					title = vp.tooltipTitle;
					vp.FillTooltipText(sb);
				}

				// A missing technology adds an orange italic notice after a blank line. A vehicle
				// requirement takes precedence over an item requirement, and both report the
				// required quality tier; otherwise the technology's own name is given.
				if (missingTech != null)
				{
					GameTools.EndLine(sb);
					GameTools.EndLine(sb);
					sb.Append("[i][c][ff9900]");

					if (!string.IsNullOrEmpty(missingTech.vehicleReq))
					{
						GameTools.AppendLocalizedFormat(sb, "MissingTechInfo",
							Localization.Get(missingTech.vehicleReq, true),
							InventoryItem.GetQualityString(missingTech.itemTier, true));
					}
					else if (!string.IsNullOrEmpty(missingTech.itemReq))
					{
						GameTools.AppendLocalizedFormat(sb, "MissingTechInfo",
							Localization.Get(missingTech.itemReq, true),
							InventoryItem.GetQualityString(missingTech.itemTier, true));
					}
					else GameTools.AppendLocalizedFormat(sb, "MissingTech", missingTech.localizedName);

					sb.Append("[-][/c][/i]");
				}

				text = sb.ToString();
			}

			// List required resources to make this object
			if (missingTech == null)
			{
				// Costs are listed only when nothing is missing. Controllable entities list their
				// computed resource cost; other objects list their CraftingRequirement under one
				// of three captions, chosen by whether the object can change height or is a road
				// end point.
				ControllableEntity ce = fo as ControllableEntity;

				if (ce != null)
				{
					var records = ce.CalculateResourceCost(true);

					if (records != null && records.size > 0)
					{
						if (!string.IsNullOrEmpty(text)) text += "\n\n";
						text += GameTools.HighlightText("[i]" + Localization.Get("craftingRequirements", true) + ":[/i]\n");
						text += CraftingRequirement.ToString(records);
					}
				}
				else
				{
					CraftingRequirement cr = test.GetComponent<CraftingRequirement>();

					if (cr != null && cr.resources != null && cr.resources.Length > 0)
					{
						if (!string.IsNullOrEmpty(text)) text += "\n\n";

						PlaceableObject po = test.GetComponent<PlaceableObject>();

						if (po != null && po.canChangeHeight)
						{
							text += GameTools.HighlightText("[i]" + Localization.Get("craftingReq2", true) + ":[/i]\n") + cr.ToString();
						}
						else if (test.GetComponent<RoadEndPoint>() != null)
						{
							text += GameTools.HighlightText("[i]" + Localization.Get("craftingReq3", true) + ":[/i]\n") + cr.ToString();
						}
						else
						{
							text += GameTools.HighlightText("[i]" + Localization.Get("craftingRequirements", true) + ":[/i]\n") + cr.ToString();
						}
					}
				}
			}

			UIGameTooltip.Show(title, text);

			// During the tutorial quest, showing the tooltip whose upper-cased title matches the
			// localized Science Lab name calls Advance with 9.
			QuestTutorial quest = Game.GetQuest<QuestTutorial>();

			if (quest != null)
			{
				if (title == Localization.Get("Science Lab 00", true).ToUpper())
				{
					quest.Advance(9);
				}
			}
		}
		else UIGameTooltip.Hide();
	}
}
