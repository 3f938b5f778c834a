/*
 * Fills one row of a player list, either from an online Player or from a faction member's DataNode
 * shown as offline, and builds a right-click popup for that row. Each Refresh overload sets one of
 * player or data and clears the other, and OnClick branches on which one is null. mRank holds the
 * rank shown after "#", so the promote and demote popup entries can label the target rank and
 * rewrite label1 in place. mDefaultColor is static and shared by every row.
 */
using UnityEngine;
using TNet;

/// <summary>
/// Populates the player list line's information.
/// </summary>

public class UIPlayerListLine : MonoBehaviour
{
	public UILabel label0;
	public UILabel label1;
	public UILabel label1b;
	public UILabel label2;
	public UILabel label3;
	public UISprite divider;
	public UISprite platform;

	[System.NonSerialized] public Player player;
	[System.NonSerialized] public DataNode data;

	/// <summary>
	/// Static, so the first row that runs the Player overload captures label0's color as the
	/// default for all rows; the DataNode overload reads mDefaultColor but never sets it.
	/// </summary>
	static bool mCached = false;
	static Color mDefaultColor;
	/// <summary>
	/// Promoting decrements this value and demoting increments it; the Player overload sets it to
	/// -1 for members of other factions.
	/// </summary>
	[System.NonSerialized] int mRank = -1;

	/// <summary>
	/// Used for a neutral faction when either faction's alliances list contains the other's uid.
	/// </summary>
	public Color allyRequestColor;

	/// <summary>
	/// Populate the line's information.
	/// </summary>

	public void Refresh (DataNode data, int index)
	{
		player = null;
		this.data = data;

		label0.color = UIGameChat.GetReactionColor(GameFaction.Reaction.Allied, mDefaultColor, true);
		platform.enabled = false;

		// The row number is 1-based: index 0 shows as 1, followed by the member's "name" child in
		// italics.
		label0.text = "[66]" + (index + 1) + "[ff] [i]" + data.GetChild<string>("name");

		GameFaction fac = GameFaction.mine;
		ulong uid;
		// data.name is parsed as the member's account id; if parsing fails, TryParse leaves uid at
		// 0.
		ulong.TryParse(data.name, out uid);
		mRank = fac.GetMemberRank(uid);
		label1.text = "[i]" + fac.visibleName + " [66](#" + mRank + ")";

		// Falls back to the "Offline (UI)" key when no "Offline" localization entry exists.
		label1b.text = "[i]" + Localization.Get(Localization.Exists("Offline") ? "Offline" : "Offline (UI)");

		label2.enabled = false;
		label3.enabled = false;
	}
	
	/// <summary>
	/// Populate the line's information.
	/// </summary>

