/*
 * Fills one row of the resource summary window from its record: a caller-supplied title, the
 * count, then the per-second rate, stored amount and capacity formatted as amounts of the named
 * resource. Each of the last three labels is hidden when its value is zero, unless showZero is
 * set.
 */
using UnityEngine;

/// <summary>
/// Resource summary window line script.
/// </summary>

public class UISummaryLine : MonoBehaviour
{
	public UILabel label0;
	public UILabel label1;
	public UILabel label2;
	public UILabel label3;
	public UILabel label4;
	public UISummaryWindow.Record record;

	/// <summary>
	/// Refresh the text in the summary lines.
	/// </summary>

	public void Refresh (string text, string resName, bool showZero = false)
	{
		label0.text = text;
		label1.text = record.count.ToString();

		if (record.perSecond != 0d || showZero)
		{
			string txt = Compound.GetAmountText(resName, record.perSecond, false, 293.15, false, false, 1.0);
			// Positive rates get a plus sign; nonzero rates are highlighted in one color when
			// negative and another when positive, while a shown zero stays plain.
			if (record.perSecond > 0d) txt = "+" + txt;

			label2.text = (record.perSecond == 0d) ? txt :
				GameTools.HighlightText(txt, record.perSecond < 0d ? "ee5500" : "00cc00");

			label2.enabled = true;
		}
		else label2.enabled = false;

		if (record.stored != 0d || showZero)
		{
			label3.text = Compound.GetAmountText(resName, record.stored, false, 293.15, false, false, 1.0);
			label3.enabled = true;
		}
		else label3.enabled = false;

		if (record.capacity != 0d || showZero)
		{
			label4.text = Compound.GetAmountText(resName, record.capacity, false, 293.15, false, false, 1.0);
			label4.enabled = true;
		}
		else label4.enabled = false;
	}
}
