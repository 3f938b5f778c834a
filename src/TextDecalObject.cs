/*
 * Placeable object that shows a stored "text" value on a label. Reads fall back to "TEXT", writes
 * happen only on change, and OnSetData copies the value to the label. Awake gives every draw call
 * the panel creates an LODObject tied to this object's LODInstance.
 */
using UnityEngine;
using TNet;

/// <summary>
/// Add this script next to PlaceableObject to get a functional text decal object class.
/// </summary>

[RequireComponent(typeof(TNObject), typeof(TNBehaviour))]
public class TextDecalObject : PlaceableObject
{
	public UILabel label;
	public UIPanel panel;

	[ReadOnly("isInteractable", true)] [GameOption(null, 0, true, null)]
	public string text
	{
		get
		{
			return Get("text", "TEXT");
		}
		set
		{
			if (text != value) Set("text", value);
		}
	}

	protected override void OnSetData (DataNode data)
	{
		base.OnSetData(data);
		if (label != null) label.text = text;
	}

	protected override void Awake ()
	{
		base.Awake();

		var inst = GetComponent<LODInstance>();

		if (panel != null && inst != null)
		{
			panel.onCreateDrawCall = delegate(UIDrawCall dc, MeshFilter filter, MeshRenderer ren)
			{
				var lod = dc.gameObject.AddComponent<LODObject>();
				lod.instance = inst;
			};
		}
	}
}
