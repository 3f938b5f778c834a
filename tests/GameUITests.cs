using System;
using System.IO;
using TNet;
using UnityEngine;
using Xunit;

// The game's window stack, dialogs, chat, tooltips and key bindings, built as the scene
// builds them and clicked through the UI library's click helper.
public class GameUITests
{
	/// <summary>
	/// Counts the clicks its object receives.
	/// </summary>

	public class ClickCounter : MonoBehaviour
	{
		public int clicks;
		void OnClick () { ++clicks; }
	}

	static GameObject Child (GameObject parent, string name)
	{
		GameObject go = new GameObject(name);
		if (parent != null) go.transform.parent = parent.transform;
		return go;
	}

	static internal T Child<T> (GameObject parent, string name) where T : Component { return Child(parent, name).AddComponent<T>(); }

	/// <summary>
	/// A hidden window, as the scene has them until they are shown.
	/// </summary>

	static UIPanel Window (string name, GameObject parent = null)
	{
		UIPanel p = Child<UIPanel>(parent, name);
		p.gameObject.SetActive(false);
		return p;
	}

	static GameObject Button (GameObject parent, string name)
	{
		GameObject go = Child(parent, name);
		go.AddComponent<UIButton>();
		return go;
	}

	[Fact]
	public void WindowButtonsShowGoBackAndEraseHistory ()
	{
		Host.Reset();
		UIPanel main = Window("Main"), play = Window("Play");
		UIWindowButton show = Child<UIWindowButton>(main.gameObject, "Show Play");
		show.window = play;
		show.action = UIWindowButton.Action.Show;
		UIWindowButton back = Child<UIWindowButton>(play.gameObject, "Back");
		back.action = UIWindowButton.Action.GoBack;

		UIWindow.Show(main);
		Host.Run(20);
		UICamera.Click(show.gameObject);
		Host.Run(20);
		Assert.Same(play, UIWindow.current);
		Assert.True(play.gameObject.activeSelf && play.alpha == 1f);
		Assert.False(main.gameObject.activeSelf);

		// Going back shows the window the history remembers
		UICamera.Click(back.gameObject);
		Host.Run(20);
		Assert.Same(main, UIWindow.current);
		Assert.False(play.gameObject.activeSelf);

		// Erasing the history first leaves nothing to go back to
		show.eraseHistory = true;
		UICamera.Click(show.gameObject);
		UICamera.Click(back.gameObject);
		Host.Run(20);
		Assert.Null(UIWindow.current);
		Assert.False(main.gameObject.activeSelf || play.gameObject.activeSelf);
	}

	[Fact]
	public void PriorityWindowMakesOthersWait ()
	{
		Host.Reset();
		UIPanel map = Window("Map"), bsod = Window("BSOD"), quest = Window("Quest"), trade = Window("Trade");
		UIWindow.Show(map);
		UIWindow.Show(bsod, true);
		UIWindow.Show(quest, true);
		UIWindow.Show(trade);
		Assert.Same(bsod, UIWindow.current);
		Assert.True(UIWindow.isPriority);
		Assert.True(UIWindow.IsVisibleOrQueued(quest) && UIWindow.IsVisibleOrQueued(trade));

		// A queued window can be taken back; the next one shows once the priority window hides
		UIWindow.Hide(trade);
		Assert.False(UIWindow.IsVisibleOrQueued(trade));
		UIWindow.Hide(bsod);
		Assert.Same(quest, UIWindow.current);
		Assert.True(UIWindow.isPriority);
		UIWindow.Hide(quest);
		Assert.Same(map, UIWindow.current);
		Assert.False(UIWindow.isPriority);
	}

	/// <summary>
	/// The dialog window as the scene has it: an active holder, its hidden panel, labels and buttons.
	/// </summary>

	static UIDialogWindow Dialog ()
	{
		UIDialogWindow dw = new GameObject("Dialog Window").AddComponent<UIDialogWindow>();
		dw.panel = Window("Panel", dw.gameObject);
		GameObject p = dw.panel.gameObject;
		dw.titleLabel = Child<UILabel>(p, "Title");
		dw.textLabel = Child<UILabel>(p, "Text");
		dw.acceptButton = Button(p, "Accept");
		dw.cancelButton = Button(p, "Cancel");
		dw.okButton = Button(p, "OK");
		return dw;
	}

	[Fact]
	public void DialogChoiceCallsItsCallback ()
	{
		Host.Reset();
		UIDialogWindow dw = Dialog();
		int accepted = 0, declined = 0, ok = 0;
		UIDialogWindow.Show("Leave", "Leave the [b]faction[/b]?", () => ++accepted, () => ++declined);
		Host.Run(20);
		Assert.True(UIDialogWindow.isVisible);
		Assert.Equal("LEAVE", dw.titleLabel.text);
		Assert.True(dw.acceptButton.activeSelf && dw.cancelButton.activeSelf && !dw.okButton.activeSelf);

		UICamera.Click(dw.cancelButton);
		Host.Run(20);
		Assert.Equal(0, accepted);
		Assert.Equal(1, declined);
		Assert.False(UIDialogWindow.isVisible);

		// With a single callback only OK shows, and it runs the callback
		UIDialogWindow.Show("Note", "Saved.", () => ++ok);
		Assert.False(dw.acceptButton.activeSelf);
		UICamera.Click(dw.okButton);
		Assert.Equal(1, ok);
	}

