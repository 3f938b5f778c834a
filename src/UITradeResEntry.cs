/*
 * Shows a trade agreement's target name and current flow percentage on label0, refreshing once a
 * second through Unity's Invoke scheduling. StartPeriodicUpdates stores the outpost and agreement,
 * draws once at once, then repeats; PeriodicUpdate stops the repeat once any needed reference is
 * missing.
 */
using UnityEngine;

/// <summary>
/// Outpost resource entry displayed within the UI.
/// </summary>
public class UITradeResEntry : MonoBehaviour
{
	public UILabel		label0;
	public UILabel		label1;
	public UILabel		label2;
	public UIInput		input;
	public UIButton		accept;
	public UIButton		decline;
	public UIButton		edit;
	public UIPopupList	list;

	[System.NonSerialized] public CompoundRecord rec;

	FactionOutpost mSource;
	TradeAgreement mAgreement;
	UIHoverTooltip mHT;

	/// <summary>
	/// Periodically update the label.
	/// </summary>

	public void StartPeriodicUpdates (FactionOutpost source, TradeAgreement agreement)
	{
		if (agreement != null)
		{
			mSource = source;
			mAgreement = agreement;

			if (label0 != null)
			{
				mHT = label0.GetComponent<UIHoverTooltip>();
				PeriodicUpdate();
				// Cancelling first keeps repeated calls from stacking several one-second
				// schedules.
				CancelInvoke("PeriodicUpdate");
				InvokeRepeating("PeriodicUpdate", 1f, 1f);
			}
		}
		else CancelInvoke("PeriodicUpdate");
	}

	/// <summary>
	/// Every second update the flow rate text.
	/// </summary>

	protected void PeriodicUpdate ()
	{
		// If the agreement loses its target, the repeat is cancelled and the label keeps its last
		// text.
		if (mSource != null && mAgreement != null && mAgreement.target != null)
		{
			// Rate is a fraction: 0.42 prints as "42%" and takes the orange band below.
			double rate = mAgreement.CalculateCurrentFlowPercent(mSource, 1.0);
			string text = (rate * 100.0).ToString("N0") + "%";

			// Below full flow the color is chosen by band: under 0.1 red, under 0.5 orange,
			// otherwise yellow.
			if (rate < 1.0)
			{
				if (rate < 0.1)
				{
					label0.text = mAgreement.target.name + " [aaaaaa]-[-] [c][ff0000]" + text + " (!)";
				}
				else if (rate < 0.5)
				{
					label0.text = mAgreement.target.name + " [aaaaaa]-[-] [c][ff6600]" + text + " (!)";
				}
				else
				{
					label0.text = mAgreement.target.name + " [aaaaaa]-[-] [c][ffbb00]" + text + " (!)";
				}

				if (mHT != null)
				{
					// This text is already localized and formatted with the percentage, while the
					// full-flow branch passes raw keys instead.
					mHT.isLocalized = false;
					mHT.title = Localization.Get("TradeH Title");
					mHT.text = Localization.Format("TradeH B", GameTools.HighlightText(text));
				}
			}
			else
			{
				label0.text = mAgreement.target.name + " [aaaaaa]- " + text;

				if (mHT != null)
				{
					mHT.isLocalized = true;
					mHT.title = "TradeH Title";
					mHT.text = "TradeH A";
				}
			}
		}
		else CancelInvoke("PeriodicUpdate");
	}
}
