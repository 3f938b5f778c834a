using UnityEngine;

/// <summary>
/// Describes a prefab to the menus and attachment points that list it: the filters (categories) it belongs
/// to, whether it is hidden or deprecated, where it sorts, and how its thumbnail is made.
/// </summary>

public class PrefabFilter : MonoBehaviour
{
	/// <summary>
	/// How the preview prefab takes part in the thumbnail.
	/// </summary>

	public enum PreviewType
	{
		AddToPreviewModel,
		ReplacePreviewModel,
	}

	[Tooltip("Filters (categories) the prefab belongs to, such as \"weapon\", \"internal\" or \"Armor\"")]
	public string[] filters;

	[Tooltip("Hidden prefabs are not listed in the construction menu")]
	public bool isHidden = false;

	[Tooltip("Deprecated prefabs are kept only so that older saves still find them")]
	public bool isDeprecated = false;

	[Tooltip("Position in prefab lists: lower comes first, equal orders sort by name")]
	public int sortOrder = 0;

	[Tooltip("Texture shown instead of a rendered thumbnail")]
	public Texture2D previewTex;

	[Tooltip("Point the thumbnail is centred on (the 'centerOfMass' child or the renderers' bounds if not set)")]
	public Transform thumbnailPosition;

	[Tooltip("The thumbnail frames the object as if it were this many times its size")]
	public float thumbnailZoom = 1f;

	[Tooltip("Model added to the thumbnail")]
	public GameObject previewPrefab0;

	[Tooltip("Prefab loaded by name and added to the thumbnail when there is no model above")]
	public string previewPrefab1;

	[Tooltip("Whether the model is added to the prefab's own or replaces it in the thumbnail")]
	public PreviewType previewType = PreviewType.AddToPreviewModel;

	/// <summary>
	/// Whether the prefab belongs to the filter.
	/// </summary>

	public bool ContainsFilter (string filter)
	{
		if (filters == null) return false;
		for (int i = 0; i < filters.Length; ++i) if (filters[i] == filter) return true;
		return false;
	}

	/// <summary>
	/// Whether the prefab belongs to any of the filters; an empty list asks for none.
	/// </summary>

	public bool ContainsFilter (System.Collections.Generic.List<string> list)
	{
		if (list == null || list.Count == 0) return true;
		for (int i = 0; i < list.Count; ++i) if (ContainsFilter(list[i])) return true;
		return false;
	}
}
