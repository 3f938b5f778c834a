using System.IO;
using TNet;
using UnityEngine;

/// <summary>
/// This is technically part of the default game script, so you can modify it.
/// 
/// The purpose of this script is to add server configuration options to the server list and to react to their changes.
/// The change reaction methods are marked with [DoNotObfuscate] because the server can still perform changes even if
/// the game was obfuscated. Without [DoNotObfuscate] the server would not be able to change the properties as it would
/// look for the original functions, and those would no longer exist.
/// </summary>

public class GameServerConfig : MonoBehaviour
{
	public const float treeScale = 1.4f;

	public enum PvP
	{
		None,
		Normal,
		Always,
	}

	void OnClick ()
	{
		// Only admins may open the options window. Everyone else gets a localized error shown for
		// 3 seconds.
		if (!TNManager.isAdmin)
		{
			UIStatusBar.ShowLocalizedError("mustBeAdmin", 3f);
			return;
		}

		UIOptionsWindow.Show(gameObject);
	}

	/// <summary>
	/// Health multiplier.
	/// TNet.GameOption: Name, Order, Visible, Category
	/// TNet.GameToolip (and related) attributes: Special GUI descriptions. Can be localized and listed in the interface as such.
	/// </summary>

	[GameOption(null, 0, true)]
	[GameTooltip("hpScaleInfo", true)]
	public static float hpScale
	{
		get { return TNManager.GetServerData("hpScale", 2f); }
		// The value is clamped to between 0.5 and 8. For example 10 is stored as 8.
		set { TNManager.SetServerData("hpScale", Mathf.Clamp(value, 0.5f, 8f)); }
	}

	/// <summary>
	/// NPC Damage Modifier
	/// </summary>

	[GameOption(null, 0, true)]
	[GameTooltip("npcDamageInfo", true)]
	public static float npcDamage
	{
		get { return TNManager.GetServerData("npcDmg", 1f); }
		set { TNManager.SetServerData("npcDmg", Mathf.Clamp(value, 0.1f, 2f)); }
	}

	/// <summary>
	/// PvP Damage Modifier
	/// </summary>

	[GameOption(null, 0, true)]
	[GameTooltip("pvpDamageInfo", true)]
	public static float pvpDamage
	{
		get { return TNManager.GetServerData("pvpDmg", 0.5f); }
		set { TNManager.SetServerData("pvpDmg", Mathf.Clamp(value, 0.1f, 2f)); }
	}

	/// <summary>
	/// Frequency of an encounter in seconds.
	/// </summary>

	[GameOption(null, 0, true)]
	[GameTooltip("encounterFrequencyInfo", true)]
	public static int encounterFrequency
	{
		get { return TNManager.GetServerData("enc", 1800); }
		set
		{
			// Zero is let through unchanged, while any other value below 600 is raised to 600. For
			// example 300 becomes 600, but 0 stays 0.
			if (value != 0 && value < 600) value = 600;
			TNManager.SetServerData("enc", value);
		}
	}

	/// <summary>
	/// Fixed time of day. 0 for currentl time.
	/// </summary>

	[GameOption(null, 0, true)]
	[GameTooltip("fixedTimeInfo", true)]
	public static int fixedTime
	{
		get { return TNManager.GetServerData("time", 0); }
		set
		{
			// Zero is stored as null rather than as 0, so the "time" entry is removed instead of
			// being set. The getter then falls back to its default of 0.
			if (value != 0) TNManager.SetServerData("time", value);
			else TNManager.SetServerData("time", null);
		}
	}

	/// <summary>
	/// Whether resources should be ignored.
	/// </summary>

	[GameOption(null, 0, true)]
	[GameTooltip("creativeModeInfo", true)]
	public static bool creativeModeOption
	{
		get { return TNManager.GetServerData("creative", false); }
		set { TNManager.SetServerData("creative", value); }
	}

	/// <summary>
	/// Whether run-time code generation should be allowed.
	/// </summary>

	[GameOption(null, 0, true)]
	[GameTooltip("runTimeCodeInfo", true)]
	public static bool runTimeCode
	{
		get { return TNManager.GetServerData("rtc", false); }
		set { TNManager.SetServerData("rtc", value); }
	}

	/// <summary>
	/// Whether players should be able to pick a land of their choice (on a PvP server only).
	/// </summary>

	[GameOption(null, 0, true)]
	[GameTooltip("fsInfo", true)]
	public static bool freeStart
	{
		get { return TNManager.GetServerData("freeStart", false); }
		set { TNManager.SetServerData("freeStart", value); }
	}

	/// <summary>
	/// Whether structures should be sucked into the ground about 15% (the very first buildings are always fragile like this).
	/// </summary>

	[GameOption(null, 0, true)]
	[GameTooltip("fragileInfo", true)]
	public static bool fragile
	{
		get { return TNManager.GetServerData("fragile", false); }
		set { TNManager.SetServerData("fragile", value); }
	}

	/// <summary>
	/// Whether permanent death is enabled.
	/// </summary>

