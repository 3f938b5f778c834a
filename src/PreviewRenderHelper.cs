using UnityEngine;

/// <summary>
/// Prepares the copy of a prefab that its thumbnail is made from: the prefab manager calls PreprocessObject
/// once the copy's scripts are disabled, before the copy's bounds are measured and it is rendered.
/// </summary>

public class PreviewRenderHelper : MonoBehaviour
{
	[Tooltip("Objects left out of the thumbnail and of its framing")]
	public GameObject[] hide;

	/// <summary>
	/// Leave the listed objects out of the thumbnail.
	/// </summary>

	public void PreprocessObject ()
	{
		if (hide == null) return;

		for (int i = 0; i < hide.Length; ++i)
		{
			Renderer[] rens = hide[i].GetComponentsInChildren<Renderer>(true);
			for (int b = 0; b < rens.Length; ++b) rens[b].enabled = false;
			hide[i].SetActive(false);
		}
	}
}
