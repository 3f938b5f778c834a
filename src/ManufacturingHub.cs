/*
 * Keeps a shared static list of the hubs that are currently enabled, and puts each hub's internal
 * volume line before the base tooltip text.
 */
using System.Text;
using UnityEngine;
using TNet;

public class ManufacturingHub : OutpostObject
{
	public static TNet.List<ManufacturingHub> list = new TNet.List<ManufacturingHub>();
	public double volume = 30000f;
	public override void AppendTooltipText (StringBuilder sb)
	{
		// A blank line separates the volume line from any earlier tooltip text; an empty builder
		// gets no leading blank line.
		if (sb.Length != 0)
			sb.Append("\n\n");
		GameTools.AppendLocalizedFormat(sb, "internalVolumeStat", GameTools.HighlightText(Compound.VolumeToString(volume)));
		base.AppendTooltipText(sb);
	}
	protected override void OnEnable ()
	{
		base.OnEnable ();
		// The hub stays in the list only while enabled, since OnDisable removes it.
		ManufacturingHub.list.Add(this);
	}
	protected override void OnDisable ()
	{
		base.OnDisable ();
		ManufacturingHub.list.Remove(this);
	}
}
