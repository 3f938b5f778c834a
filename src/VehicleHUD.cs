using UnityEngine;
using TNet;

/// <summary>
/// Head Up Display for vehicles.
/// </summary>

public class VehicleHUD : MonoBehaviour
{
	/// <summary>
	/// Prefab to instantiate when the HUD gets created.
	/// </summary>

	public GameObject apPrefab;

	/// <summary>
	/// Texture that will be colorized by damage.
	/// </summary>

	public UITexture foreground;

	/// <summary>
	/// Background texture that will be more faded.
	/// </summary>

	public UITexture background;

	/// <summary>
	/// Label that floats above the vehicle.
	/// </summary>

	public UILabel label;

	/// <summary>
	/// Root of the power-related objects.
	/// </summary>

	public UIWidget powerRoot;

	/// <summary>
	/// Power slider.
	/// </summary>

	public UIProgressBar powerSlider;

	/// <summary>
	/// Root of the shield-related objects.
	/// </summary>

	public UIWidget shieldsRoot;

	/// <summary>
	/// Shield slider.
	/// </summary>

	public UIProgressBar shieldSlider;

	/// <summary>
	/// Root of the altitude-related objects.
	/// </summary>

	public UIWidget altitudeRoot;

	/// <summary>
	/// Altitude slider.
	/// </summary>

	public UIProgressBar altitudeSlider;

	/// <summary>
	/// Label used to display the speed.
	/// </summary>

	public UILabel speedLabel;

	/// <summary>
	/// Assigned by VehicleHUDRoot right after instantiation, before Start runs; left null, the HUD
	/// only hides the speed label and stays inert.
	/// </summary>
	[System.NonSerialized] public ControllableEntity vehicle;

	bool mPowerVisible = false;
	bool mShieldsVisible = false;
	bool mAltitudeVisible = false;
	AirVehicle mAirVehicle;

	TNet.List<VehicleHUDAP> mAPs = new TNet.List<VehicleHUDAP>();

	void Start ()
	{
		speedLabel.alpha = 0f;
		if (vehicle == null) return;
		TweenScale ts = GetComponent<TweenScale>();
		if (ts != null) ts.value = ts.from;
		label.enabled = false;
		var tex = vehicle.hudTexture;
		if (tex == null) tex = ResourceLoader.LoadTexture("Interface/" + vehicle.prefab.Replace("Vehicles/", "Interface/"));
		foreground.mainTexture = tex;
		background.mainTexture = tex;
		var trans = vehicle.trans;
		var bounds = GameTools.GetLocalBounds(vehicle);
		var gameObject = this.gameObject;
		float sx = foreground.width * 0.5f;
		float sy = foreground.height * 0.5f;
		var fgCenter = foreground.localCenter;
		var size = bounds.extents;

		// A vehicle with empty bounds would divide by zero below, so unit extents are used
		// instead.
		if (size.sqrMagnitude == 0f) size = Vector3.one;
		var bcenter = bounds.center;
		var points = vehicle.attachmentPoints;
		var mat = vehicle.trans.worldToLocalMatrix;
		mAirVehicle = vehicle.GetComponent<AirVehicle>();

		for (int i = 0, imax = points.Length; i < imax; ++i)
		{
			var ap = points[i];
			if (!ap.isExternal) continue;

			// Local position relative to the center of the bounds
			var lp = mat.MultiplyPoint3x4(ap.transform.position);
			// Both axes are divided by the Z extent so the vehicle's length sets the scale and the
			// icon keeps its aspect ratio; a point at the front edge maps to 1, which is half the
			// texture height from its center.
			float x = (lp.x - bcenter.x) / size.z;
			float z = (lp.z - bcenter.z) / size.z;

			// Create a clickable point above this point
			var button = NGUITools.AddChild(gameObject, apPrefab);
			var ux = button.GetComponent<VehicleHUDAP>();

			// Rounded to whole pixels so the spots don't render blurred between texels.
			ux.transform.localPosition = new Vector3(Mathf.Round(fgCenter.x + x * sx), Mathf.Round(fgCenter.y + z * sy), 0f);
			ux.attachmentPoint = ap;
			ux.isVisible = false;
			// Spots start hidden and are only shown by Update once their part can be toggled.
			ux.gameObject.SetActive(false);
			mAPs.Add(ux);
		}

		if (powerRoot != null) powerRoot.alpha = 0f;
		if (shieldsRoot != null) shieldsRoot.alpha = 0f;
		if (altitudeRoot != null) altitudeRoot.alpha = 0f;
		// Run one Update now so the bars and spots are correct on the first frame instead of a
		// frame late.
		Update();
		// Checked once a second rather than every frame; the repeat is cancelled once the unlock
		// call returns true.
		InvokeRepeating("AC46", 1f, 1f);
	}

	[DoNotObfuscate]
	void AC46 ()
	{
		var veh = vehicle;
		if (veh == null) return;
		if (veh is Vehicle && (veh as Vehicle).forwardVelocity > 14f) if (Game.UnlockAchievement("ac46"))
				CancelInvoke("AC46");
	}

