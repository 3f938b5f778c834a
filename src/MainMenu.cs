/*
 * Drives the main menu from startup to entering a world. Start restores the saved player name and
 * waits for the mod manager. It then either shows the mod list or locks mods and loads prefabs,
 * and both routes end in Proceed, which wires the buttons and shows the main panel once prefabs
 * finish loading. The play buttons host a local server for a saved world or the tutorial, connect
 * to a typed address, or open the online panel. A successful connection reaches OnNetworkConnect,
 * which joins the world channel once prefabs are ready, and a server started here is stopped by a
 * one-shot disconnect handler.
 */
using UnityEngine;
using UnityEngine.SceneManagement;
using System.Collections;
using System.IO;
using System.Collections.Generic;
using TNet;

/// <summary>
/// Script that handles the main menu.
/// </summary>

public class MainMenu : MonoBehaviour
{
	/// <summary>
	/// Port used when hosting with friends allowed, and added to a typed address that has no colon,
	/// so "host" becomes "host:5190".
	/// </summary>
	const int port = 5190;

    [Header("Panels")]
    public UIPanel mainPanel;
    public UIPanel playPanel;
    public UIPanel connectPanel;
    public UIPanel onlinePanel;
    public UIPanel modList;

    [Header("Common")]
    public UIInput username;
    public UIButton showPlay;
	public UIButton showConnect;
    public UIButton showTutorial;
    public UILabel steamID;

    public UIFont font;

    [Header("Create")]
    public UIInput worldName;
	public UIToggle allowFriends;
	public UIButton hostButton;
	public UILabel hostButtonLabel;
	public UILabel allowTooltip;
	public UIButton fileListButton;

    [Header("Connect")]
    public UIInput directAddress;
    public UIButton directConnect;
    public UIButton onlineButton;

	/// <summary>
	/// Paired with OnDisable so the network callbacks reach this menu only while it is enabled.
	/// </summary>
	void OnEnable () { TNManager.onDisconnect += OnNetworkDisconnect; TNManager.onConnect += OnNetworkConnect; }

    IEnumerator Start ()
    {
        // The saved name takes priority over MyPlayer.username, and symbols are stripped before it
        // fills the field and becomes the network player name.
        string s = NGUIText.StripSymbols(PlayerPrefs.GetString("username", MyPlayer.username));
        username.value = s;
        TNManager.playerName = s;
        // The main panel stays hidden and transparent until FinishedLoading shows it.
        mainPanel.gameObject.SetActive(false);
        mainPanel.alpha = 0f;

        if (steamID != null)
            steamID.text = Steam.userID.ToString();

        while (!ModManager.started) yield return null;

        // The mod list is offered only when mods exist and are not yet locked; its onFinished
        // calls Proceed, so both branches end there.
        if (ModManager.availableMods.size > 0 && !ModManager.isLocked)
        {
            UIModList ml = modList.GetComponent<UIModList>();
            if (ml != null) ml.onFinished = Proceed;
            UIWindow.Show(modList);
        }
        else StartCoroutine(ProceedNoMods());
    }

    IEnumerator ProceedNoMods ()
    {
        // Mods are locked and marked loaded before the prefabs load; when mods are already locked,
        // prefabs are not loaded here and Proceed runs at once.
        if (!ModManager.isLocked)
        {
            ModManager.isLocked = true;
            ModManager.isDoneLoading = true;
            yield return PrefabManager.LoadPrefabs();
        }
        Proceed();
    }

