using UnityEngine;
using TNet;

/// <summary>
/// Attach to the terrain to have the atmosphere take on the correct ground color.
/// </summary>

public class SetGroundColor : BiomeSampler
{
	/// <summary>
	/// Last enabled instance; it is cleared on disable even if another instance enabled later.
	/// </summary>
	[System.NonSerialized] static public SetGroundColor instance;

	public Atmosphere atmosphere;
	[System.NonSerialized] public Color color = new Color(0.2f, 0.2f, 0.2f, 1f);
	public Color seaColor = new Color(0.25f, 0.25f, 0.35f);

	TerrainBiome mLast;

	void OnEnable () { instance = this; }
	void OnDisable () { instance = null; }

	void Update ()
	{
		if (UILoadingScreen.isVisible) return;

		var b = Sample();
		if (b == null) return;

		// Update already returns while loading, so in practice t is always the eased per-frame
		// rate.
		float t = UILoadingScreen.isVisible ? 1f : Time.deltaTime * 0.25f;
		var next = biomes.GetGroundColor();

		// Below sea level, the color shifts toward sea color by half the depth. For example, a
		// height of -0.5 gives a 0.25 blend.
		if (mHeight < 0f)
		{
			next = Color.Lerp(next, seaColor, -mHeight * 0.5f);
		}

		color = Color.Lerp(color, next, t);

		if (atmosphere != null)
		{
			atmosphere.groundColor = color;
		}

		// mLast only changes on land in the main world, so the same biome is not reported again on
		// re-entry without leaving it first.
		if (b != mLast && mHeight > 0f && WorldGenerator.instanceID == 0)
		{
			mLast = b;

			// Biome notification and achievements
			if (ControllableEntity.mine == null) return;
			// The key is stored under the "Biomes" player data node, so the number of children of
			// that node counts the distinct biomes found.
			string key = "Biomes/" + b.cachedName;

			// Check to see if the biome has been achieved...
			if (TNManager.GetPlayerData<bool>(key)) return;

			// Found a new biome
			TNManager.SetPlayerData(key, true);
			UIStatusBar.ShowLocalized("newBiome", 3f);
			MyPlayer.AwardCredits(5);

			// If we've found a bunch of new biomes, unlock some achievements
			var node = TNManager.GetPlayerData("Biomes");

			if (node != null)
			{
				// Unlock thresholds are more than 2, more than 8, and more than 26 biomes
				// discovered.
				if (node.children.size > 2.0)
				{
					Game.UnlockAchievement("ac48", false);
					if (node.children.size > 8.0) Game.UnlockAchievement("ac49", false);
					if (node.children.size > 26.0) Game.UnlockAchievement("ac50", false);
				}
			}
		}
	}
}
