using UnityEngine;
using TNet;

/// <summary>
/// Encounter that flies in ready to drop loot.
/// </summary>

public class EncounterAirDrop : EncounterWithPlayer
{
	protected override void OnInit ()
	{
		base.OnInit();
		// A drop that already happened, for example one restored from saved state, leaves straight
		// away.
		if (Get<bool>("dropped")) Leave();
	}

	protected override void OnReachedTarget ()
	{
		float delay = Get<float>("delay", 5f);
		// The drop fires within 15% either side of the delay, so 5 gives 4.25 to 5.75 seconds.
		Invoke("DropLoot", Random.Range(delay * 0.85f, delay * 1.15f));
	}

	protected void DropLoot ()
	{
		if (!Get<bool>("dropped"))
		{
			// The flag is set before generating loot so a repeated invoke cannot drop twice.
			Set("dropped", true);
			string itemName = Get<string>("item");
			InventoryItem ii = string.IsNullOrEmpty(itemName) ? null : new InventoryItem(itemName);

			if (ii == null)
			{
				if (Get<bool>("first"))
				{
					// A first encounter always drops this item.
					ii = new InventoryItem("Vehicle B0");
				}
				else
				{
					FactionOutpost fo = FactionOutpost.FindClosest(mVehicle, false);

					// Try to drop a resource the player's faction can research if its outpost is the closest one
					if (fo != null && fo.isPlayerFaction)
					{
						List<Technology> buildable = new List<Technology>();

						// Go through all technologies that the faction has permission to research
						foreach (DataNode tech in Technology.list.children)
						{
							Technology t = tech.Get<Technology>();
							if (t.hidden) continue;

							// If the faction can research it, add it to the buildable list
							if (fo.CanResearch(t))
								buildable.Add(t);
						}

						if (buildable.size != 0)
						{
							List<string> options = new List<string>();

							// List all compounds we actually have permission to research
							foreach (Technology t in buildable)
								foreach (CompoundRecord rec in t.resources)
									options.Add(rec.name, true);

							// If there is something we can possibly research
							if (options.size > 0)
							{
								// Randomly select one of the options
								string o = options.buffer[Random.Range(0, options.size)];
								Compound c = Compound.Get(o);

								// Radioactive compounds are not dropped. Units are the exact same as price.
								if (c != null && !c.isRadioactive && c.price > 0.0f)
								{
									float count = Random.Range(5000f, 10000f);

									// The amount is capped at a total price of 25. With price 0.01
									// that allows 2500 units.
									if (count * c.price > 25f)
									{
										count = 25f / c.price;
									}
									ii = new InventoryItem(o, count);
								}
							}
						}
					}

					// Drop something the encounter NPC has
					if (ii == null)
					{
						List<string> options = new List<string>();

						// List out resources the vehicle uses
						Inventory inv = mVehicle.inventory;

						// Why not? Everyone uses it.
						if (inv.TestAdjustResource("Metal", -1000f) != 1f)
							options.Add("Metal");

						VehicleAttachmentPoint[] aps = mVehicle.attachmentPoints;
						foreach (VehicleAttachmentPoint ap in aps)
						{
							if (ap.functionalPart == null) continue;

							VehicleWeaponTurret wt = ap.functionalPart as VehicleWeaponTurret;
							if (wt != null)
							{
								CompoundRecord[] recs = wt.resources;
								if (recs == null || recs.Length == 0) continue;

								foreach (CompoundRecord rec in recs)
								{
									if (rec.compound != null && rec.compound.isTangible)
										if (inv.TestAdjustResource(rec.name, -1000f) != 1f)
											options.Add(rec.name, true);
								}
							}
							else
							{
								VehicleEngine ve = ap.functionalPart as VehicleEngine;

								if (ve != null)
								{
									if (ve.fuel != null) options.Add(ve.fuel.name, true);
								}
							}
						}

						if (options.size > 0)
						{
							// Randomly select one of the options
							string o = options.buffer[Random.Range(0, options.size)];
							Compound c = Compound.Get(o);

							// Radioactive compounds are not dropped.
							if (c != null && !c.isRadioactive && c.price > 0.0f)
							{
								float count = Random.Range(5000f, 10000f);

								if (count * c.price > 25f)
								{
									count = 25f / c.price;
								}
								ii = new InventoryItem(o, count);
							}
						}
					}
				}

				if (ii == null)
				{
					// Drop some random loot
					ii = GenerateRandomItem(0);
				}
			}

			if (ii != null)
			{
				string chat = Localization.Get("airDrop" + Random.Range(0, 8));
				chat = chat.Replace("{0}", targetName);
				chat = chat.Replace("{1}", ii.GetClickableName());
				Say(chat);

				// Without a target inventory, the item is ejected into the world.
				if (mTarget != null && mTarget.inventory != null)
				{
					mTarget.inventory.AddItem(ii, mVehicle, true, true);
				}
				else mVehicle.inventory.Eject(ii, false);
			}
		}
		// Reached even when a drop already happened, so a repeated call still sends the vehicle
		// away.
		mVehicle.ClearMoveTarget();
		Invoke("Leave", 2f);
	}
}
