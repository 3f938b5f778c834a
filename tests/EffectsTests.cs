using TNet;
using UnityEngine;
using Xunit;

// The effects on the prefabs of the parts, vehicles and buildings, as the game's options drive them.
public class EffectsTests
{
	[Fact]
	public void TheSoundVolumeOptionSetsTheVolumeOfATurningTurretsSound ()
	{
		ControllableEntity me = QuestTests.World("EffectsTests");
		me.GetAttachmentPoint("ap0").item = new InventoryItem("Part Turret A0");
		QuestTests.Until(delegate { return me.GetPart<VehicleWeaponTurret>() != null; });
		VehicleWeaponTurret turret = me.GetPart<VehicleWeaponTurret>();
		AudioSource sound = turret.turnSound.GetComponent<AudioSource>();
		QuestTests.Until(delegate { return turret.turnSound.alpha == 0f; });

		// The sound volume set in the game's options window (from the HUD's options button) while the turret rests
		UICamera.Click(GameWindows.instance.root.transform.Find("Options").gameObject);
		Host.Run(2);
		HUDTests.Option("soundVolume").GetComponent<UISlider>().value = 0.25f;

		// The pointer leaves the window for the world, to the side: the turret turns toward it, its sound at a quarter
		// of its volume
		UICamera.hoveredObject = null;
		UICamera.lastWorldRay = new Ray(turret.firingPoint, me.transform.right);
		UICamera.lastHit = new RaycastHit();
		QuestTests.Until(delegate { return turret.turnSound.alpha > 0f; });
		Assert.Equal(0.5f * 0.25f, sound.volume, 3);
		TNServerInstance.Stop();
	}
}
