using UnityEngine;

/// <summary>
/// Attachment point clickable spot on the HUD.
/// </summary>

public class VehicleHUDAP : MonoBehaviour
{
	/// <summary>
	/// Unique identifier of the AP.
	/// </summary>

	public string uniqueID;

	/// <summary>
	/// Sprite indicator that fills up when something is turned on.
	/// </summary>

	public UISprite indicator;

	[System.NonSerialized] internal VehicleAttachmentPoint attachmentPoint;

	protected float mAlpha = 0f;
	/// <summary>
	/// Starts true so a spot placed with no VehicleHUD still counts as visible; the HUD sets it
	/// false as soon as it creates one.
	/// </summary>
	[System.NonSerialized] internal bool isVisible = true;

	/// <summary>
	/// Reset on every enable so a spot that reappears animates its indicator up from empty.
	/// </summary>
	protected void OnEnable ()
	{
		indicator.fillAmount = 0f;
		mAlpha = 0f;
	}

	public void OnUpdate ()
	{
		float goal = (attachmentPoint != null && attachmentPoint.functionalPart != null &&
			attachmentPoint.functionalPart.isActive) ? 1f : 0f;

		if (mAlpha != goal)
		{
			// Reaches the goal in 1/8 of a second; the indicator scales from half size to full as
			// it fills.
			mAlpha = Mathf.MoveTowards(mAlpha, goal, Time.deltaTime * 8f);
			indicator.fillAmount = mAlpha;
			indicator.transform.localScale = Vector3.Lerp(new Vector3(0.5f, 0.5f, 0.5f), Vector3.one, mAlpha);
		}
	}

	protected void OnClick ()
	{
		if (attachmentPoint != null && attachmentPoint.functionalPart != null)
			attachmentPoint.functionalPart.OnClick();
	}
}
