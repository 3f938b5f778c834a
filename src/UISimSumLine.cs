/*
 * Fills one summary row from a player's records. It copies six stat values into data by record ID,
 * writes the name and formatted values to the labels, and colours the selected column. data
 * persists between calls, and the window sorts rows by it.
 */
using UnityEngine;

/// <summary>
/// Simulation summary entry line.
/// </summary>

public class UISimSumLine : MonoBehaviour
{
	// Name, Defeated, Damage Dealt, Damage Received, Healing Dealt, Power
	public UILabel[] labels;
	public Color normalColor;
	public Color selectedColor;

	[System.NonSerialized] public InstancePlayerRecord player;
	/// <summary>
	/// Indexed 0..5 in the order of the ID checks below; a stat with no record keeps its previous
	/// value, or 0 on the first update.
	/// </summary>
	[System.NonSerialized] public double[] data;

	public void UpdateData (int selection)
	{
		if (data == null) data = new double[6];

		labels[0].text = player.playerName;

		for (int i = 0; i < player.data.size; ++i)
		{
			var rec = player.data.buffer[i];

			if (rec.id == InstancePlayerRecord.ID.Kills) data[0] = (double)rec.val;
			else if (rec.id == InstancePlayerRecord.ID.Deaths) data[1] = (double)rec.val;
			else if (rec.id == InstancePlayerRecord.ID.DamageDealt) data[2] = (double)rec.val;
			else if (rec.id == InstancePlayerRecord.ID.DamageReceived) data[3] = (double)rec.val;
			else if (rec.id == InstancePlayerRecord.ID.HealingDealt) data[4] = (double)rec.val;
			else if (rec.id == InstancePlayerRecord.ID.Power) data[5] = (double)rec.val;
		}

		for (int i = 0; i < 6; ++i)
		{
			// Label i+1 shows data[i], so labels needs at least seven entries; "N0" writes a
			// rounded number with group separators, such as 12,345.
			labels[i + 1].text = data[i].ToString("N0");
			labels[i + 1].color = (selection == i) ? selectedColor : normalColor;
		}
	}
}
