using UnityEngine;
using TNet;

/// <summary>
/// Trade timer notification.
/// </summary>
public class UITradeTimer : MonoBehaviour
{
	public GameObject root;
	public UILabel label;
	public UITweener tween;

	/// <summary>
	/// If this object is assigned, clicking on it will cancel the current trade operation.
	/// </summary>

	public GameObject clickable;

	bool mTimerShown = false;

	/// <summary>
	/// Start things off.
	/// </summary>

	void Start ()
	{
		root.SetActive(false);
		InvokeRepeating("PeriodicUpdate", 1f, 1f);
	}

	/// <summary>
	/// Update each second if there is a trade in progress.
	/// </summary>

	[DoNotObfuscate]
	void PeriodicUpdate ()
	{
		if (!TradeRoute.End())
		{
			// Elapsed time is kept in milliseconds; 65400 becomes 65 seconds.
			long elapsed = TradeRoute.elapsedTime / 1000L;

			// Showing the timer and wiring the hover and click handlers happens only once per
			// trade; later ticks just refresh the label.
			if (!mTimerShown)
			{
				mTimerShown = true;
				if (root != null) root.SetActive(true);

				if (tween != null)
				{
					// Clears any hide callback left by the previous reverse play so the root is
					// not deactivated while fading in.
					tween.onFinished.Clear();
					tween.PlayForward();
				}

				if (clickable != null)
				{
					UIEventListener ev = UIEventListener.Get(clickable);
					// Clears earlier handlers so repeated trades do not add duplicate tooltip or
					// click callbacks.
					ev.Clear();

					ev.onTooltip = delegate(GameObject go, bool show)
					{
						if (show)
						{
							UIGameTooltip.Show(
								Localization.Get("trade6"),
								Localization.Format("trade9", GameTools.HighlightText(TradeRoute.sourceOutpostName)));
						}
						else UIGameTooltip.Hide();
					};

					ev.onClick = delegate(GameObject go)
					{
						UIDialogWindow.Show(
							Localization.Get("trade7"),
							Localization.Get("trade10"),
							TradeRoute.Cancel);
					};
				}
			}
			label.text = GameTools.FormatTime((int)elapsed);
		}
		else if (mTimerShown)
		{
			mTimerShown = false;

			if (tween != null)
			{
				// The root is hidden only after the fade-out finishes; without a tween it is
				// hidden at once.
				if (root != null) tween.SetOnFinished(delegate() { root.SetActive(false); });
				tween.PlayReverse();
			}
			else if (root != null) root.SetActive(false);
		}
	}
}
