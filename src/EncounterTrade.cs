using UnityEngine;
using TNet;

/// <summary>
/// Encounter with a trader: it comes up to the player and offers an item for credits.
/// </summary>

public class EncounterTrade : EncounterWithPlayer
{
	/// <summary>
	/// The item on offer.
	/// </summary>

	[System.NonSerialized] protected InventoryItem mItem;

	/// <summary>
	/// The player the encounter is after.
	/// </summary>

	public Player player { get { return mPlayer; } }

	/// <summary>
	/// The vehicle that player is in now.
	/// </summary>

	protected ControllableEntity mPlayerVehicle { get { return ControllableEntity.Find(mPlayer, true); } }

	/// <summary>
	/// Pick the goods, seeded by the encounter so every player sees the same offer.
	/// </summary>

	protected override void OnInit () { mItem = GenerateRandomItem((uint)Get<int>("seed")); }

	protected override void OnReachedTarget () { StartConversation(); }

	/// <summary>
	/// Offer the goods: buying them runs Buy(), and the trader leaves once the conversation ends.
	/// </summary>

	protected virtual void StartConversation ()
	{
		DataNode node = new DataNode();
		DataNode offer = node.AddChild("0", Localization.Format("tradeOffer", mItem.GetClickableName(),
			Compound.GetResourceText("Credits", mItem.price)));
		offer.AddChild("Buy").AddChild("Buy()");
		offer.AddChild("Decline");
		UIConversationWindow.Show(mVehicle, this, node, delegate (string response) { Leave(); }, null, null, false, true);
	}

	/// <summary>
	/// The player buys the goods if the credits in the vehicle cover the price.
	/// </summary>

	protected void Buy ()
	{
		ControllableEntity v = mPlayerVehicle;

		if (v != null && v.TestAdjustResource("Credits", -mItem.price) == 1.0)
		{
			v.AdjustResourceNotify("Credits", -mItem.price, true);
			GiveReward(mItem);
			Say("thanks" + Random.Range(0, 4));
		}
	}

	/// <summary>
	/// Give the item, or a random one if none is given, to the player's vehicle.
	/// </summary>

	protected void GiveReward (InventoryItem item)
	{
		ControllableEntity v = mPlayerVehicle;
		if (v != null) v.inventory.AddItem((item != null) ? item : GenerateRandomItem(0), mVehicle, true, true);
	}
}