    void Proceed ()
    {
        // Finish loading all prefabs
        if (!PrefabManager.finishedLoading)
        {
            string loading = Localization.Get("Loading", true);

            // Actual prefab load finished notification
            PrefabManager.onLoad = delegate(string message) { UIStatusBar.Show(loading, message, 1000f); };

            // Prefab totally done
            PrefabManager.onFinishedLoading = delegate() { UIStatusBar.Show(Localization.Get("Done!", true), Localization.Get("LoadingFinished", true), 1000f); FinishedLoading(); };
        }
        else FinishedLoading();

        // Single player
		EventDelegate.Set(showPlay.onClick, delegate()
		{
            // Square brackets become braces before the empty and glyph checks, so the saved and
            // network name carry braces.
            string name = NGUIText.StripSymbols(username.value).Replace('[', '{').Replace(']', '}');
            
            if (string.IsNullOrEmpty(name))
            {
                GameAudio.PlayError();
                username.isSelected = true;
            }
            else if (!IsPlayerNameValid(name))
            {
                // Rejected when any character has no glyph in the menu font; see
                // IsPlayerNameValid.
                UIStatusBar.ShowLocalizedError("InvalidName", 3f);
                GameAudio.PlayError();
                username.isSelected = true;
            }
            else
            {
                PlayerPrefs.SetString("username", name);
                TNManager.playerName = name;
                UIWindow.Show(playPanel);
            }
		});
		
		// Multiplayer
		EventDelegate.Set(showConnect.onClick, delegate()
		{
            // Only symbols are stripped here; multiplayer names get no bracket replacement or
            // glyph check.
            string name = NGUIText.StripSymbols(username.value);

            if (string.IsNullOrEmpty(name))
            {
                GameAudio.PlayError();
                username.isSelected = true;
            }
            else
            {
                PlayerPrefs.SetString("username", name);
                TNManager.playerName = name;
                UIWindow.Show(connectPanel);
            }
		});

        EventDelegate.Set(hostButton.onClick, ClickSingleplayer);
        EventDelegate.Set(directConnect.onClick, ClickDirectConnect);
        EventDelegate.Set(onlineButton.onClick, ClickConnectOnline);
        EventDelegate.Set(fileListButton.onClick, ClickShowFileList);
        EventDelegate.Set(worldName.onChange, ChangeWorldName);

        // Clicking the tooltip writes the external address into it and copies that address to the
        // clipboard.
        UIEventListener.Get(allowTooltip.gameObject).onClick = delegate (GameObject go)
        {
            string addr = Tools.externalAddress.ToString();
            allowTooltip.text = Localization.Format("DC Address", addr);
            NGUITools.clipboard = addr;
            UIStatusBar.Show(Localization.Get("Note", true), Localization.Get("Address Copied", true), 1000f);
        };

        EventDelegate.Set(showTutorial.onClick, ClickTutorial);
    }

    void FinishedLoading ()
    {
        UIWindow.Show(mainPanel);
        // A non-empty auto-connect string connects straight away, and the -fpsTest switch is
        // checked only when there is none.
        string url = Steam.autoConnectString;

        if (!string.IsNullOrEmpty(url))
        {
            UIStatusBar.Show(Localization.Get("Connecting", true), Localization.Get("Please wait", true), 1000f);

            // Try to connect through Steam first, falling back to a direct connection
            if (!Steam.Connect(url)) TNManager.Connect(url);
        }
        else
        {
            string[] args = System.Environment.GetCommandLineArgs();

            if (args != null)
            {
                for (int i = 0; i < args.Length; ++i)
                {
                    if (args[i] == "-fpsTest")
                    {
                        SceneManager.LoadScene("Z. PerfTest");
                        break;
                    }
                }
            }
        }
    }

	void OnDisable () { TNManager.onDisconnect -= OnNetworkDisconnect; TNManager.onConnect -= OnNetworkConnect; }

    /// <summary>
    /// Names cannot include symbols that cannot be found in the font.
    /// </summary>

    bool IsPlayerNameValid (string s)
    {
        // Without a font or a bitmap font every name passes. An empty string also passes because
        // the loop never runs, which is why callers test for empty first.
        if (font != null)
        {
            BMFont b = font.bmFont;

            if (b != null)
            {
                foreach (char c in s)
                {
                    BMGlyph g = b.GetGlyph(c);
                    if (g == null) return false;
                }
            }
        }
        return true;
    }

