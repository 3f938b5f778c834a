using UnityEngine;
using TNet;

/// <summary>
/// Object that can leave the area (the terrain tile's channel) it was created in: what happens then is its out-of-bounds action.
/// Its owner checks about once a second whether it still stands on its channel's tile.
/// </summary>

public class TransferableObject : TNBehaviour
{
	/// <summary>
	/// What happens to the object once it is out of bounds.
	/// </summary>

	public enum OutOfBoundsAction
	{
		Transfer,
		Destroy,
	}

	[Tooltip("What happens to the object once it is out of bounds")]
	public OutOfBoundsAction oobAction = OutOfBoundsAction.Transfer;

	/// <summary>
	/// Called when the object has left its area.
	/// </summary>

	[System.NonSerialized] public System.Action onTransferOut;

	/// <summary>
	/// Whether the object may be destroyed: no player is inside it.
	/// </summary>

	public bool CanDestroy ()
	{
		ControllableEntity ce = GetComponent<ControllableEntity>();
		return ce == null || ce.players.size == 0;
	}

	public override void OnStart ()
	{
		base.OnStart();
		InvokeRepeating("CheckBounds", 1f, 1f);
	}

	/// <summary>
	/// Out of its tile, the object is destroyed, or moved into the channel of the tile it stands on (when that channel is joined and
	/// no player is inside it); either way it is told first.
	/// </summary>

	void CheckBounds ()
	{
		if (tno == null || !tno.isMine || !tno.canSend || WorldGenerator.instanceID != 0) return;

		Transform t = transform;
		Vector3D pos = FloatingOrigin.positionOffset + t.position;
		int channelID = ProceduralTerrain.GetTileID(pos);
		if (channelID == tno.channelID) return;

		if (oobAction == OutOfBoundsAction.Destroy)
		{
			if (onTransferOut != null) onTransferOut();
			if (CanDestroy()) tno.DestroySelf();
		}
		else if (TNManager.IsInChannel(channelID) && CanDestroy())
		{
			if (onTransferOut != null) onTransferOut();
			FactionEntity fe = GetComponent<FactionEntity>();
			uint factionID = (fe != null) ? fe.factionID : 0U;
			Quaternion rot = t.rotation;
			CancelInvoke("CheckBounds");

			GameTools.ExportObject(tno, delegate (DataNode node)
			{
				GameTools.ImportGroup(node, pos, rot, factionID, channelID, false);
				tno.DestroySelf();
			});
		}
	}
}
