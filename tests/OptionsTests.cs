using TNet;
using UnityEngine;
using Xunit;

// The game's option attributes (TNet/Options.cs) and the lookup that finds them on components (TNet/GameOptionExtensions.cs).
public class OptionsTests
{
	class Engine : MonoBehaviour
	{
		[GameOption(2)] public float throttle = 1f;
		[GameOption("caption", 3, useKey = true), ReadOnly("locked")] public int gear = 1;
		public bool locked = false;
		public string caption = "Gearbox";
		public int boosts = 0;
		bool canBoost = true;

		[GameOption(1), Validator("canBoost")] public void Boost () { ++boosts; }
		public void Disable () { canBoost = false; }
	}

	[Fact]
	public void OptionsAreFoundWrittenBackAndInvoked ()
	{
		UnityEngine.Host.Reset();
		GameObject go = new GameObject("Engine");
		Engine eng = go.AddComponent<Engine>();
		List<GameOption> list = new List<GameOption>();
		go.GetOptions(list);

		// Sorted by their order: the method, then the field, then the captioned field
		Assert.Equal(3, list.size);
		Assert.Equal("Boost", list[0].name);
		Assert.Equal("throttle", list[1].name);
		Assert.Equal("Gearbox", list[2].captionText);

		// A changed value is written back to the component
		list[1].value = 0.5f;
		Assert.Equal(0.5f, eng.throttle);

		// A method option runs when invoked, but not once its validator says no
		list[0].Invoke(eng);
		Assert.Equal(1, eng.boosts);
		eng.Disable();
		list[0].Invoke(eng);
		Assert.Equal(1, eng.boosts);

		// Asked for valid options only, the lookup leaves that one out
		List<GameOption> valid = new List<GameOption>();
		go.GetOptions(valid, null, false, true);
		Assert.Equal(2, valid.size);
		Assert.Equal("throttle", valid[0].name);

		// A read-only option keeps its value
		eng.locked = true;
		list[2].value = 4;
		Assert.Equal(1, eng.gear);
	}
}
