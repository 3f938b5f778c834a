using System.IO;
using TNet;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;

// The start: the main-menu scene as start's scene set-up builds it, and hosting a world from behind the Steam gate.
public class StartTests
{
	/// <summary>
	/// Load the main-menu scene as the program does and play frames until its first window is fully shown.
	/// </summary>

	static internal MainMenu LoadMenu ()
	{
		UnityEngine.Host.Reset();
		SceneSetup.Register();
		SceneManager.LoadScene(SceneSetup.mainMenu);
		QuestTests.Until(() => UIWindow.current != null && UIWindow.current.finalAlpha >= 1f);
		return Object.FindObjectOfType<MainMenu>();
	}

	/// <summary>
	/// The menu loaded and a good name entered: the play panel, with the host button and the world list, is shown.
	/// </summary>

	static MainMenu Play ()
	{
		MainMenu menu = LoadMenu();
		menu.username.value = "Tester";
		UICamera.Click(menu.showPlay.gameObject);
		UnityEngine.Host.Run(30);
		return menu;
	}

	[Fact]
	public void MenuShowsAndRefusesAnEmptyName ()
	{
		MainMenu menu = LoadMenu();
		Assert.Equal(menu.mainPanel, UIWindow.current);

		// Once the window's sound is over, an empty name is refused with the error sound and the field selected
		UnityEngine.Host.Run(30);
		menu.username.value = "";
		UICamera.Click(menu.showPlay.gameObject);
		Assert.True(menu.username.isSelected);
		Assert.True(GameAudio.instance.audioSource.isPlaying);
		Assert.Equal(menu.mainPanel, UIWindow.current);

		// One the font can't show is refused; a good one is kept and the play panel shown
		menu.username.value = "\u03a9mega";
		UICamera.Click(menu.showPlay.gameObject);
		Assert.Equal("InvalidName", Object.FindObjectOfType<UIStatusBar>().info.text);
		menu.username.value = "Tester";
		UICamera.Click(menu.showPlay.gameObject);
		UnityEngine.Host.Run(30);
		Assert.Equal(menu.playPanel, UIWindow.current);
		Assert.Equal("Tester", PlayerPrefs.GetString("username"));
	}

	[Fact]
	public void SteamWithoutItsClientStaysInactiveAndRefusesTheLicence ()
	{
		// The menu's Steam is not running: hosting a world stops at the menu's check
		MainMenu menu = Play();
		Assert.False(Steam.isActive);
		Assert.False(Steam.hasValidLicense);
		menu.worldName.value = "Gated";
		UICamera.Click(menu.hostButton.gameObject);
		Assert.Equal("Steam must be active", Object.FindObjectOfType<UIStatusBar>().info.text);
		Assert.False(TNServerInstance.isActive);
	}

	[Fact]
	public void TheWorldListOffersTheSavedWorlds ()
	{
		MainMenu menu = Play();
		Tools.CreatePath(Tools.GetDocumentsPath("Worlds/Saved World"));

		// The list shows a world's folder; choosing it fills in the world's name
		UICamera.Click(menu.fileListButton.gameObject);
		UIGenericPopupList list = UIGenericPopupList.instance;
		int index = list.items.IndexOf("Saved World");
		UICamera.Click(list.transform.Find("Drop-down List").GetChild(index).gameObject);
		Assert.Equal("Saved World", menu.worldName.value);
		Assert.False(list.isShowing);
	}

	[Fact]
	public void TheOptionsWindowShowsTheGamesOptionsAndAppliesAChange ()
	{
		MainMenu menu = LoadMenu();
		UICamera.Click(menu.mainPanel.transform.Find("Options").gameObject);
		Assert.True(UIOptionsWindow.isShowing);

		// The first option is the sound volume
		UISlider slider = Object.FindObjectOfType<UIOptionsWindow>().grid.GetComponentInChildren<UISlider>();
		slider.value = 0.25f;
		Assert.Equal(0.25f, GameAudio.baseVolume, 3);
	}

	[Fact]
	public void AFailedConnectionShowsItsErrorOnTheStatusBar ()
	{
		LoadMenu();

		// What ClickDirectConnect does once its Steam check has passed, to a port of this machine where nothing listens
		System.Net.Sockets.TcpListener closed = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
		closed.Start();
		int port = ((System.Net.IPEndPoint)closed.LocalEndpoint).Port;
		closed.Stop();
		UIStatusBar.Show("Connecting", "Please wait", 1000f);
		TNManager.Connect("localhost:" + port);

		UIStatusBar bar = Object.FindObjectOfType<UIStatusBar>();
		QuestTests.Until(() => bar.info.text != "Please wait");
		Assert.Equal("Error", bar.title.text);
		Assert.NotEqual("Please wait", bar.info.text);
		Assert.False(TNManager.isConnected);
	}

	[Fact]
	public void HostingAWorldReachesTheWorldMap ()
	{
		LoadMenu();

		// What ClickSingleplayer does once its Steam check has passed
		string path = Tools.GetDocumentsPath("Worlds/Start Test");
		if (Directory.Exists(path)) Directory.Delete(path, true);
		Tools.CreatePath(path);
		TNServerInstance.SetRootDirectory(path);
		TNServerInstance.Start("world.dat");
		TNManager.Connect();

		QuestTests.Until(() => Object.FindObjectOfType<IntroWorldMap>() != null);
		Assert.NotNull(Object.FindObjectOfType<IntroWorldMap>());
		Assert.True(TNManager.IsInChannel(int.MaxValue));
		TNManager.Disconnect();
		TNServerInstance.Stop();
	}
}
