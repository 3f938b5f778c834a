/*
 * Each second, after a one-second delay, shows Weather.temperature plus 273.15 as formatted text
 * while a WorldGenerator instance exists.
 */
using UnityEngine;

public class UITemperature : MonoBehaviour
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
		if (mLabel != null && WorldGenerator.instance != null)
		{
			mLabel.text = GameOptions.GetTemperatureText(Weather.temperature + 273.15f);
		}
	}
}