	[GameOption(null, 0, true)]
	[GameTooltip("permaDeathInfo", true)]
	public static bool permaDeath
	{
		get { return TNManager.GetServerData("pd", false); }
		set { TNManager.SetServerData("pd", value); }
	}

	/// <summary>
	/// Resources multiplier.
	/// </summary>

	[GameOption(null, 0, true)]
	[GameTooltip("resourcesMultInfo", true)]
	public static float resourcesMult
	{
		get { return TNManager.GetServerData("resourcesMult", 1f); }
		set { TNManager.SetServerData("resourcesMult", value); }
	}

	/// <summary>
	/// How fast the player extracts resources.
	/// </summary>

	[GameOption(null, 0, true)]
	[GameTooltip("resExtractRateInfo", true)]
	public static float resExtractRate
	{
		get { return TNManager.GetServerData("resRate", 1f); }
		set { TNManager.SetServerData("resRate", value); }
	}

	[GameOption(null, 0, true)]
	[GameTooltip("pvpInfo", true)]
	public static PvP pvp
	{
		// The value is stored as an int and cast back when read. The default is Normal.
		get { return (PvP)TNManager.GetServerData("pvp", (int)PvP.Normal); }
		set { TNManager.SetServerData("pvp", (int)value); }
	}

	[GameOption(null, 0, true)]
	[GameTooltip("pvpSafeHoursInfo", true)]
	public static int pvpSafeHours
	{
		get { return TNManager.GetServerData("pvpSafeHours", 48); }
		// Negative values are stored as 0. There is no upper limit.
		set { TNManager.SetServerData("pvpSafeHours", (value < 0 ? 0 : value)); }
	}

	/// <summary>
	/// Required tech points to invent a building.
	/// </summary>

	[GameOption(null, 0, true)]
	[GameTooltip("techCostInfo", true)]
	public static int techCost
	{
		get { return TNManager.GetServerData("techCost", 24000); }
		// The value is clamped to between 3600 and 720000. For example 1000 is stored as 3600.
		set { TNManager.SetServerData("techCost", Mathf.Clamp(value, 3600, 720000)); }
	}

	[GameOption(null, 0, true)]
	[GameTooltip("techIncInfo", true)]
	[Clamp(0f, 1f), Steps(21)]
	public static float techInc
	{
		get { return TNManager.GetServerData("techInc", 0.7f); }
		set { TNManager.SetServerData("techInc", value); }
	}

	[GameOption(null, 0, true)]
	[GameTooltip("techBoostInfo", true)]
	[Clamp(0f, 1f), Steps(21)]
	public static float techBoost
	{
		get { return TNManager.GetServerData("techBoost", 0.3f); }
		set { TNManager.SetServerData("techBoost", value); }
	}

	/// <summary>
	/// How much your ally count affects your tech improvement rate.
	/// </summary>

	[GameOption(null, 0, true)]
	[GameTooltip("allyBoostInfo", true)]
	[Clamp(0f, 1f), Steps(21)]
	public static float allyBoost
	{
		get { return TNManager.GetServerData("allyBoost", 0.15f); }
		set { TNManager.SetServerData("allyBoost", value); }
	}

	/// <summary>
	/// Amount of time required for a player called "Stuck" to unstick themselves.
	/// </summary>

	[GameOption(null, 0, true)]
	[GameTooltip("stuckCooldownInfo", true)]
	public static int stuckCooldown
	{
		get { return TNManager.GetServerData("stuckCooldown", 180); }
		set { TNManager.SetServerData("stuckCooldown", value); }
	}

	/// <summary>
	/// Amount of time required to capture an outpost or a base.
	/// </summary>

	[GameOption(null, 0, true)]
	[GameTooltip("capTimeInfo", true)]
	public static int capTime
	{
		get { return TNManager.GetServerData("capTime", 180); }
		set { TNManager.SetServerData("capTime", value); }
	}

	/// <summary>
	/// Cooldown for capturing outposts/bases. This cooldown is in effect if another war is fought in the same place within 24 hours after the previous war's end.
	/// </summary>

	[GameOption(null, 0, true)]
	[GameTooltip("warCapDelayInfo", true)]
	public static int warCapDelay
	{
		get { return TNManager.GetServerData("warCapDelay", 2 * 3600); }
		set { TNManager.SetServerData("warCapDelay", value); }
	}

	/// <summary>
	/// Maximum number of buildings to have on the server.
	/// </summary>

	[GameOption(null, 0, true)]
	[GameTooltip("maxBuildingsInfo", true)]
	public static int maxBuildings
	{
		get { return TNManager.GetServerData("maxBuildings", 1000); }
		set { TNManager.SetServerData("maxBuildings", value); }
	}

	/// <summary>
	/// Maximum pollution amount allowed on the server.
	/// </summary>

	[GameOption(null, 0, true)]
	[GameTooltip("maxPollutionInfo", true)]
	public static int maxPollution
	{
		get { return TNManager.GetServerData("maxPollution", 2000000); }
		// The value is never stored below 10000. Larger values are kept as they are.
		set { TNManager.SetServerData("maxPollution", Mathf.Max(10000, value)); }
	}

	/// <summary>
	/// Fraction of the maximum pollution that is considered dangerous.
	/// </summary>