	/// <summary>
	/// The chat window as the scene has it.
	/// </summary>

	static internal UIGameChat Chat ()
	{
		UIGameChat chat = new GameObject("Chat").AddComponent<UIGameChat>();
		chat.panel = Window("Panel", chat.gameObject);
		chat.textList = Child<UITextList>(chat.panel.gameObject, "Lines");
		chat.textList.textLabel = chat.textList.gameObject.AddComponent<UILabel>();
		chat.input = Child<UIInput>(chat.panel.gameObject, "Input");
		return chat;
	}

	[Fact]
	public void TutorialTipShowsOnceAndGoesToChat ()
	{
		Host.Reset();
		UIDialogWindow dw = Dialog();
		UIGameChat chat = Chat();
		Host.Step();
		string key = "Tip " + Guid.NewGuid().ToString("N");

		UIDialogWindow.ShowTutorial(key);
		Assert.True(dw.panel.gameObject.activeSelf);
		Assert.Contains("Tutorial: " + key, chat.textList.textLabel.text);

		// Seen once, the tip stays away
		UICamera.Click(dw.okButton);
		Host.Run(20);
		UIDialogWindow.ShowTutorial(key);
		Assert.False(dw.panel.gameObject.activeSelf);
		Assert.Equal(1, chat.textList.paragraphCount);
	}

	[Fact]
	public void ChatIgnoreCommandAndPrivateMessage ()
	{
		Host.Reset();
		UIGameChat chat = Chat();
		Host.Step();
		string name = "Griefer" + Guid.NewGuid().ToString("N");
		Assert.False(UIGameChat.IsIgnoring(name));

		chat.input.value = "/ignore " + name;
		chat.input.Submit();
		Assert.True(UIGameChat.IsIgnoring(name));
		Assert.Contains(name + " is now ignored.", chat.textList.textLabel.text);
		Assert.Contains(name, PlayerPrefs.GetString("Ignored"));

		chat.input.value = "/ignore " + name;
		chat.input.Submit();
		Assert.False(UIGameChat.IsIgnoring(name));

		// A private message brings the chat up, ready to type to the player
		UIGameChat.PM("Bob", string.Empty);
		Assert.True(chat.panel.gameObject.activeSelf);
		Assert.Equal("/pm Bob ", chat.input.value);
		Assert.True(chat.input.isSelected);
	}

	/// <summary>
	/// The input window as the scene has it.
	/// </summary>

	static UIInputWindow InputWindow ()
	{
		UIInputWindow iw = new GameObject("Input Window").AddComponent<UIInputWindow>();
		iw.panel = Window("Panel", iw.gameObject);
		GameObject p = iw.panel.gameObject;
		iw.titleLabel = Child<UILabel>(p, "Title");
		iw.textLabel = Child<UILabel>(p, "Text");
		iw.inputField = Child<UIInput>(p, "Input");
		iw.acceptButton = Button(p, "Accept");
		iw.cancelButton = Button(p, "Cancel");
		iw.okButton = Button(p, "OK");
		return iw;
	}

	[Fact]
	public void InputWindowHandsTheTypedValueToItsCallback ()
	{
		Host.Reset();
		UIInputWindow iw = InputWindow();
		UIPanel map = Window("Map");
		UIWindow.Show(map);
		string got = null;
		object param = null;
		UIInputWindow.Show("Marker", "Name the marker", "Base", (s, o) => { got = s; param = o; }, (s, o) => got = "declined", 7);
		Assert.True(UIInputWindow.isVisible);
		Assert.Equal("Base", iw.inputField.value);

		iw.inputField.value = "Mine";
		UICamera.Click(iw.acceptButton);
		Assert.Equal("Mine", got);
		Assert.Equal(7, param);

		// The window closed and the one below it is back
		Assert.False(UIInputWindow.isVisible);
		Assert.Same(map, UIWindow.current);

		// The single-callback form shows only OK, which hands over the value as typed, even empty
		UIInputWindow.Show("Flag", "Texture name", "flag", (s, o) => got = s);
		Assert.True(iw.okButton.activeSelf && !iw.acceptButton.activeSelf);
		iw.inputField.value = "";
		UICamera.Click(iw.okButton);
		Assert.Equal("", got);
	}

