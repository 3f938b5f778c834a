/*
 * Each second, after a one-second delay, shows the planetary cycle's date as month, day, hours and
 * minutes.
 */
using UnityEngine;

public class UITimeOfDay : MonoBehaviour
{
	UILabel mLabel;

	void Start ()
	{
		mLabel = GetComponent<UILabel>();
		mLabel.text = string.Empty;
		InvokeRepeating("PeriodicUpdate", 1f, 1f);
	}

	[TNet.DoNotObfuscate]
	void PeriodicUpdate ()
	{
		if (mLabel != null)
		{
			mLabel.text = PlanetaryCycle.date.ToString("MMM dd, HH:mm");
		}
	}
}
