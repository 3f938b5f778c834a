/*
 * Models a geothermal generator whose output comes from the gap between a heat-derived core
 * temperature and the outside temperature. That output is then reduced by crowding from other
 * geothermal generators. Both factors are cached with -1 sentinels, and they are cached only when
 * the network object can send. Heat is also stored as a network value and read back in
 * `OnSetData`. Any registered generator starting or being destroyed clears every cached efficiency
 * in the class's own static list, because neighbour distances have changed.
 */
using System.Text;
using UnityEngine;
using TNet;

/// <summary>
/// Different from regular generators in that it relies on being hot.
/// </summary>

public class GeothermalGenerator : GeneratorObject
{
	/// <summary>
	/// Separate from the base class's set and used for the proximity scan; maintained by this
	/// class's `OnEnable`/`OnDisable`.
	/// </summary>
	public static TNet.List<GeothermalGenerator> list = new TNet.List<GeothermalGenerator>();

	[System.NonSerialized] TNet.Vector3D mLastPos;

	[Header("Proximity-based Efficiency")]
	[MinMaxRange(0f, 100f), Tooltip("Min-max proximity range to other similar generators that will affect efficiency. The closer, the less efficient.")]
	public Vector2 proximityRange = new Vector2(5f, 50f);

	[Tooltip("Efficiency multiplier for each identical extractor in close proximity. 0.7 means 30% loss in efficiency.")]
	public float proximityRangeMult = 0.7f;

	[MinMaxRange(0f, 200f), Tooltip("How close the object needs to be to the heat source node to get the full benefit. The closer, the more efficient.")]
	public Vector2 heatRange = new Vector2(20f, 100f);

	[Tooltip("How much the efficiency drops off with distance to the heat source")]
	public float heatRangeMult = 0.25f;

	[System.NonSerialized] float mEfficiency = -1f;
	[System.NonSerialized] float mHeat = -1f;

	[GameOption(-40), Clamp(0f, 1f), Validator("isInteractable"), GameTooltip("geoToolEfficiency")]
	public float efficiency
	{
		get
		{
			if (mEfficiency == -1f)
			{
				// While being dragged the value is recomputed on every read and never cached, so
				// placement feedback follows the cursor.
				if (UIGameItemObject.draggedFactionObject == this)
				{
					return CalculateProximityEfficiency();
				}
				else if (tno == null || tno.uid == 0)
				{
					return 1f;
				}
				float e = CalculateProximityEfficiency();
				// Only an object that can send caches the value, so other instances recompute on
				// each read.
				if (tno.canSend) mEfficiency = e;
				return e;
			}
			return mEfficiency;
		}
	}
	
	public float heat
	{
		get
		{
			if (mHeat == -1f)
			{
				if (UIGameItemObject.draggedFactionObject == this)
				{
					return CalculateHeat();
				}
				else if (tno == null || tno.uid == 0)
				{
					return 1f;
				}
				float eff = CalculateHeat();
				if (tno.canSend)
				{
					mHeat = eff;
					// Storing heat on the network object lets other instances receive the value
					// through `OnSetData` instead of recomputing it.
					tno.Set("heat", eff);
				}
				return eff;
			}
			return mHeat;
		}
	}

	protected override void OnSetData (DataNode data)
	{
		base.OnSetData(data);
		mHeat = Get("heat", -1f);
	}

	/// <summary>
	/// Calculate how efficient this extractor is, factoring in proximity to other extractors.
	/// </summary>

	public float CalculateProximityEfficiency ()
	{
		var position = trans.position;
		float final = 1f;
		float rMax = proximityRange.y * proximityRange.y;
		float rDelta = proximityRange.y - proximityRange.x;

		if (rDelta > 0f && proximityRangeMult < 1f)
		{
			// Each neighbour within range multiplies the result further. Example: range (5,50),
			// multiplier 0.7, neighbour at 14: (14-5)/45=0.2, x=0.8, squared 0.64, factor
			// 1-0.3*0.64=0.808.
			for (int i = 0; i < list.size; ++i)
			{
				GeothermalGenerator fgo = list.buffer[i];
				if (fgo == this || fgo.tno == null || fgo.tno.uid == 0) continue;

				float dist = fgo.GetSqrDistanceTo(position.x, position.z);

				if (dist > rMax) continue;

				dist = Mathf.Sqrt(dist) - proximityRange.x;
				float x = 1f - Mathf.Clamp01(dist / rDelta);
				x *= x;
				final *= Mathf.Lerp(1f, proximityRangeMult, x);
			}
		}
		return final;
	}