	void Update ()
	{
		var veh = vehicle;
		if (veh == null) return;
		if (veh is Vehicle)
		{
			speedLabel.alpha = 1f;
			// Forward velocity times ten, with no decimals: 14.3 shows as "143".
			speedLabel.text = ((veh as Vehicle).forwardVelocity * 10f).ToString("N0");
		}
		else speedLabel.alpha = 0f;
		float c = veh.condition;
		float p = veh.powerPercent;
		float s = veh.shieldPercent;
		float a = (mAirVehicle == null) ? 0f : mAirVehicle.liftForce;

		// Update the attachment point ux
		if (mAPs != null)
		{
			VehicleAttachmentPoint hoverAP = null;

			for (int i = 0; i < mAPs.size; ++i)
			{
				var ux = mAPs[i];
				var ap = ux.attachmentPoint;

				if (ap != null && ap.functionalPart != null && ap.canBeToggled)
				{
					if (!ux.isVisible)
					{
						ux.isVisible = true;
						ux.gameObject.SetActive(true);
					}
					ux.OnUpdate();
				}
				else if (ux.isVisible)
				{
					ux.isVisible = false;
					ux.gameObject.SetActive(false);
				}

				// Any spot under the cursor is checked, including hidden ones; the last match in
				// the list wins.
				if (UICamera.hoveredObject == ux.gameObject)
					hoverAP = ux.attachmentPoint;
			}

			if (hoverAP != null) UpdateHoverText(hoverAP);
			else label.enabled = false;
		}

		// Update the health bar
		foreground.fillAmount = c;
		// The background fills the remainder, so at condition 0.7 the foreground shows 70% and the
		// background 30%.
		background.fillAmount = 1f - c;

		// Update power
		if (powerSlider != null) powerSlider.value = Mathf.Clamp01(p);
		if (shieldSlider != null) shieldSlider.value = Mathf.Clamp01(s);
		// Lift moves toward its target at no more than half the bar per second, so it glides
		// instead of jumping.
		if (altitudeSlider != null) altitudeSlider.value = Mathf.MoveTowards(
			altitudeSlider.value, Mathf.Clamp01(a), Time.deltaTime * 0.5f);

		// Update the power visibility
		if (powerRoot != null)
		{
			// Power shows only while it is in [0, 0.95); a negative value keeps it hidden, which
			// likely marks a vehicle without power.
			if (p < 0.95f && p >= 0f)
			{
				// The flag makes each fade start only once per change, not on every frame.
				if (!mPowerVisible)
				{
					mPowerVisible = true;
					TweenAlpha.Begin(powerRoot.gameObject, 0.15f, 1f);
				}
			}
			else if (mPowerVisible)
			{
				mPowerVisible = false;
				TweenAlpha.Begin(powerRoot.gameObject, 0.15f, 0f);
			}
		}

		// Update the shields visibility
		if (shieldsRoot != null)
		{
			// Shields show whenever they are below full, but stay hidden for negative values.
			if (s < 1f && s >= 0f)
			{
				if (!mShieldsVisible)
				{
					mShieldsVisible = true;
					TweenAlpha.Begin(shieldsRoot.gameObject, 0.15f, 1f);
				}
			}
			else if (mShieldsVisible)
			{
				mShieldsVisible = false;
				TweenAlpha.Begin(shieldsRoot.gameObject, 0.15f, 0f);
			}
		}

		// Update the altitude visibility
		if (altitudeRoot != null && mAirVehicle != null)
		{
			// Lift is only shown for air vehicles and only while it is above zero.
			if (a > 0f)
			{
				if (!mAltitudeVisible)
				{
					mAltitudeVisible = true;
					TweenAlpha.Begin(altitudeRoot.gameObject, 0.15f, 1f);
				}
			}
			else if (mAltitudeVisible)
			{
				mAltitudeVisible = false;
				TweenAlpha.Begin(altitudeRoot.gameObject, 0.15f, 0f);
			}
		}
	}

	void UpdateHoverText (VehicleAttachmentPoint ap)
	{
		var fp = ap.functionalPart;

		if (fp != null)
		{
			var bay = fp as HangarBay;

			// A bay holding a vehicle shows the stored vehicle's name rather than the bay's own
			// name.
			if (bay != null && bay.storedVehicle != null)
			{
				label.text = bay.storedVehicle.localizedName;
				label.enabled = true;
			}
			else
			{
				string text = fp.localizedName;

				// The owner's name is appended only when another player owns the part.
				if (fp.player != null && fp.player != TNManager.player)
					text += "\n[i]" + fp.player.name + "[/i]";

				if (fp.isActiveAndEnabled && !fp.isActive)
					text += " [i](" + Localization.Get("Inactive") + ")[/i]";

				label.text = text;
				label.enabled = true;
			}
		}
		else
		{
			label.text = ap.localizedName;
			label.enabled = true;
		}
	}
}
