using UnityEngine;
using TNet;

[RequireComponent(typeof(OutpostObject))]
public class RoadEndPoint : TNBehaviour, IProjector, IVariableCostObject
{
	[System.NonSerialized] static List<RoadEndPoint> mList = new List<RoadEndPoint>();

	public Projector projector;
	public Collider[] colliders;

	[System.NonSerialized] OutpostObject mObj;
	[System.NonSerialized] bool mIsDragged;
	[System.NonSerialized] float mRot;

	[HeaderAttribute("Road End Point")]
	public float width = 3f;
	public float border = 2f;

	[System.NonSerialized] bool mUseResources = true;

	public void SetColor (Color c)
	{
		projector.material.color = c;
		projector.enabled = c.a > 0.01f;
	}

	[GameOption, Clamp(-180f, 180f)]
	public float rotation
	{
		get
		{
			return mRot;
		}
		set
		{
			value = Mathf.Round(value);

			if (mRot != value)
			{
				mRot = value;
				transform.rotation = Quaternion.Euler(0f, value, 0f);

				// Update the preview
				if (!mIsDragged && RoadModifierPreview.isVisible && mList.size == 2)
				{
					UpdatePreview();
				}
			}
		}
	}

	public Vector3D truePosition { get { return FloatingOrigin.positionOffset + transform.position; } }

	public float resourceCostMultiplier
	{
		get
		{
			if (!mUseResources) return 0f;

			if (mList.size > 1)
			{
				var idx0 = mList.size - 2;
				var idx1 = mList.size - 1;

				var pos0 = mList.buffer[idx0].truePosition;
				var pos1 = mList.buffer[idx1].truePosition;
				var rot0 = mList.buffer[idx0].mRot;
				var rot1 = mList.buffer[idx1].mRot;
				var width = mList.buffer[idx0].width;
				var border = mList.buffer[idx0].border;

				if (RoadModifierPreview.IsPreviewing(pos0, pos1, rot0, rot1, width, border))
				{
					return (float)(RoadModifierPreview.length * 0.1);
				}
			}
			return 1f;
		}
	}

	/// <summary>
	/// Place a road from the two end points. The currently dragged one should not be present.
	/// </summary>

	[GameOption, Validator("isPreviewingRoad")]
	public void PlaceRoad ()
	{
		if (isPreviewingRoad)
		{
			if (RoadModifierPreview.isValid)
			{
				var pt0 = mList.buffer[mList.size - 2];
				var pt1 = mList.buffer[mList.size - 1];

				var craft = pt0.GetComponent<CraftingRequirement>();

				if (craft.CheckRequiredResources(true))
				{
					Game.UnlockAchievement("ac8");
					craft.ConsumeResources();
					GameAudio.PlayCraft();

					RoadModifierPreview.Place();

					// Remove the end points
					pt0.Delete();
					pt1.Delete();
				}
			}
			else UIStatusBar.ShowLocalizedError("InvalidRoadPlacement", 3f);
		}
	}

	[DoNotObfuscate]
	protected bool isPreviewingRoad
	{
		get
		{
			if (mList.size > 1)
			{
				var idx0 = mList.size - 2;
				var idx1 = mList.size - 1;

				var pos0 = mList.buffer[idx0].truePosition;
				var pos1 = mList.buffer[idx1].truePosition;
				var rot0 = mList.buffer[idx0].mRot;
				var rot1 = mList.buffer[idx1].mRot;
				var width = mList.buffer[idx0].width;
				var border = mList.buffer[idx0].border;

				return RoadModifierPreview.IsPreviewing(pos0, pos1, rot0, rot1, width, border);
			}
			return false;
		}
	}

	/// <summary>
	/// Remove this end point without applying any resource costs.
	/// </summary>

	[GameOption]
	public void Delete ()
	{
		mUseResources = false;
		tno.DestroySelf();
	}

	/// <summary>
	/// Update the preview to match the new endpoint position.
	/// </summary>

	static void UpdatePreview ()
	{
		if (mList.size > 1)
		{
			var idx0 = mList.size - 2;
			var idx1 = mList.size - 1;

			var pos0 = mList.buffer[idx0].truePosition;
			var pos1 = mList.buffer[idx1].truePosition;
			var rot0 = mList.buffer[idx0].mRot;
			var rot1 = mList.buffer[idx1].mRot;
			var width = mList.buffer[idx0].width;
			var border = mList.buffer[idx0].border;

			RoadModifierPreview.Show(pos0, pos1, rot0, rot1, width, border, 1f);
		}
		else RoadModifierPreview.Hide();
	}

	void OnEnable () { mObj = GetComponent<OutpostObject>(); }

	protected void OnDisable ()
	{
		if (!mIsDragged)
		{
			mList.Remove(this);
			UpdatePreview();
		}
	}

	public override void OnStart ()
	{
		base.OnStart();
		mRot = NGUIMath.WrapAngle(transform.rotation.eulerAngles.y);
		if (UIGameItemObject.draggedRoad == this)
		{
			// This end point can't be affected by the tool neither can it apply resource costs
			// since it's not being placed, and thus won't reappear in the same location as it was.
			mIsDragged = true;
			mUseResources = false;
		}
		else
		{
			var playerID = mObj.creator;

			if (playerID == 0 || playerID == MyPlayer.accountID)
			{
				mList.Add(this);
				if (mList.size > 2) mList.buffer[0].Delete();
				projector.orthographicSize = width;
				InvokeRepeating("HideUnhide", 0.5f, 0.5f);
				HideUnhide();

				// Update the preview
				UpdatePreview();
			}
			else
			{
				foreach (var coll in colliders) coll.enabled = false;
				projector.enabled = false;
			}
		}
	}

	void HideUnhide ()
	{
		// Make the endpoint visible only when near the player
		var hide = Vector3.SqrMagnitude(transform.position - FloatingOrigin.localPosition) >= 6400f;
		projector.enabled = !hide;
		foreach (var coll in colliders) coll.enabled = !hide && !coll.isTrigger;

		// Remove the player's own end points once they are far away
		var playerID = mObj.creator;

		if (playerID == 0 || playerID == MyPlayer.accountID)
		{
			var pos = transform.position;
			var org = FloatingOrigin.localPosition;

			// Float point errors make it hard to clean up endpoints far away (ie: from far portals)
			if (Vector3.SqrMagnitude(pos - org) > 14400f) Delete();
		}
	}
}
