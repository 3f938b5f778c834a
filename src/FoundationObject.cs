/*
 * Single-block foundation whose height the player can raise or lower in steps, rebuilding its
 * mesh, a solid collider and an inner trigger from its bounds. Raising and lowering share checks:
 * in creative mode they call Validate("creative", true) on the TNet client. Otherwise any
 * overlapping object or a failed outpost build timer stops the change. With a crafting
 * requirement, each raise costs a third of it. Rebuild also sets the outpost's base HP from the
 * bounds volume.
 */
using UnityEngine;
using TNet;

/// <summary>
/// Foundation block: single-piece.
/// </summary>

public class FoundationObject : PlaceableObject
{
	[Header("Foundation Object")]
	public MeshFilter filter;
	public MeshRenderer ren;
	public BoxCollider boxCollider;
	public BoxCollider boxTrigger;
	[Tooltip("UV rotation for the side UVs")]
	public FoundationGeometry.UVRotation rotateSideUVs;

	public Vector4 topUV = new Vector4(0, 0, 1, 1);
	public Vector4 sideUV = new Vector4(0, 0, 1, 1);

	Mesh mMesh;

	public override bool canChangeHeight { get { return true; } }

	[GameOption(10, true)]
	[Validator("canRaiseByOne")]
	public void RaiseByOne ()
	{
		if (GameOptions.creativeMode)
		{
			TNManager.client.Validate("creative", true);
		}
		else
		{
			// A collider found in the volume stops the change and shows its name in the status bar
			// for 3 seconds.
			var col = OverlapVolume(0.5f);

			if (col != null)
			{
				UIStatusBar.Show(Localization.Format("DismantleBlock1", col.name), 3f);
				return;
			}

			var oo = GetComponent<OutpostObject>();

			if (oo != null && oo.outpost != null && !oo.outpost.CheckBuildTimer())
				return;
		}

		var req = GetComponent<CraftingRequirement>();

		// Without a requirement the block rises by a fixed 0.5 rather than heightInterval.
		if (req == null)
		{
			SetHeight(height + 0.5f);
		}
		else
		{
			// Checks that a third of the requirement is available before spending it; if not,
			// nothing changes.
			if (req.CheckRequiredResources(1.0 / 3.0, 1, 1, true))
			{
				req.ConsumeResources(1f / 3f);
				SetHeight(height + heightInterval);
			}
		}
	}

	[DoNotObfuscate] protected bool canRaiseByOne
	{
		get
		{
			var fo = GetComponent<FactionObject>();
			if (fo != null && fo.faction != null && fo.faction != GameFaction.mine) return false;
			if (ControllableEntity.mine != null && !ControllableEntity.mine.canCurrentlyBuild) return false;

			// Must not be too high up
			var cameraPos = trans.position;
			// The top after one more step must stay within 10 above the ground, with negative
			// ground treated as 0. Example: base y 3, height 8, interval 0.5 and ground 2 give 3 +
			// 8 + 0.5 - 2 = 9.5, so the raise is allowed.
			float h = cameraPos.y + height + heightInterval;
			float gr = Mathf.Max(0f, ProceduralTerrain.SampleHeight(cameraPos.x, cameraPos.z));
			if (h - gr > 10f) return false;

			// Height is also capped below heightAdjustment.y + 1.5.
			return isCloseToPlayer && isInteractable && height < heightAdjustment.y + 1.5f;
		}
	}

	[GameOption(11, true)]
	[Validator("canLowerByOne")]
	public void LowerByOne ()
	{
		if (GameOptions.creativeMode)
		{
			TNManager.client.Validate("creative", true);
		}
		else
		{
			var col = OverlapVolume(0.5f);

			if (col != null)
			{
				UIStatusBar.Show(Localization.Format("DismantleBlock1", col.name), 3f);
				return;
			}

			var oo = GetComponent<OutpostObject>();

			if (oo != null && oo.outpost != null && !oo.outpost.CheckBuildTimer())
				return;
		}

		SetHeight(height - heightInterval);
	}

	[DoNotObfuscate] protected bool canLowerByOne
	{
		get
		{
			var fo = GetComponent<FactionObject>();
			if (fo != null && fo.faction != null && fo.faction != GameFaction.mine) return false;
			if (ControllableEntity.mine != null && !ControllableEntity.mine.canCurrentlyBuild) return false;
			// Blocks that must stay above water can't lower their top below 0.9, and height must
			// exceed 0.5 to lower at all.
			if (mustBeAboveWater && trans.position.y + height - heightInterval < 0.9f) return false;
			return isCloseToPlayer && isInteractable && height > 0.5f;
		}
	}

	[ContextMenu("Rebuild")]
	public override void Rebuild ()
	{
		Vector3 bounds = boundsSize;
		Vector3 center = boundsCenter;

		// Each axis is clamped to 0.01 so the mesh and colliders never get a zero or negative
		// size.
		bounds.x = Mathf.Max(0.01f, bounds.x);
		bounds.y = Mathf.Max(0.01f, bounds.y);
		bounds.z = Mathf.Max(0.01f, bounds.z);

		// Mesh uses half-extents on X and Z and the current height.
		mMesh = FoundationGeometry.Get(bounds.x * 0.5f, height, bounds.z * 0.5f, topUV, sideUV, rotateSideUVs);

		if (filter != null)
		{
			var go = filter.gameObject;
			go.transform.localPosition = new Vector3(center.x, 0f, center.z);
			filter.sharedMesh = mMesh;
		}
		else Debug.LogError("Forgot to add the Mesh Filter", this);

		AddColliders(bounds, center);

		// Modify the base HP based on the bounds
		var oo = GetComponent<OutpostObject>();
		if (oo != null && oo.trans != null)
			oo.baseHP = MathD.Max(150d, bounds.x * bounds.y * bounds.z * 150d);

		MarkAsChanged();
		base.Rebuild();
	}

	[ContextMenu("Add colliders")]
	public void AddColliders ()
	{
		Vector3 bounds = boundsSize;
		Vector3 center = boundsCenter;
		bounds.x = Mathf.Max(0.01f, bounds.x);
		bounds.y = Mathf.Max(0.01f, bounds.y);
		bounds.z = Mathf.Max(0.01f, bounds.z);
		AddColliders(bounds, center);
	}

	void AddColliders (Vector3 bounds, Vector3 center)
	{
		if (boxCollider == null)
		{
			// Colliders are created as children on first use and resized on every later call.
			boxCollider = NGUITools.AddChild<BoxCollider>(go);
			boxCollider.name = "Collider";
		}
		boxCollider.center = center;
		boxCollider.size = bounds;

		if (boxTrigger == null)
		{
			boxTrigger = NGUITools.AddChild<BoxCollider>(go);
			boxTrigger.name = "Trigger";
			boxTrigger.enabled = false;
			boxTrigger.isTrigger = true;
		}
		boxTrigger.center = center;
		// The trigger shares the centre but is 0.2 smaller per axis (minimum 0.01), so size 2
		// becomes 1.8 and it sits inside the solid collider.
		boxTrigger.size = new Vector3(Mathf.Max(0.01f, bounds.x - 0.2f), Mathf.Max(0.01f, bounds.y - 0.2f), Mathf.Max(0.01f, bounds.z - 0.2f));
	}
}
