using TNet;
using UnityEngine;
using Xunit;

// The in-game windows of the game scene, opened as the player opens them (the HUD's keys and buttons, what the player
// clicks in the world), in a world hosted from the main menu and entered from the world map, with the player in the
// starter vehicle.
public class WindowTests
{
	static ControllableEntity World () { return QuestTests.World("WindowTests"); }

	// A key pressed for a frame, as the player taps it
	static void Press (KeyCode key)
	{
		Host.PressKey(key);
		Host.Step();
		Host.ReleaseKey(key);
		Host.Step();
	}

	// Where the UI camera shows the object
	static Vector2 Screen (Component c) { return UICamera.list[0].cachedCamera.WorldToScreenPoint(c.transform.position); }

	[Fact]
	public void TheInventoryKeyShowsTheCargoAndAPartDraggedFromTheBuilderIsMadeIntoIt ()
	{
		ControllableEntity me = World();
		me.inventory.AddItem(new InventoryItem("Fe", 100.0));
		Press(KeyCode.I);
		UIInventory window = UIInventory.GetIfOpen(me);
		Assert.Equal(me.localizedName, window.titleLabel.text);
		Assert.Contains(window.GetComponentsInChildren<UIInventoryItem>(), c => c.item != null && c.item.name == "Fe");

		// The builder lists the parts the player can make among the game's loaded prefabs, the tests' part one of them
		PrefabManager.Get("Part Crafted");
		Press(KeyCode.B);
		Assert.Equal("[5] Builder", UIWindow.current.name);
		UICraftableObjectList builder = UIWindow.current.GetComponent<UICraftableObjectList>();
		Host.Run(2);
		UICamera.Click(builder.categoryGrid.transform.Find("attachment").gameObject);
		Host.Run(2);
		UICraftableObject part = builder.grid.transform.Find("Part Crafted").GetComponent<UICraftableObject>();
		UICamera.Drag(part.gameObject, Screen(part), Screen(builder.inventoryTarget));
		Host.Run(2);
		Assert.Equal(50.0, me.inventory.GetAvailableResource("Fe"), 6);
		Assert.Contains(window.GetComponentsInChildren<UIInventoryItem>(), c => c.item != null && c.item.name == "Part Crafted");
		TNServerInstance.Stop();
	}
}