	[GameOption(null, 0, true)]
	[GameTooltip("dangerPollutionInfo", true)]
	[Clamp(0.1f, 1f), Steps(19), OnUpdate("ShowPercent")]
	public static float dangerPollutionPercent
	{
		get { return TNManager.GetServerData("dangerPollution", 0.8f); }
		set { TNManager.SetServerData("dangerPollution", value); }
	}

	/// <summary>
	/// Chance of a UFO ship appearing.
	/// </summary>

	[GameOption(null, 0, true)]
	[GameTooltip("ufoChanceInfo", true)]
	[Clamp(0f, 1f), Steps(21)]
	public static float ufoChance
	{
		get { return TNManager.GetServerData("ufoChance", 0.25f); }
		set { TNManager.SetServerData("ufoChance", value); }
	}

	/// <summary>
	/// Starter area spawn chance, in case of multiple starter areas.
	/// </summary>

	[GameOption(null, 0, true)]
	[GameTooltip("starterChanceInfo", true)]
	[Clamp(0f, 1f), Steps(21)]
	public static float starterChance
	{
		get { return TNManager.GetServerData("sc", 0.1f); }
		set { TNManager.SetServerData("sc", value); }
	}

	/// <summary>
	/// Outpost spawn chance.
	/// </summary>

	[GameOption(null, 0, true)]
	[GameTooltip("ocChanceInfo", true)]
	[Clamp(0f, 1f), Steps(21)]
	public static float outpostChance
	{
		get { return TNManager.GetServerData("oc", 0f); }
		set { TNManager.SetServerData("oc", value); }
	}

	/// <summary>
	/// Outpost distance in meters.
	/// </summary>

	[GameOption(null, 0, true)]
	[GameTooltip("odInfo", true)]
	public static float outpostDistance
	{
		get { return TNManager.GetServerData("od", 850f); }
		// Any distance below 850 is raised to 850, which is also the default.
		set { TNManager.SetServerData("od", (value < 850f ? 850f : value)); }
	}

	/// <summary>
	/// Number of UFO ships that may be shot down for their loot.
	/// </summary>

	[GameOption(null, 0, true)]
	[GameTooltip("ufoCountInfo", true)]
	public static int ufoCount
	{
		get { return TNManager.GetServerData("ufoCount", 1); }
		set { TNManager.SetServerData("ufoCount", value); }
	}

	/// <summary>
	/// Number of outposts that each player can own (in addition to the main one).
	/// </summary>

	[GameOption(null, 0, true)]
	[GameTooltip("playerOutpostsInfo", true)]
	public static int playerOutposts
	{
		get { return TNManager.GetServerData("playerOutposts", 10); }
		set { TNManager.SetServerData("playerOutposts", value); }
	}

	/// <summary>
	/// World Market change in percent per 5 minutes.
	/// </summary>

	[GameOption(null, 0, true)]
	[GameTooltip("marketChangeInfo", true)]
	public static int marketChange
	{
		get { return TNManager.GetServerData("marketChange", 3); }
		// The value is never stored below 1. For example 0 or -5 becomes 1.
		set { TNManager.SetServerData("marketChange", (value < 1 ? 1 : value)); }
	}

	/// <summary>
	/// Teleport cooldown.
	/// </summary>

	[GameOption(null, 0, true)]
	[GameTooltip("gotoCDInfo", true)]
	public static int gotoCD
	{
		get { return TNManager.GetServerData("gotoCD", 2 * 3600); }
		// Negative values are stored as 0.
		set { TNManager.SetServerData("gotoCD", (value < 0 ? 0 : value)); }
	}

	/// <summary>
	/// Server password. Only admins see the real value.
	/// </summary>

	[GameOption(null, 0, true)]
	[Password]
	public static string serverPassword
	{
		// The getter always returns this placeholder, so the real password is never read back into
		// the options window.
		get { return "???"; }
		set
		{
			// Only a connected admin can send the request. Receiving the "???" placeholder means
			// the field was left unchanged, so it must not be sent as a new password.
			if (TNManager.isConnected && TNManager.isAdmin && value != "???")
			{
				BinaryWriter writer = TNManager.BeginSend(Packet.RequestSetPassword);
				// The int.MaxValue written before the password is part of the RequestSetPassword
				// packet layout, and the field order must stay the same.
				writer.Write(int.MaxValue);
				writer.Write(value);
				TNManager.EndSend();
			}
		}
	}

	/// <summary>
	/// Slider-based server options use this method as their update callback, so that they show the correct values.
	/// </summary>

	[DoNotObfuscate]
	void ShowPercent (GameOption opt)
	{
		// The option widget may have no "Info" child, or that child may have no UILabel. In either
		// case nothing is shown.
		var tr = opt.uiComponent.transform.Find("Info");
		if (tr == null) return;
		var lbl = tr.GetComponent<UILabel>();
		// The option value is a fraction and is shown as a whole percent. For example 0.8 is shown
		// as "80%".
		if (lbl != null) lbl.text = ((float)opt.value * 100f).ToString("N0") + "%";
	}
}
