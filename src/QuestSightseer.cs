/*
 * Tracks points of interest found while roaming. Each EvaluateCompletion call checks the player's
 * biome, nearest outpost, nearby artifacts and the terrain patch underneath, records each new find
 * by name, uid or patch id, and raises onPointOfInterest. CalcPoints scores the saved lists, and
 * CalcRewardCount maps the score to a tier that OnPreComplete uses to keep one entry of
 * rewardsSuccess. EvaluateCompletion returns 0 on every path.
 */
using System.Text;
using TNet;
using UnityEngine;

/// <summary>
/// Quest class representing a roaming quest.
/// </summary>

public class QuestSightseer : Quest
{
	public enum POIFound
	{
		Hill,
		Mountain,
		Biome,
		Outpost,
		Artifact,
		Ocean
	};

	[System.NonSerialized]
	private BiomeSampler mSampler;

	[System.NonSerialized]
	private List<string> mBiomes = new List<string>();
	[System.NonSerialized]
	private List<ulong> mOutposts = new List<ulong>();
	[System.NonSerialized]
	private List<ulong> mArtifacts = new List<ulong>();
	[System.NonSerialized]
	private List<int> mMountains = new List<int>();
	[System.NonSerialized]
	private List<int> mWaterfeature = new List<int>();

	public delegate void OnPOIFound(QuestSightseer.POIFound sight);
	public OnPOIFound onPointOfInterest;

	/// <summary>
	/// Recomputed from the current lists on each read; it returns a tier index from 0 to 3, not a
	/// number of items.
	/// </summary>
	public int rewardsGiven { get { return CalcRewardCount( CalcPoints() ); } }

	public QuestSightseer() { }

	public override void Clear ()
	{
		base.Clear();
		mBiomes.Clear();
		mOutposts.Clear();
		mArtifacts.Clear();
		mMountains.Clear();
		mWaterfeature.Clear();
		mSampler = null;
	}

	public override void Deserialize(DataNode node)
	{
		base.Deserialize(node);
		// Replaces each list with the saved one rather than merging, so restored progress matches
		// what was serialized.
		mBiomes = node.GetChild<List<string>>("biomes");
		mOutposts = node.GetChild<List<ulong>>("outposts");
		mArtifacts = node.GetChild<List<ulong>>("artifacts");
		mMountains = node.GetChild<List<int>>("mountains");
		mWaterfeature = node.GetChild<List<int>>("water");
	}

	public override void Serialize(TNet.DataNode node)
	{
		base.Serialize(node);
		node.AddChild("biomes", mBiomes);
		node.AddChild("outposts", mOutposts);
		node.AddChild("artifacts", mArtifacts);
		node.AddChild("mountains", mMountains);
		node.AddChild("water", mWaterfeature);
	}

	public override int EvaluateCompletion(ControllableEntity v)
	{
		//First try to find the sampler
		//The sampler will probably be on the vehicle.
		if (mSampler == null)
		{
			Vehicle veh = v as Vehicle;
			// The sampler is cached after the first lookup that finds one. If v is not a Vehicle,
			// biome checks are skipped until a later call passes one.
			if (veh != null) mSampler = veh.biomeSampler;
		}

		// First, check the biomes
		if (mSampler != null)
		{
			var biome = mSampler.Sample();
			// Biomes are deduplicated by localized name, so two biomes with the same name count as
			// one.
			if (!mBiomes.Contains(biome.localizedName))
			{
				mBiomes.Add(biome.localizedName);
				if (onPointOfInterest != null) onPointOfInterest(POIFound.Biome);
			}
		}

		// Second, check outposts.
		var op = FactionOutpost.closestToPlayer;
		if (op != null && !mOutposts.Contains(op.uid))
		{
			// For now, outposts are a valid point of interest
			mOutposts.Add(op.uid);
			if (onPointOfInterest != null) onPointOfInterest( POIFound.Outpost );
		}

		// Third, check artifacts.
		var arts = ArtifactObject.list;
		for (int i = 0; i < arts.Count; i++)
		{
			var art = arts.buffer[i];
			// Compares squared flat distance to 2500, which is a radius of 50 units.
			if (art.GetFlatSqrDistanceTo(v.truePosition) < 50 * 50 && !mArtifacts.Contains(art.uid))
			{
				// Discovered a new Artifact
				mArtifacts.Add(art.uid);
				if (onPointOfInterest != null) onPointOfInterest(POIFound.Artifact);
			}
		}

		// Fourth, check Points-of-Interests.
		Drararix.MeshTerrain.ColliderPatch terrain = Drararix.MeshTerrain.GetPatch(v.truePosition);
		double terrainHeight = Drararix.MeshTerrain.SampleHeight(v.truePosition.x, v.truePosition.z);
		Vector2D heightRange = terrain.heightRange;

		// NOTE: We can't rely on the world generator's concept of mountain/hill because geom. clipping
		if (terrainHeight >= heightRange.y - 3 && terrainHeight > 20f && !mMountains.Contains(terrain.id))
		{
			// Discovered a new mountain/hill
			mMountains.Add(terrain.id);
			// Hill or Mountain is chosen from the entity's own height, not the terrain's. For
			// example, an entity at y 30 gives Hill.
			if (onPointOfInterest != null) onPointOfInterest( v.truePosition.y < 35 ? POIFound.Hill : POIFound.Mountain );
		}

		// Counts as water when the ground is below 1 and the patch dips below -5. Each patch id is
		// recorded only once.
		if (terrainHeight < 1f && heightRange.x < -5 && !mWaterfeature.Contains(terrain.id))
		{
			// Discovered a new body of water
			mWaterfeature.Add(terrain.id);
			if (onPointOfInterest != null) onPointOfInterest( POIFound.Ocean );
		}

		return 0;
	}

	public override void AppendObjectives(StringBuilder sb, bool isTracker)
	{
		GameTools.EndLine(sb);
		sb.Append( "Accumulated Points: " + CalcPoints() );
	}

	protected override void OnPreComplete(ControllableEntity v)
	{
		var points = CalcPoints();
		int rewardCount = CalcRewardCount(points);

		// Pick one reward based on progress made
		InventoryItem item = rewardsSuccess[rewardCount];
		rewardsSuccess.Clear();
		rewardsSuccess.Add(item);
	}

	int CalcPoints()
	{
		int points = 0;
		// The first biome scores nothing and outposts add no points. For example, 3 biomes, 1
		// artifact, 2 mountains and 1 water give 2 + 2 + 4 + 1 = 9 points.
		points += mBiomes.Count > 0 ? mBiomes.Count - 1 : 0;
		points += mArtifacts.Count * 2;
		points += mMountains.Count * 2;
		points += mWaterfeature.Count;
		return points;
	}

	int CalcRewardCount(int points)
	{
		// Below 10 gives 0, 10 to 19 gives 1, 20 to 49 gives 2, and 50 or more gives 3.
		if (points < 10) return 0;
		else if (points < 20) return 1;
		else if (points < 50) return 2;
		else return 3;
	}
}
