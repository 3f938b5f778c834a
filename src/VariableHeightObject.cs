/*
 * Lets a placed structure be raised or lowered in fixed steps, swapping its meshes to the
 * collection entry that matches the new height. The can-raise and can-lower properties gate the
 * two menu options. Those options then check damage, blocking objects and the build timer through
 * CanAdjustHeight, charge or refund resources scaled by step size, and call SetHeight. Rebuild
 * maps the current height to an entry through GetData and UpdateMeshes.
 */
using UnityEngine;
using TNet;

public class VariableHeightObject : PlaceableObject
{
	[Header("Variable Height Object")]
	[Tooltip("List of all the meshes for different heights of this variable height object")]
	public GameObject meshCollection;

	/// <summary>
	/// Resolved from meshCollection on first use by GetData or UpdateMeshes.
	/// </summary>
	[HideInInspector]
	[IgnoredByTNet]
	public VariableHeightCollection collection;

	[Tooltip("Mesh filter for the renderer")]
	public MeshFilter filter;

	[Tooltip("Mesh collider for physics")]
	public MeshCollider col;

	[Tooltip("Mesh trigger for physics")]
	public MeshCollider trigger;

	[Tooltip("Optional object that will be positioned at the object's height")]
	public Transform positionAtTop;

	[Tooltip("Optional object that will be scaled on the Y to match the object's height")]
	public Transform scaleWithHeight;

	[Tooltip("Value added to the height when assigning the scale. If the final scale value goes down to or below 0, the colliders will be disabled instead.")]
	public float scaleOffset;

	[Tooltip("Grass invalidator that will be enabled when the object's height goes below the set threshold")]
	public GrassInvalidator invalidator;

	[Tooltip("The object must be of this height or below in order for the grass invalidator to be enabled")]
	public float minInvHeight = 1.5f;

	public override bool canChangeHeight { get { return true; } }

	[DoNotObfuscate]
	protected bool canRaiseByOne
	{
		get
		{
			if (heightInterval <= 0 || height >= maxHeight) return false;
			var owner = GetComponent<FactionObject>();
			if (owner != null && owner.faction != null && owner.faction != GameFaction.mine) return false;
			if (ControllableEntity.mine != null && !ControllableEntity.mine.canCurrentlyBuild) return false;

			if (isCloseToPlayer && isInteractable)
			{
				var pos = trans.position;
				float actualHeight = pos.y + height + heightInterval;
				// Refuses a raise that would put the top more than 10 units above the terrain,
				// with terrain below zero counted as zero. At y 2, height 4 and step 1 over ground
				// at 1, the top is 7 and the gap is 6, so the raise is allowed.
				if (actualHeight - Mathf.Max(0f, ProceduralTerrain.SampleHeight(pos.x, pos.z)) > 10f) return false;

				var data = GetData(height + heightInterval);
				if (data == null) return false;
				var m = data.Value.rendererMesh;
				// If the next step has the same renderer mesh as now, the step would change
				// nothing visible, so the option is reported unavailable.
				if (filter.sharedMesh == m) return false;
				return true;
			}
			return false;
		}
	}

	[DoNotObfuscate]
	protected bool canLowerByOne
	{
		get
		{
			if (heightInterval <= 0 || height <= minHeight) return false;
			var owner = GetComponent<FactionObject>();
			if (owner != null && owner.faction != null && owner.faction != GameFaction.mine) return false;
			if (ControllableEntity.mine != null && !ControllableEntity.mine.canCurrentlyBuild) return false;

			if (isCloseToPlayer && isInteractable)
			{
				if (mustBeAboveWater)
				{
					// For a structure that must stay above water, lowering is refused when its top
					// would end below 0.9.
					if (trans.position.y + height - heightInterval < 0.9f)
						return false;
				}

				var data = GetData(height - heightInterval);
				if (data == null) return false;
				var m = data.Value.rendererMesh;
				if (filter.sharedMesh == m) return false;
				return true;
			}
			return false;
		}
	}

	System.Nullable<VariableHeightCollection.Entry> GetData (float height)
	{
		if (collection == null)
		{
			if (meshCollection != null)
				collection = meshCollection.GetComponent<VariableHeightCollection>();

			if (collection == null) return null;
		}

		// The step count from minHeight is rounded to an entry index. With minHeight 1 and step
		// 0.5, height 2.4 gives 2.8, so index 3. Heights past either end of the table return null.
		float floatIndex = (height - minHeight) / heightInterval;
		int index = Mathf.RoundToInt(floatIndex);
		if (index < 0 || index >= collection.entries.Length) return null;
		return collection.entries[index];
	}