	[Fact]
	public void HoverShowsTheTooltip ()
	{
		Host.Reset();
		GameObject cam = new GameObject("UI Camera");
		cam.AddComponent<Camera>();
		cam.AddComponent<UICamera>();
		GameObject go = new GameObject("Tooltip");
		go.SetActive(false);
		UIGameTooltip tt = go.AddComponent<UIGameTooltip>();
		tt.panel = go.AddComponent<UIPanel>();
		tt.title = Child<UILabel>(go, "Title");
		tt.text = Child<UILabel>(go, "Text");
		tt.footer = Child<UILabel>(go, "Footer");
		go.SetActive(true);
		UIHoverTooltip hover = Child<UIHoverTooltip>(null, "Capture");
		hover.isLocalized = false;
		hover.title = "Capture";
		hover.text = "12 s left";
		Host.Step();
		Assert.Equal(0f, tt.panel.alpha);

		UICamera.hoveredObject = hover.gameObject;
		UICamera.ResetTooltip(0f);
		Host.Step();
		Assert.Equal(1f, tt.panel.alpha);
		Assert.Equal("Capture", tt.title.text);
		Assert.Equal("12 s left", tt.text.text);
		Assert.False(tt.footer.gameObject.activeSelf);

		UICamera.HideTooltip();
		Assert.Equal(0f, tt.panel.alpha);

		// An achievement tile shows the same window and hides it through the library's tooltip
		UIAchievement tile = Child<UIAchievement>(null, "Tile");
		tile.nameKey = "ac44";
		tile.SendMessage("OnTooltip", true);
		Assert.Equal(1f, tt.panel.alpha);
		tile.SendMessage("OnTooltip", false);
		Assert.Equal(0f, tt.panel.alpha);
	}

	[Fact]
	public void KeyBindingNeedsItsModifier ()
	{
		Host.Reset();
		KeyBinding plain = new KeyBinding(KeyCode.A, UIKeyBinding.Modifier.None);
		KeyBinding shifted = new KeyBinding(KeyCode.A, UIKeyBinding.Modifier.Shift);
		Host.PressKey(KeyCode.LeftShift);
		Host.PressKey(KeyCode.A);
		Assert.True(shifted.isPressed);
		Assert.False(plain.isPressed);
		Host.Step();
		Assert.False(shifted.isPressed);
		Assert.True(shifted.isHeld);
		Host.ReleaseKey(KeyCode.LeftShift);
		Assert.True(plain.isHeld);
		Host.ReleaseKey(KeyCode.A);
		Assert.False(new KeyBinding().isHeld);
	}

	[Fact]
	public void RebindingSavesTheNewKey ()
	{
		Host.Reset();
		string name = "skill" + Guid.NewGuid().ToString("N");
		Assert.Equal(KeyCode.F, UIGameKeyBinding.Get(name, KeyCode.F).key);

		GameObject icon = new GameObject("Skill");
		ClickCounter clicks = icon.AddComponent<ClickCounter>();
		UIGameKeyBinding kb = icon.AddComponent<UIGameKeyBinding>();
		kb.bindingName = name;
		kb.keyCode = KeyCode.Alpha1;
		Host.Step();

		// Right click, then Alt+K
		UICamera.Click(icon, -2);
		Host.PressKey(KeyCode.LeftAlt);
		Host.Step();
		Host.PressKey(KeyCode.K);
		Host.Step();
		Host.ReleaseKey(KeyCode.K);
		Assert.Equal(KeyCode.K, kb.keyCode);
		Assert.Equal(UIKeyBinding.Modifier.Alt, kb.modifier);
		KeyBinding saved = UIGameKeyBinding.Get(name, KeyCode.F);
		Assert.True(saved.key == KeyCode.K && saved.mod == UIKeyBinding.Modifier.Alt);

		// The new key clicks the button
		int before = clicks.clicks;
		Host.PressKey(KeyCode.K);
		Host.Step();
		Host.ReleaseKey(KeyCode.K);
		Host.ReleaseKey(KeyCode.LeftAlt);
		Assert.Equal(before + 1, clicks.clicks);
	}

	/// <summary>
	/// The loading screen as the scene has it, up.
	/// </summary>

	static UILoadingScreen LoadingScreen ()
	{
		UILoadingScreen ls = new GameObject("Loading Screen").AddComponent<UILoadingScreen>();
		ls.panel = Child<UIPanel>(ls.gameObject, "Panel");
		return ls;
	}

	[Fact]
	public void GameTimeRunningAheadOfRealTimeIsReportedButNotWhileLoading ()
	{
		Host.Reset();
		string dir = Path.Combine(Path.GetTempPath(), "GameUITests");
		Directory.CreateDirectory(dir);
		TNServerInstance.SetRootDirectory(dir);
		TNServerInstance.Start("world.dat");
		TNManager.Connect();
		Host.Step();
		for (int i = 1; i <= 4; ++i) TNManager.JoinChannel(i);
		Host.Step();

		UILoadingScreen ls = LoadingScreen();
		new GameObject("Global").AddComponent<R2C>();
		string log = "";
		Application.LogCallback cb = (c, s, t) => log += c;
		Application.logMessageReceived += cb;

		// 22 s of frames take far less real time: not a hack while the world loads
		Host.Run(1320);
		Assert.DoesNotContain("Time hack", log);
		ls.panel.alpha = 0f;
		Host.Run(1320);
		Application.logMessageReceived -= cb;
		TNManager.Disconnect();
		TNServerInstance.Stop();
		Assert.Contains("Time hack detected", log);
	}
}
