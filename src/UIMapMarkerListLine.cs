using UnityEngine;

/// <summary>
/// A single line of the list of map markers.
/// </summary>

public class UIMapMarkerListLine : MonoBehaviour
{
	public UILabel label0;		// Display name
	public UISprite background;	// Background to highlight on selection
	[System.NonSerialized] public string text;	// Raw displayed text, such as the entity's name. Set by SetText()

	// Whether this line is currently selected
	[System.NonSerialized] bool mSelected = false;
	public bool selected
	{
		get
		{
			return mSelected;
		}
		set
		{
			if (mSelected != value)
			{
				mSelected = value;
				// The null check lets a line without a background still track selection; OnEnable
				// has no such check and needs one assigned.
				if (background != null) background.enabled = value;
			}
		}
	}

	// We should enable it if the entity is selected
	void OnEnable () { background.enabled = mSelected; }

	/// <summary>
	/// Refresh the line to match the information about the specified outpost.
	/// </summary>

	public void Refresh (FactionOutpost fo, Color color)
	{
		text = fo.visibleName;

		// An empty name becomes "<null>" so the line stays visible and sorts by a non-empty
		// string.
		if (string.IsNullOrEmpty(text))
		{
			Debug.LogWarning("Null outpost name", fo);
			text = "<null>";
		}

		// Outposts of a non-player faction are tagged as markets; player-owned or faction-less
		// ones get the outpost tag.
		label0.text = (fo.faction != null && !fo.faction.isPlayerFaction) ? "(MKT) " + text : "(OTP) " + text;
		label0.color = color;
	}

	/// <summary>
	/// Refresh the line to match the specified text.
	/// </summary>

	public void Refresh (string text, Color color)
	{
		if (string.IsNullOrEmpty(text))
		{
			Debug.LogWarning("Null text");
			text = "<null>";
		}

		this.text = text;
		label0.color = Color.white;
		// The label color is set to white because the tint is embedded in the markup instead; [c]
		// disables further tinting of the text.
		label0.text = "[c][" + NGUIText.EncodeColor(color) + "](MKR) " + text + "[-][/c]";
	}

	/// <summary>
	/// Refresh the line to match the specified player.
	/// </summary>

	public void Refresh (TNet.Player player, Color color)
	{
		// Player names may be empty; the player id is logged so the entry can still be traced.
		text = player.name;

		if (string.IsNullOrEmpty(text))
		{
			Debug.LogWarning("Null player " + player.id);
			text = "<null>";
		}

		label0.text = "(PLR) " + text;
		label0.color = color;
	}
}
