/*
 * Shows one buff or skill in the buff bar, checking buff before skill for the tooltip, countdown
 * and sprite. The bar calls OnUpdate each frame and Refresh whenever it matches this icon.
 */
using UnityEngine;
using TNet;

/// <summary>
/// Buff icon used within the buff bar.
/// </summary>

public class UIBuffIcon : MonoBehaviour
{
	public Buff buff;
	public Skill skill;
	public UISprite sprite;
	public UILabel cooldown;

	/// <summary>
	/// The bar clears this flag before each rebuild and sets it again on matched icons; icons still
	/// false are destroyed.
	/// </summary>
	[System.NonSerialized] internal bool isUsed = true;

	int mLastCD = -1;

	void OnTooltip (bool show)
	{
		if (show && buff != null)
		{
			UIGameTooltip.Show(buff.visibleName, buff.tooltipText);
		}
		else if (show && skill != null)
		{
			UIGameTooltip.Show(skill.visibleName, skill.tooltipText);
		}
		else
		{
			UIGameTooltip.Hide();
		}
	}

	/// <summary>
	/// See if the cooldown text needs changing.
	/// </summary>

	public void OnUpdate ()
	{
		long val = 0;

		if (buff != null)
		{
			val = buff.expiration;
		}
		else if (skill != null)
		{
			val = skill.record.expire;
		}

		// Zero expiration yields -1 (no countdown); otherwise a remaining 4600 rounds to 5.
		int cd = (val != 0) ? MathD.RoundToInt((val - TNManager.serverTime) * 0.001) : -1;

		// Skips label updates while the rounded value is unchanged.
		if (mLastCD == cd) return;

		mLastCD = cd;

		// Hides the label for no countdown and for already-passed expirations.
		if (cd < 0)
		{
			cooldown.alpha = 0f;
		}
		else
		{
			cooldown.alpha = 1f;
			cooldown.text = cd + " (T)";
		}
	}

	/// <summary>
	/// Refresh the icon's sprite.
	/// </summary>

	public void Refresh ()
	{
		if (buff != null)
		{
			string s = buff.Get<string>("sprite");
			if (s != null) sprite.spriteName = s;
		}
		else if (skill != null)
		{
			string s = skill.Get<string>("sprite");
			if (s != null) sprite.spriteName = s;
		}
	}
}
