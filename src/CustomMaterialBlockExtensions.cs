/*
 * Attaches a CustomMaterialBlock to a renderer's object and adds or removes its prepare and render
 * delegates. The component is reused when present and enabled whenever a delegate is added.
 * Removing the last delegate disables it instead of destroying it.
 */
using UnityEngine;
using TNet;

/// <summary>
/// Set of class extensions for the CustomMaterialBlock class.
/// </summary>

static public class CustomMaterialBlockExtensions
{
	static public CustomMaterialBlock AddOnRender (this Renderer ren, CustomMaterialBlock.OnWillRenderMaterial callback, bool mayExist = true)
	{
		// With mayExist false the lookup is skipped, so a further component is always added even
		// if one is already present.
		CustomMaterialBlock script = mayExist ? ren.GetComponent<CustomMaterialBlock>() : null;

		if (script == null)
		{
			script = ren.gameObject.AddComponent<CustomMaterialBlock>();
			script.onPrepare += callback;
		}
		else
		{
			script.onPrepare += callback;
			script.enabled = true;
		}
		return script;
	}

	static public void RemoveOnRender (this Renderer ren, CustomMaterialBlock.OnWillRenderMaterial callback)
	{
		if (!ren) return;
		CustomMaterialBlock script = ren.GetComponent<CustomMaterialBlock>();

		if (script != null)
		{
			script.onPrepare -= callback;
			// Disabling here stops per-render work once no delegate of either kind remains.
			if (script.onPrepare == null && script.onRender == null) script.enabled = false;
		}
	}

	static public CustomMaterialBlock SetOnRender (this Renderer ren, CustomMaterialBlock.OnWillRenderBlock callback, bool mayExist = true)
	{
		CustomMaterialBlock script = mayExist ? ren.GetComponent<CustomMaterialBlock>() : null;

		if (script == null)
		{
			script = ren.gameObject.AddComponent<CustomMaterialBlock>();
			script.onRender = callback;
		}
		else script.onRender = callback;
		// Unlike AddOnRender this replaces any earlier render delegate, and passing null leaves
		// the component disabled.
		script.enabled = (callback != null);
		return script;
	}

	static public CustomMaterialBlock AddOnRender (this Renderer ren, CustomMaterialBlock.OnWillRenderBlock callback, bool mayExist = true)
	{
		CustomMaterialBlock script = mayExist ? ren.GetComponent<CustomMaterialBlock>() : null;

		if (script == null)
		{
			script = ren.gameObject.AddComponent<CustomMaterialBlock>();
			script.onRender += callback;
		}
		else
		{
			script.onRender += callback;
			script.enabled = true;
		}
		return script;
	}

	static public void RemoveOnRender (this Renderer ren, CustomMaterialBlock.OnWillRenderBlock callback)
	{
		if (!ren) return;
		CustomMaterialBlock script = ren.GetComponent<CustomMaterialBlock>();

		if (script != null)
		{
			script.onRender -= callback;
			if (script.onPrepare == null && script.onRender == null) script.enabled = false;
		}
	}
}
