using UnityEngine;

/// <summary>
/// Convenience class that points to the color picker dialog.
/// </summary>

public class ShowColorPicker : MonoBehaviour
{
	ColorPicker dialog;

	void Start ()
	{
		// Requires a ColorPicker in the scene; without one the next lines fail.
		dialog = FindObjectOfType<ColorPicker>();

		UIWindowButton wb = NGUITools.AddMissingComponent<UIWindowButton>(gameObject);
		wb.window = dialog.rootPanel;
		wb.action = UIWindowButton.Action.Toggle;
		// The button component does the work from here, so this helper removes itself after setup.
		Destroy(this);
	}
}
