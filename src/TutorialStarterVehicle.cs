using UnityEngine;
using TNet;

/// <summary>
/// The player's vehicle in the tutorial (IntroTutorial attaches it). It puts what the tutorial's stages at the mining
/// spot are about into the world, once each, when the ground there has been joined: the wreck to pick the mining laser
/// from (the point of stage 1, gone once picked up), and the titanium to mine with it (stage 5), a node of it under a
/// rock the mining beam can hit.
/// </summary>

[RequireComponent(typeof(ControllableEntity))]
public class TutorialStarterVehicle : MonoBehaviour
{
	Vector2D mWreckPosition = new Vector2D(-296.46, 491);
	Vector2D mTitaniumPosition = new Vector2D(-290.5, 506.6);

	ControllableEntity mVehicle;

	void Start ()
	{
		mVehicle = GetComponent<ControllableEntity>();
		InvokeRepeating("PeriodicCheck", 1f, 1f);
	}

	/// <summary>
	/// Whether the channel of the ground at the position has been joined.
	/// </summary>

	static bool IsJoined (Vector2D pos) { return TNManager.IsInChannel(ProceduralTerrain.GetTileID(pos.x, pos.y)); }

	[DoNotObfuscate]
	void PeriodicCheck ()
	{
		if (!mVehicle.isMine || !TNManager.isConnected) return;
		Vector3D offset = FloatingOrigin.positionOffset;

		// The wreck holding the mining laser, until it has been picked up
		if (QuestTutorial.stage < 2 && !mVehicle.Get<bool>("tutWreck") && IsJoined(mWreckPosition))
		{
			float y = (float)(ProceduralTerrain.SampleHeight(mWreckPosition.x, mWreckPosition.y) - offset.y) + 1f;
			Vector3 pos = new Vector3((float)(mWreckPosition.x - offset.x), y, (float)(mWreckPosition.y - offset.z));
			LootItem.Create(new InventoryItem("Part Turret M0"), pos, Quaternion.identity, Vector3.zero, Vector3.zero,
				LootItem.Type.WorldLoot, true, "Tutorial/Wreck");
			mVehicle.Set("tutWreck", true);
		}

		// The titanium to mine, until enough of it has been mined
		if (QuestTutorial.stage < 6 && !mVehicle.Get<bool>("tutTi") && IsJoined(mTitaniumPosition))
		{
			double x = mTitaniumPosition.x, z = mTitaniumPosition.y;
			ResourceNode.Create(x, z, "Ti", 2000.0, 10f, 10f);
			PrefabManager.Create(ProceduralTerrain.GetTileID(x, z), "Tutorial/Titanium", x,
				(float)(ProceduralTerrain.SampleHeight(x, z) - offset.y), z, Quaternion.identity);
			mVehicle.Set("tutTi", true);
		}
	}
}