    void ClickSingleplayer ()
    {
        // Ignored while a connection is pending or open, so repeated clicks do not start a second
        // server.
        if (TNManager.isTryingToConnect || TNManager.isConnected) return;
        
        if (!Steam.isActive && !Discord.isActive)
        {
            UIStatusBar.Show(Localization.Get("Error", true), Localization.Get("Steam must be active", true), 1000f);
            return;
        }
		
        // The first host attempt shows the tutorial prompt instead. The flag is saved before the
        // choice, so the prompt appears once, and its second callback re-enters this method, which
        // then skips the prompt.
        if (PlayerPrefs.GetInt("tutorial", 0) == 0)
        {
            UIDialogWindow.Show(Localization.Get("Tutorial", true), Localization.Get("TutorialNP", true),
				delegate() { ClickTutorial(); },
				delegate() { ClickSingleplayer(); });
            PlayerPrefs.SetInt("tutorial", 1);
            return;
        }

		if (string.IsNullOrEmpty(worldName.value))
		{
			GameAudio.PlayError();
			worldName.isSelected = true;
		}
		else
		{
			GameLobby lobby = FindObjectOfType<GameLobby>();
			// Lobby chat is on only while Steam is active and the Online Chat preference is not
			// zero (default 1).
			if (lobby != null) lobby.enabled = Steam.isActive && PlayerPrefs.GetInt("Online Chat", 1) != 0;
			Game.currentServerName = Localization.Get("Private Server", true);

			// Give it a local save location
			Tools.applicationDirectory = Game.name; // Don't want to see "Mono" here
			// Each world gets its own folder under Worlds in the documents path, holding
			// world.dat; for example "Island" maps to Worlds/Island.
			string path = Tools.GetDocumentsPath("Worlds/" + worldName.value);
			Tools.CreatePath(path);
			TNServerInstance.SetRootDirectory(path);

            // Only allow friends to join if desired
            if (allowFriends.value)
            {
                Game.allowFriendsToJoin = true;
                // Only this overload receives the port so friends can reach the server; the other
                // starts it with the file name alone.
                TNServerInstance.Start(port, 0, "world.dat", true);
            }
            else
            {
                Game.allowFriendsToJoin = false;
                TNServerInstance.Start("world.dat");
            }
            // Removing before adding keeps the handler registered once, even after several hosting
            // attempts.
            TNManager.onDisconnect -= ShutdownLocalServer;
            TNManager.onDisconnect += ShutdownLocalServer;
            TNManager.Connect();
        }
    }

    void ClickDirectConnect ()
    {
        if (TNManager.isTryingToConnect || TNManager.isConnected) return;

        // Unlike the other play actions, this one accepts only Steam.isActive, not Discord.
        if (!Steam.isActive)
        {
            UIStatusBar.Show(Localization.Get("Error", true), Localization.Get("Steam must be active", true), 1000f);
            return;
        }

        if (string.IsNullOrEmpty(directAddress.value))
        {
            GameAudio.PlayError();
            directAddress.isSelected = true;
        }
        else
        {
            GameLobby lobby = FindObjectOfType<GameLobby>();
            if (lobby != null) lobby.enabled = Steam.isActive && PlayerPrefs.GetInt("Online Chat", 1) != 0;
            Game.allowFriendsToJoin = false;
            Game.currentServerName = Localization.Get("Private Server", true);
            UIStatusBar.Show(Localization.Get("Connecting", true), Localization.Get("Please wait", true), 1000f);

			string addr = directAddress.value;

            // Steam.Connect is tried first. When it returns false, the address goes to TNManager,
            // with the default port added if none was given.
            if (!Steam.Connect(addr))
            {
                if (!addr.Contains(":")) addr += ":" + port;
                TNManager.Connect(addr);
            }
		}
    }

    void ClickConnectOnline ()
    {
        if (TNManager.isTryingToConnect || TNManager.isConnected) return;

        if (!Steam.isActive && !Discord.isActive)
        {
            UIStatusBar.Show(Localization.Get("Error", true), Localization.Get("Steam must be active", true), 1000f);
            return;
        }

        GameLobby lobby = FindObjectOfType<GameLobby>();
        // The lobby is enabled here regardless of the Online Chat preference.
        if (lobby != null) lobby.enabled = true;
        UIWindow.Show(onlinePanel);
    }