	/// <summary>
	/// Calculate the amount of heat coming from the closest heat provider.
	/// </summary>

	public float CalculateHeat ()
	{
		Vector3 posG = trans.position;
		float rD = heatRange.y - heatRange.x;
		float rM = heatRange.y * heatRange.y;
		float beg = 0f;

		for (int i = 0; i < ResourceNode.list.size; ++i)
		{
			ResourceNode rn = ResourceNode.list.buffer[i];
			// Only nodes whose resource is named Heat count, and the result is the strongest
			// single contribution, not a sum.
			if (rn.resource.name != "Heat") continue;

			if (rD > 0f && heatRangeMult < 1f)
			{
				Vector3 dir = rn.transform.position - posG;
				float dist = dir.x * dir.x + dir.z * dir.z;

				if (dist > rM) continue;

				dist = Mathf.Sqrt(dist) - heatRange.x;

				// Falloff grows with distance. Example: heatRange (20,100), mult 0.25, node at 60:
				// (60-20)/80=0.5, squared 0.25, factor 0.8125 times the node's rate.
				float x = Mathf.Clamp01(dist / rD);
				x *= x;

				float final = rn.resource.rate * Mathf.Lerp(1f, heatRangeMult, x);

				if (beg < final) beg = final;
			}
			else if (beg < rn.resource.rate)
			{
				// With falloff disabled, distance is ignored entirely and the highest raw rate
				// wins.
				beg = rn.resource.rate;
			}
		}
		return beg;
	}

	public override void OnStart()
	{
		base.OnStart();
		if (tno != null && tno.uid != 0)
		{
			for (int i = 0; i < list.size; ++i) list.buffer[i].mEfficiency = -1f;
		}
    }

	protected override void OnDestroy()
	{
		base.OnDestroy();
		for (int i = 0; i < list.size; ++i) list.buffer[i].mEfficiency = -1f;
	}

	public override void OnPlacementUpdate ()
	{
        TNet.Vector3D pos = truePosition;
		
        // Refreshes the status bar only after the object has moved about one unit, avoiding an
        // update every frame.
        if (TNet.Vector3D.Distance(pos, mLastPos) > 0.99f)
		{
			mLastPos = pos;
			UIStatusBar.Show(Localization.Format("placementEff", (passiveProduction * efficiency * 100f).ToString("N0") + "%", 0f), 3f);
		}
    }

	[TNet.DoNotObfuscate] public override bool showFrequency { get { return false; } }
	/// <summary>
	/// A generator with no positive core-to-outside temperature gap is inactive.
	/// </summary>
	public override bool isActive { [TNet.DoNotObfuscate] get { return base.isActive && coreTempDifference > 0f; } }

	[GameOption(-41), Clamp(0f, 1f), GameTooltip("geoGenToolProd")]
	public override float production { get { return Mathf.Clamp01(coreTempDifference * efficiency / 250f); } }
	public override float passiveProduction { get { return Mathf.Clamp01(meanCoreTempDifference * efficiency / 250f); } }
	public override float internalTemperature { get { return meanExternalTemperature + 250f * heat; } }

	public float coreTempDifference
	{
		get { return Mathf.Max(0f, internalTemperature - externalTemperature); }
	}

	protected float meanCoreTempDifference
	{
		get { return Mathf.Max(0f, internalTemperature - meanExternalTemperature); }
	}

	public override void AppendTooltipText (StringBuilder sb)
	{
		base.AppendTooltipText(sb);

		if (outpost != null)
		{
			if (sb.Length != 0) sb.Append("\n");
			GameTools.AppendLocalizedFormat(sb, "externalTempStat", GameOptions.GetTemperatureText(externalTemperature, true));
			sb.Append("\n");
			GameTools.AppendLocalizedFormat(sb, "coreTempStat", GameOptions.GetTemperatureText(internalTemperature, true));
		}
	}

	protected override void OnEnable()
	{
		base.OnEnable();
		list.Add(this);
	}

	protected override void OnDisable()
	{
		base.OnDisable();
		list.Remove(this);
	}
}
