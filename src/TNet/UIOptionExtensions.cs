/*
 * Extension methods let any GameObject or MonoBehaviour open UIOptionsWindow, passing along an
 * optional title and category.
 */
using UnityEngine;

namespace TNet
{
	/// <summary>
	/// Convenience class that shows the options menu.
	/// </summary>

	static public class UIOptionExtensions
	{
		static public void ShowOptions (this GameObject go, string category = null) { UIOptionsWindow.Show(go, category); }

		static public void ShowOptions (this GameObject go, string title, string category = null) { UIOptionsWindow.Show(title, go, category); }

		static public void ShowOptions (this MonoBehaviour mb, string title, string category = null)
		{ UIOptionsWindow.Show(title, mb, category); }
	}
}
