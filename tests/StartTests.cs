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
		for (int i = 0; i < 600 && (UIWindow.current == null || UIWindow.current.finalAlpha < 1f); ++i) UnityEngine.Host.Step();
		return Object.FindObjectOfType<MainMenu>();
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

		for (int i = 0; i < 60 && Object.FindObjectOfType<IntroWorldMap>() == null; ++i) UnityEngine.Host.Step();
		Assert.NotNull(Object.FindObjectOfType<IntroWorldMap>());
		Assert.True(TNManager.IsInChannel(int.MaxValue));
		TNManager.Disconnect();
		TNServerInstance.Stop();
	}
}
