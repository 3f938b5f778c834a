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
		Host.Step(); // (a sound already playing, the turret turning where the click left the pointer, takes it on the next frame)

		// The pointer leaves the window for the world, to the side: the turret turns toward it, its sound at a quarter
		// of its volume
		UICamera.hoveredObject = null;
		UICamera.lastWorldRay = new Ray(turret.firingPoint, me.transform.right);
		UICamera.lastHit = new RaycastHit();
		QuestTests.Until(delegate { return turret.turnSound.alpha > 0f; });
		Assert.True(sound.isPlaying);
		Assert.Equal(0.5f * 0.25f, sound.volume, 3);
		TNServerInstance.Stop();
	}

	[Fact]
	public void AtNightTheStarterVehiclesHeadlightsComeOnInTheColourChosenInItsOptions ()
	{
		ControllableEntity me = QuestTests.World("EffectsTests-lights");
		Light lamp = me.transform.Find("Headlights").GetComponent<Light>();
		Renderer glow = lamp.transform.Find("Glow").GetComponent<Renderer>();
		MaterialPropertyBlock block = new MaterialPropertyBlock();

		// Off by day; on at night, the lamp's glow with them
		GameServerConfig.fixedTime = 12;
		QuestTests.Until(delegate { return !PlanetaryCycle.isNightTime && !lamp.enabled; });
		Assert.False(lamp.enabled);
		// (the place's night, some hours after noon, as the server's fixed time of day)
		foreach (int hour in new int[] { 18, 21, 23, 2, 4 })
		{
			GameServerConfig.fixedTime = hour;
			QuestTests.Until(delegate { return PlanetaryCycle.isNightTime; }, 3000);
			if (PlanetaryCycle.isNightTime) break;
		}
		QuestTests.Until(delegate { return lamp.intensity == 2f; });
		Assert.True(lamp.enabled);
		Camera.main.Render();
		glow.GetPropertyBlock(block);
		Assert.Equal(1f, block.GetFloat(Shader.PropertyToID("_GlowBrightness")));

		// A hue picked in the vehicle's options (a click on it) turns the light's colour and the glow's
		Color before = lamp.color;
		UICamera.Click(me.transform.Find("Body").gameObject, -2);
		Host.Run(2);
		HUDTests.Option("hue").GetComponentInChildren<UISlider>().value = 0.5f;
		QuestTests.Until(delegate { return lamp.color != before; });
		Camera.main.Render();
		glow.GetPropertyBlock(block);
		Color c = block.GetColor(Shader.PropertyToID("_Color"));
		Assert.True(lamp.color.b > lamp.color.r && c.b > c.r);
		TNServerInstance.Stop();
	}

	[Fact]
	public void ABurningVehiclesFlameFlickersAndDiesDownOnceTheFireIsOut ()
	{
		ControllableEntity me = QuestTests.World("EffectsTests-fire");
		me.AddBuff("BuffOnFire", 2f, null);
		Host.Run(2);
		GameObject fire = me.GetComponentInChildren<FadingParticleSystem>().gameObject;
		ParticleSystem flames = fire.GetComponent<ParticleSystem>();
		Light light = fire.transform.Find("Flame").GetComponent<Light>();

		// The fire's light flickers by its curve, its flames rising
		float low = float.MaxValue, high = 0f;

		for (int i = 0; i < 60; ++i)
		{
			Host.Step();
			low = Mathf.Min(low, light.intensity);
			high = Mathf.Max(high, light.intensity);
		}
		Assert.True(light.enabled && low < high);
		Assert.True(flames.isPlaying);

		// Once it's out, the flames linger (the buff's delay, 3 seconds), then die down and the effect goes
		QuestTests.Until(delegate { return me.GetBuff("BuffOnFire") == null; });
		Host.Run(200);
		Assert.True(fire != null && !flames.isPlaying);
		Host.Run(130);
		Assert.True(fire == null);
		TNServerInstance.Stop();
	}
}
