using System.Text;
using TNet;
using UnityEngine;

/// <summary>
/// Resource-generating building.
/// </summary>

public class WaterPumpObject : GeneratorObject
{
	float mRate = 1f;

	[GameOption(-39, true), Clamp(0f, 1f)]
	public override float production { get { return mRate; } }
	public override float passiveProduction { get { return mRate; } }

	/// <summary>
	/// Return the tooltip for this faction object.
	/// </summary>

	public override void AppendTooltipText(StringBuilder sb)
	{
		if (sb.Length != 0) sb.Append("\n\n");
		sb.Append("[i]");
		GameTools.AppendLocalized(sb, "H2O Pump Tooltip");
		sb.Append("[/i]");
		base.AppendTooltipText(sb);
	}

	/// <summary>
	/// Update the rate of production based on the terrain at the pump's position.
	/// </summary>

	public override void OnStart ()
	{
		base.OnStart();
		if (tno.enabled)
		{
			// Rate is sampled once at start and stays at 1 when the network object is disabled.
			var hpos = truePosition;
			float height, humidity, temperature, heat;
			BiomeContributions contributions;

			ProceduralTerrain.sampleFunc(hpos.x, hpos.z, out height, out humidity, out temperature, out heat, out contributions);

			// Heat 0.25 maps to 0 and 0.75 to 1; e.g. heat 0.5 gives 0.5.
			mRate = Mathf.Clamp01((heat - 0.25f) / 0.5f);

			// Ensure that at least a 50%-humid terrain gets some water from the pump even when on peaks
			mRate = Mathf.Max(mRate, humidity - 0.5f);
		}
	}
}
