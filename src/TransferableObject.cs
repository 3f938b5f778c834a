using UnityEngine;

/// <summary>
/// Object that can leave the area (the terrain tile's channel) it was created in: what happens then is its out-of-bounds action.
/// </summary>

public class TransferableObject : MonoBehaviour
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
}