	public void Refresh (Player player, int index)
	{
		if (!mCached)
		{
			mCached = true;
			mDefaultColor = label0.color;
		}

		this.player = player;
		data = null;

		GameFaction myGroup = GameFaction.mine;
		GameFaction grp = GameFaction.Find(player);

		GameFaction.Reaction reaction = GameFaction.GetReaction(myGroup, grp);
		Color textColor = (grp == null) ? mDefaultColor : UIGameChat.GetReactionColor(reaction, mDefaultColor, myGroup == grp);

		// Overrides the reaction color with allyRequestColor when the factions are neutral and
		// either one lists the other in its alliances.
		if (reaction == GameFaction.Reaction.Neutral && myGroup != null && grp != null)
		{
			if (grp.alliances.Contains(myGroup.uid) || myGroup.alliances.Contains(grp.uid))
			{
				textColor = allyRequestColor;
			}
		}
		label0.color = textColor;

		// Set the player's platform
		RuntimePlatform flag = (RuntimePlatform)player.Get<byte>("ptf");
		
		// The "ptf" byte is cast to RuntimePlatform. The player and editor builds of each OS share
		// one icon, and any other value gets the lock icon.
		if (flag == RuntimePlatform.WindowsPlayer || flag == RuntimePlatform.WindowsEditor)
		{
			platform.spriteName = "Windows Icon - Mini";
		}
		else if (flag == RuntimePlatform.OSXPlayer || flag == RuntimePlatform.OSXEditor)
		{
			platform.spriteName = "OSX Icon - Mini";
		}
		else if (flag == RuntimePlatform.LinuxPlayer || flag == RuntimePlatform.LinuxEditor)
		{
			platform.spriteName = "Linux Icon - Mini";
		}
		else
		{
			platform.spriteName = "Lock Icon - Mini";
		}
		platform.enabled = true;

		// Player's name
		string playerLabel = "[66]" + (index + 1) + "[ff] " + player.name;
		if (player.Get<bool>("afk")) playerLabel += " [99](" + Localization.Get("AFK") + ")[ff]";
		label0.text = playerLabel;

		// Player's group indicator
		if (grp == null)
		{
			label1.text = string.Empty;
		}
		else if (grp != null && grp == GameFaction.mine)
		{
			// Only members of the local faction get a rank, looked up by account id.
			mRank = grp.GetMemberRank(Game.GetAccountID(player));
			label1.text = grp.visibleName + " [66](#" + mRank + ")";
		}
		else
		{
			mRank = -1;
			label1.text = grp.visibleName;
		}

		// Instance indicator
		if (label1b != null)
		{
			int inst = player.Get<int>("inst");

			// An "inst" of 0 is treated as the open world. Admins and allied players see the name
			// of the outpost at the player's x/z position, or, if there is none, the position
			// converted to meters and rounded, for example "120 -45". Everyone else sees only
			// "world". A nonzero instance shows the raw id to admins and a generic label to
			// others.
			if (inst == 0)
			{
				if (TNManager.isAdmin || reaction == GameFaction.Reaction.Allied)
				{
					Vector3D d = player.Get<Vector3D>("pos");
					FactionOutpost o = FactionOutpost.Find(d.x, d.z);

					if (o == null)
					{
						int x = MathD.RoundToInt(Game.UnitsToMeters(d.x));
						int z = MathD.RoundToInt(Game.UnitsToMeters(d.z));
						label1b.text = x + " " + z;
					}
					else
					{
						label1b.text = o.visibleName;
					}
				}
				else
				{
					label1b.text = Localization.Get("world");
				}
			}
			else
			{
				label1b.text = TNManager.isAdmin ? inst.ToString() : Localization.Get("instance");
			}
		}

		// Extra information
		label2.text = player.Get<string>("note");

		// Striped background
		divider.alpha = ((index & 1) == 1) ? 1f : 0.75f;

		// Version
		int playerVer = player.Get<int>("version", Game.version);
		// A player with no "version" value defaults to the local version, so the label keeps the
		// default color.
		label3.text = Game.FormatVersion(playerVer);

		// Older versions are shown in a redder orange and newer versions in a lighter orange.
		if (Game.version == playerVer) label3.color = mDefaultColor;
		else if (playerVer < Game.version) label3.color = new Color(1f, 0.35f, 0f);
		else if (playerVer > Game.version) label3.color = new Color(1f, 0.65f, 0f);

		label2.enabled = true;
		label3.enabled = true;
	}

	/// <summary>
	/// Right-click brings up a menu with options for the player.
	/// </summary>

