using UnityEngine;

/// <summary>
/// Convenience script turning a label into an automatically updated version number.
/// Requires a UILabel component on the same object.
/// </summary>

[RequireComponent(typeof(UILabel))]
public class UIVersion : MonoBehaviour
{
	void Start ()
	{
		UILabel lbl = GetComponent<UILabel>();
		// The version is written once on Start and is not refreshed afterwards.
		lbl.text = Game.FormatVersion(Game.version, false);
	}
}
