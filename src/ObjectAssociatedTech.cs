using UnityEngine;

/// <summary>
/// Object-associated tech script unlocks a technology when the specified vehicle is defeated.
/// On the clientside it also changes the tooltip to match the object's type.
/// </summary>

[RequireComponent(typeof(ControllableEntity))]
public class ObjectAssociatedTech : MonoBehaviour
{
	static TNet.List<ObjectAssociatedTech> mList = new TNet.List<ObjectAssociatedTech>();

	/// <summary>
	/// Name of the technology that gets unlocked when the players defeat this object.
	/// </summary>

	[Tooltip("Name of the technology that gets unlocked when the players defeat this object")]
	public string techName;

	/// <summary>
	/// Title key on the vehicle that gets changed when the technology above has been unlocked.
	/// </summary>

	[Tooltip("Title key on the vehicle that gets changed when the technology above has been unlocked")]
	public string titleKey;

	/// <summary>
	/// Tooltip key on the vehicle that gets changed when the technology above has been unlocked.
	/// </summary>

	[Tooltip("Tooltip key on the vehicle that gets changed when the technology above has been unlocked")]
	public string tooltipKey;

	ControllableEntity mVehicle;

	void OnEnable ()
	{
		mList.Add(this);
		mVehicle = GetComponent<ControllableEntity>();
		// The handler is added on enable and removed on disable, so it is never subscribed twice.
		mVehicle.onExplode += OnExplode;
	}

	void OnDisable ()
	{
		mList.Remove(this);
		if (mVehicle) mVehicle.onExplode -= OnExplode;
	}

	void Start () { UpdateKeys(); }

	/// <summary>
	/// Delayed check to see if the technology has been unlocked, changing the titles where needed.
	/// </summary>

	void UpdateKeys ()
	{
		// Titles depend on the local player's faction; without one, nothing changes.
		ControllableEntity pev = ControllableEntity.mine;
		if (pev == null) return;
		GameFaction faction = pev.faction;
		if (faction == null) return;
		if (faction.HasTech(techName))
		{
			mVehicle.titleKey = titleKey;
			mVehicle.tooltipKey = tooltipKey;
		}
	}

	/// <summary>
	/// Unlock the technology on destruction.
	/// </summary>

	void OnExplode ()
	{
		// Unlocks happen only in the world whose instanceID is 0, and only on the owner of the
		// exploding vehicle.
		if (WorldGenerator.instanceID != 0) return;

		if (!string.IsNullOrEmpty(techName) && mVehicle.tno.isMine && mVehicle.threatList != null)
		{
			// Each threat vehicle that has a main player and a faction unlocks the tech for its
			// faction; the same faction may be unlocked repeatedly.
			foreach (var a in mVehicle.threatList)
			{
				if (a.vehicle == null) continue;
				if (a.vehicle.mainPlayer == null) continue;
				if (a.vehicle.faction == null) continue;
				a.vehicle.faction.UnlockTech(techName);
			}
		}

		// Update all tooltips after 1 second
		foreach (var i in mList) i.Invoke("UpdateKeys", 1f);
	}
}
