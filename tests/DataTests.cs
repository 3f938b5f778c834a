using System.IO;
using TNet;
using UnityEngine;
using Xunit;

// The game's data kept in the networking library's data tree and files, through the game's own classes.
public class DataTests
{
	static DataNode.SaveType[] mTypes = { DataNode.SaveType.Text, DataNode.SaveType.Binary };

	static string TempFile (string name)
	{
		string dir = Path.Combine(Path.GetTempPath(), "DataTests");
		Directory.CreateDirectory(dir);
		return Path.Combine(dir, name);
	}

	[Fact]
	public void GameValuesSurviveTextAndBinaryFiles ()
	{
		var stats = new System.Collections.Generic.List<GameStat>();
		GameStat.AddStat(stats, "Kills", 2f);
		GameStat.AddStat(stats, "Kills", 3f);
		GameStat.SetStat(stats, "Distance", 1.5f);
		ColorScheme scheme = new ColorScheme(ColorScheme.Type.Vehicle);
		scheme.color1 = new Color32(10, 20, 30, 255);

		DataNode node = new DataNode("Save");
		node.AddChild("stats", stats);
		node.AddChild("best", stats[1]);
		node.AddChild("scheme", scheme);

		// A compound the shipped configuration lists as polluting (coal) stays polluting in both file forms
		node.AddChild("coal", Compound.Get("Coal"));

		foreach (DataNode.SaveType type in mTypes)
		{
			string path = TempFile("save." + type);
			Assert.True(node.Write(path, type));
			DataNode back = DataNode.Read(path);

			var list = back.GetChild<System.Collections.Generic.List<GameStat>>("stats");
			Assert.Equal(2, list.Count);
			Assert.Equal(5f, GameStat.GetStat(list, "Kills"));
			Assert.Equal(1.5f, GameStat.GetStat(list, "Distance"));
			Assert.Equal("Distance", back.GetChild<GameStat>("best").name);
			ColorScheme s2 = back.GetChild<ColorScheme>("scheme");
			Assert.Equal(new Color32(10, 20, 30, 255), (Color32)s2.GetColor(1));
			Assert.Equal((Color32)scheme.metallic, (Color32)s2.metallic);
			Assert.True(back.GetChild<Compound>("coal").pollution, "Coal's pollution is lost in the " + type + " file");
			Assert.Equal(node.ToString(), back.ToString());
		}
	}

	[Fact]
	public void PrefabReferencesNameTheirHierarchysObjectsAndShippedPrefabs ()
	{
		// A turret naming its own parts and a shipped prefab, written in the prefab files' form and built again
		GameObject go = new GameObject("Turret");
		go.SetActive(false);
		Transform yaw = new GameObject("Yaw").transform, pitch = new GameObject("Pitch").transform;
		yaw.parent = go.transform;
		pitch.parent = yaw;
		VehicleWeaponTurret turret = go.AddComponent<VehicleWeaponTurret>();
		turret.turretPitch = pitch;
		turret.barrels = new[] { pitch, go.transform };
		turret.weaponPrefab = Resources.Load<GameObject>("Parts/Part Turret A0");
		DataNode data = DataNode.Read(ComponentSerialization.Serialize(go).ToArray(DataNode.SaveType.Text));
		Object.DestroyImmediate(go);
		VehicleWeaponTurret back = ComponentSerialization.Instantiate(data).GetComponent<VehicleWeaponTurret>();
		Transform t = back.transform;
		Assert.Equal(new[] { t.Find("Yaw/Pitch"), t }, back.barrels);
		Assert.Same(back.barrels[0], back.turretPitch);
		Assert.Same(turret.weaponPrefab, back.weaponPrefab);

		// The same written by hand: a field may name a child made after its component, or a component on a prefab; a
		// child with no position of its own stands at its parent's origin
		back = ComponentSerialization.Instantiate(DataNode.Read(System.Text.Encoding.UTF8.GetBytes("Turret\n\tactive = false\n" +
			"\tComponents\n\t\tVehicleWeaponTurret\n\t\t\tturretYaw = \"./Yaw\"\n\t\t\tbarrels = string[]\n\t\t\t\t = \"./Yaw/Pitch\"\n" +
			"\t\tGameCamera\n\t\t\tchaseVehicle = \"Vehicles/Vehicle A1\"\n\tChildren\n\t\tYaw\n\t\t\tposition = Vector3(0, 1, 0)\n\t\t\tChildren\n\t\t\t\tPitch\n"))).GetComponent<VehicleWeaponTurret>();
		Assert.Same(back.transform.Find("Yaw"), back.turretYaw);
		Assert.Same(back.turretYaw.Find("Pitch"), back.barrels[0]);
		Assert.Equal(Vector3.zero, back.barrels[0].localPosition);
		Assert.Same(Resources.Load<GameObject>("Vehicles/Vehicle A1").GetComponent<LandVehicle>(), back.GetComponent<GameCamera>().chaseVehicle);
	}
}
