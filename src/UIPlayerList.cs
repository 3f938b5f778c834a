using UnityEngine;
using TNet;

/// <summary>
/// The player list window: each time it is shown, a line for every player in the world (the local player first), then
/// one for each member of the player's faction who is not online.
/// </summary>

public class UIPlayerList : MonoBehaviour
{
	public UIGrid grid;
	public GameObject linePrefab;

	UIPlayerListLine AddLine () { return NGUITools.AddChild(grid.gameObject, linePrefab).GetComponent<UIPlayerListLine>(); }

	void OnEnable ()
	{
		NGUITools.DestroyChildren(grid.transform);
		List<Player> others = TNManager.players;
		AddLine().Refresh(TNManager.player, 0);
		for (int i = 0; i < others.size; ++i) AddLine().Refresh(others.buffer[i], i + 1);

		GameFaction fac = GameFaction.mine;
		DataNode members = (fac != null) ? fac.members : null;

		for (int i = 0, index = others.size + 1; members != null && i < members.children.size; ++i)
			if (Game.GetPlayer(members.children.buffer[i].name) == null) AddLine().Refresh(members.children.buffer[i], index++);
		grid.Reposition();
	}
}