    void ClickTutorial ()
    {
        if (TNManager.isTryingToConnect || TNManager.isConnected) return;

        if (!Steam.isActive && !Discord.isActive)
        {
            UIStatusBar.Show(Localization.Get("Error", true), Localization.Get("Steam must be active", true), 1000f);
            return;
        }

        GameLobby lobby = FindObjectOfType<GameLobby>();
        if (lobby != null) lobby.enabled = false;
        Game.currentServerName = Localization.Get("Private Server", true);

        // Give the tutorial a local save location
        Tools.applicationDirectory = Game.name; // Don't want to see "Mono" here
        string path = Tools.GetDocumentsPath("Tutorial");
        Tools.CreatePath(path);

        // Write the tutorial file
        byte[] data = ResourceLoader.LoadBytes("Tutorial/world", true, true, false);
        // Without the bundled tutorial data, nothing is written and no server starts.
        if (data == null) { Debug.LogWarning("Tutorial not found."); return; }
        Tools.WriteFile("Tutorial/world.dat", data, true, true);

        // Start the tutorial server
        TNServerInstance.SetRootDirectory(path);
        Game.allowFriendsToJoin = false;
        TNServerInstance.Start("world.dat");

        // Make sure the server gets shut down on disconnect
        TNManager.onDisconnect -= ShutdownLocalServer;
        TNManager.onDisconnect += ShutdownLocalServer;

        // Change the next scene name
        Game.alternateSceneName = "X. Tutorial";

        // Host the game
        TNManager.Connect();
    }

    void ClickShowFileList ()
    {
        string rootDir = Tools.GetDocumentsPath("Worlds");
        // With no Worlds folder there is nothing to list, and no popup is shown.
        if (!Directory.Exists(rootDir)) return;
        string[] subDirs = Directory.GetDirectories(rootDir);
        UIGenericPopupList popup = UIGenericPopupList.instance;

        if (popup != null)
        {
            popup.isLocalized = false;
            popup.Clear();

            for (int i = 0; i < subDirs.Length; ++i)
            {
                // Only the folder name is listed, which is the value ClickSingleplayer expects in
                // the world name field.
                string sd = Path.GetFileName(subDirs[i]);
                popup.AddItem(sd, OnFileSelected);
            }
            popup.Show();
        }
    }

    // The user has selected a world, enter its name in the world name field
    void OnFileSelected ()
    {
        // UIPopupList.current is the list raising this callback. Saving under the input's savedAs
        // key keeps the choice for the next session.
        worldName.value = UIPopupList.current.value;
        PlayerPrefs.SetString(worldName.savedAs, worldName.value);
    }

    void ChangeWorldName ()
    {
        if (UIGenericPopupList.instance != null)
            UIGenericPopupList.instance.CloseSelf();
    }

    // Always shut down the server on leaving a game created from a menu
    static void ShutdownLocalServer ()
    {
        // The handler unsubscribes itself, so it fires for a single disconnect only.
        TNServerInstance.Stop();
        TNManager.onDisconnect -= ShutdownLocalServer;
    }

    /// <summary>
    /// Cancels a pending JoinAfterLoad retry, so a lost connection does not later try to join a
    /// channel.
    /// </summary>
    void OnNetworkDisconnect () { CancelInvoke("JoinAfterLoad"); }

    /// <summary>
    /// A successful connection joins the world channel; a failed one shows its error on the status bar.
    /// </summary>
    void OnNetworkConnect (bool success, string message)
    {
        if (success) JoinAfterLoad();
        else UIStatusBar.Show(Localization.Get("Error", true), message, 1000f);
    }

    /// <summary>
    /// Join the world channel, which IntroWorldMap and IntroTutorial wait for, once the prefabs have loaded, loading
    /// the alternate scene when one was set (it is used once), else the world map.
    /// </summary>
    [DoNotObfuscate]
    void JoinAfterLoad ()
    {
        // Retries every 0.1 seconds until PrefabManager reports that loading has finished.
        if (!PrefabManager.finishedLoading) { Invoke("JoinAfterLoad", 0.1f); return; }
        string scene = string.IsNullOrEmpty(Game.alternateSceneName) ? "X. World Map" : Game.alternateSceneName;
        // Cleared before joining so a later connection falls back to the world map.
        Game.alternateSceneName = null;
        TNManager.JoinChannel(int.MaxValue, scene, true, 65535, null, false);
    }
}