	[ContextMenu("Assign appropriate mesh")]
	void AssignAppropriateMesh () { UpdateMeshes(height); }

	public bool UpdateMeshes (float height)
	{
		if (collection == null)
		{
			if (meshCollection != null)
				collection = meshCollection.GetComponent<VariableHeightCollection>();

			if (collection == null) return false;
		}

		var data = GetData(height);
		if (data == null) return false;
		var entry = data.Value;
			
		if (filter != null)
		{
			filter.sharedMesh = entry.rendererMesh;
		}

		if (col != null)
		{
			col.sharedMesh = entry.colliderMesh;
		}

		if (trigger != null)
		{
			trigger.sharedMesh = entry.colliderMesh;
		}

		if (positionAtTop != null)
		{
			positionAtTop.localPosition = new Vector3(0f, height, 0f);
		}

		if (scaleWithHeight != null)
		{
			// A scale at or below 0.01 deactivates the object instead of applying a flat or
			// negative scale.
			float sy = height + scaleOffset;

			if (sy > 0.01f)
			{
				scaleWithHeight.localScale = new Vector3(1f, sy, 1f);
				scaleWithHeight.gameObject.SetActive(true);
			}
			else scaleWithHeight.gameObject.SetActive(false);
		}

		if (invalidator != null)
		{
			// Outside play mode the invalidator stays off, so assigning meshes from the editor
			// context menu does not switch it on.
			invalidator.enabled = (height <= minInvHeight && Application.isPlaying);
		}
		return true;
	}

	public override void OnStart ()
	{
		base.OnStart();

		if (invalidator != null)
		{
			invalidator.enabled = height <= minInvHeight;
		}
	}

	[GameOption(10, true, null)]
	[TNet.Validator("canRaiseByOne")]
	public void RaiseByOne ()
	{
		// Only allowed if the outpost isn't being attacked
		if (!CanAdjustHeight()) return;

		// Check the required resources
		var req = GetComponent<CraftingRequirement>();

		if (req != null)
		{
			var ch = ControllableEntity.mine;
			// The cost scales with the step relative to baseHeight, so a step of half the base
			// height costs half the listed resources. The check must pass before anything is
			// consumed.
			float multiplier = (heightInterval / baseHeight);
			if (!req.CheckRequiredResources(multiplier)) return;

			// Consume the required resources
			req.ConsumeResources(multiplier, 1d, 1d, false);
		}

		// Adjust the height
		SetHeight(height + heightInterval);
	}

	[GameOption(11, true, null)]
	[TNet.Validator("canLowerByOne")]
	public void LowerByOne ()
	{
		// Only allowed if the outpost isn't being attacked
		if (!CanAdjustHeight(true)) return;

		// Check the required resources
		var req = GetComponent<CraftingRequirement>();

		if (req != null)
		{
			var ch = ControllableEntity.mine;
			// The refund uses the same scaled amount that a one-step raise costs.
			float multiplier = (heightInterval / baseHeight);

			// Refund the required resources
			req.RefundResources(multiplier, 1d, false);
		}

		// Adjust the height
		SetHeight(height - heightInterval);
	}

	bool CanAdjustHeight (bool down = false)
	{
		var outpost = fo;

		// Don't allow the height to be changed while the structure has taken on damage
		if (outpost != null && outpost.condition < 1f)
		{
			UIStatusBar.ShowLocalized("repairFirst", 3f);
			return false;
		}
		// Any object that CheckAbove returns is named in the status bar and blocks the change.
		GameObject tryTopple = CheckAbove(null, false, down);

		if (tryTopple != null)
		{
			UIStatusBar.Show(Localization.Format("DismantleBlock1", tryTopple.name), 3f);
			return false;
		}

		if (outpost != null && outpost.outpost != null && !outpost.outpost.CheckBuildTimer())
			return false;
		return true;
	}

	public override void Rebuild ()
	{
		// MarkAsChanged runs only when a matching entry was found and applied.
		if (UpdateMeshes(height)) MarkAsChanged();
		base.Rebuild();
	}
}