	public void OnClick ()
	{
		// A currentTouchID of -2 is NGUI's right mouse button. On the local player's own row,
		// right-click only offers leaving the faction. On other rows it builds a popup, and any
		// other click on an online row opens a private message.
		if (player == TNManager.player)
		{
			if (UICamera.currentTouchID == -2)
			{
				GameFaction fac = GameFaction.mine;
				if (fac != null)
				{
					UIGenericPopupList pop = UIGenericPopupList.instance;
					pop.Clear();
					pop.isLocalized = false;
					pop.AddItem(Localization.Get("LeaveFaction"), GameFaction.Leave);
					pop.Show();
				}
			}
		}
		else if (UICamera.currentTouchID == -2)
		{
			UIGenericPopupList pop = UIGenericPopupList.instance;
			pop.Clear();
			pop.isLocalized = false;

			if (player == null)
			{
				GameFaction fac = GameFaction.mine;
				if (fac == null) return;

				// For offline rows, the rank comes from the node's own value and the name from its
				// "name" child.
				mRank = data.Get<int>();
				string playerName = data.GetChild<string>("name");

				// Each faction action is first called with true, and that result decides whether
				// the entry is added. The delegate calls it again with false when the entry is
				// chosen.
				if (fac.Promote(playerName, true))
				{
					pop.AddItem(Localization.Format("FacPromote", mRank - 1), delegate ()
					{
						fac.Promote(playerName, false);
						// Adjusts the displayed rank locally and then re-reads the member node
						// from fac.members under the same name.
						--mRank;
						label1.text = "[i]" + fac.visibleName + " [66](#" + mRank + ")";

						// Refresh the data
						data = fac.members.GetChild(data.name);
					});
				}

				if (fac.Demote(playerName, true))
				{
					pop.AddItem(Localization.Format("FacDemote", mRank + 1), delegate ()
					{
						fac.Demote(playerName, false);
						++mRank;
						label1.text = "[i]" + fac.visibleName + " [66](#" + mRank + ")";

						// Refresh the data
						data = fac.members.GetChild(data.name);
					});
				}

				if (fac.Kick(playerName, true))
				{
					pop.AddItem(Localization.Format("FacKick", fac.visibleName), delegate ()
					{
						fac.Kick(playerName, false);
					});
				}
			}
			else
			{
				// Instance options
				if (WorldGenerator.instanceID != 0)
				{
					// Outside players are offered an invite, and players already in the channel
					// can only be kicked when this client hosts the instance.
					if (!TNManager.IsPlayerInChannel(player.id, WorldGenerator.instanceID))
					{
						pop.AddItem(Localization.Get("InviteInst"), delegate ()
						{
							WorldGenerator.InvitePlayerToInstance(player);
						});
					}
					else if (TNManager.IsHosting(WorldGenerator.instanceID))
					{
						pop.AddItem(Localization.Get("KickFromInst"), delegate ()
						{
							WorldGenerator.KickPlayerFromInstance(player.name);
						});
					}
				}

				// Faction options
				GameFaction myFac = GameFaction.mine;
				
				if (myFac != null)
				{
					GameFaction fac = GameFaction.Find(player);
					
					// Same-faction rows get rank actions and a Goto using MyPlayer.GoTo. Rows from
					// other factions get diplomacy, or an officer invite for factionless players,
					// plus a goto that works only in creative mode.
					if (fac == myFac)
					{
						if (fac == myFac)
						{
							mRank = fac.GetMemberRank(Game.GetAccountID(player));

							if (myFac.Promote(player.name, true))
							{
								pop.AddItem(Localization.Format("FacPromote", mRank - 1), delegate ()
								{
									myFac.Promote(player.name, false);
									--mRank;
									label1.text = myFac.visibleName + " [66](#" + mRank + ")";
								});
							}

							if (myFac.Demote(player.name, true))
							{
								pop.AddItem(Localization.Format("FacDemote", mRank + 1), delegate ()
								{
									myFac.Demote(player.name, false);
									++mRank;
									label1.text = myFac.visibleName + " [66](#" + mRank + ")";
								});
							}

							if (myFac.Kick(player.name, true))
							{
								pop.AddItem(Localization.Format("FacKick", myFac.visibleName), delegate ()
								{
									myFac.Kick(player.name, false);
								});
							}
						}

						pop.AddItem(Localization.Get("goto"), delegate ()
						{
							this.Goto(player);
						});
					}
					else
					{
						if (fac != null)
						{
							if (myFac.HasDeclaredWarOn(fac.uid))
							{
								pop.AddItem(Localization.Get("MakePeace"), fac.MakePeace);
							}
							else if (myFac.IsAlliedWith(fac.uid))
							{
								pop.AddItem(Localization.Get("CancelAlliance"), fac.CancelAlliance);
							}
							else
							{
								pop.AddItem(Localization.Get("DeclareAlliance"), fac.DeclareAlliance);
								pop.AddItem(Localization.Get("DeclareWar"), fac.DeclareWar);
							}
						}
						else if (myFac.isOfficer)
						{
							pop.AddItem(Localization.Format("FacInvite", myFac.visibleName), delegate ()
							{
								myFac.Invite(player.name);
							});
						}
						
						pop.AddItem(Localization.Get("goto"), delegate ()
						{
							if (GameOptions.creativeMode)
							{
								Vector3D pos = player.Get<Vector3D>("pos");
								MyPlayer.GoToIgnoreCD(pos);
							}
							else
							{
								UIStatusBar.ShowLocalizedError("mustAlly", 5f);
							}
						});
					}
				}
				else
				{
					// Without a faction, goto is available only in creative mode; otherwise a
					// "mustAlly" error shows for 5 seconds.
					pop.AddItem(Localization.Get("goto"), delegate ()
					{
						if (GameOptions.creativeMode)
						{
							Vector3D pos = player.Get<Vector3D>("pos");
							MyPlayer.GoToIgnoreCD(pos);
						}
						else
						{
							UIStatusBar.ShowLocalizedError("mustAlly", 5f);
						}
					});
				}
			}
			pop.Show();
		}
		else if (player != null)
		{
			UIGameChat.PM(player.name, string.Empty);
		}
	}

	/// <summary>
	/// Teleport to the specified player.
	/// </summary>

	void Goto (Player player)
	{
		Vector3D pos = player.Get<Vector3D>("pos");
		// Passes the player's name along with the position, unlike the creative-mode branches,
		// which call GoToIgnoreCD with the position only.
		MyPlayer.GoTo(pos, player.name);
	}
}
