using System.IO;
using TNet;
using UnityEngine;
using Xunit;

// The game hosting its own world with the networking library's in-process server stand-in.
public class NetTests
{
	static internal string WorldFolder (string name)
	{
		string dir = Path.Combine(Path.GetTempPath(), "NetTests", name);
		if (Directory.Exists(dir)) Directory.Delete(dir, true);
		Directory.CreateDirectory(dir);
		return dir;
	}

	static internal void Host (string dir)
	{
		TNServerInstance.SetRootDirectory(dir);
		TNServerInstance.Start("world.dat");
		TNManager.Connect();
		UnityEngine.Host.Step();
		TNManager.JoinChannel(int.MaxValue, true);
		UnityEngine.Host.Step();
	}

	[Fact]
	public void QuitButtonLeavesThenStopsTheHostedWorld ()
	{
		UnityEngine.Host.Reset();
		string dir = WorldFolder("quit");
		Host(dir);
		Assert.True(TNManager.IsInChannel(int.MaxValue));
		TNManager.SetChannelData(int.MaxValue, "choice", 1234);

		GameObject button = new GameObject("Quit");
		button.AddComponent<UIQuit>();

		// Connected: the first click only leaves the world
		button.SendMessage("OnClick");
		Assert.False(TNManager.isConnected);
		Assert.True(TNServerInstance.isActive);

		// The second click stops the local server, which writes the world to its file, and quits
		button.SendMessage("OnClick");
		Assert.False(TNServerInstance.isActive);
		Assert.True(File.Exists(Path.Combine(dir, "world.dat")));

		// Hosting the same world again brings its channel data back
		UnityEngine.Host.Reset();
		Host(dir);
		Assert.Equal(1234, TNManager.GetChannelData<int>(int.MaxValue, "choice"));
		TNServerInstance.Stop();
	}
}
