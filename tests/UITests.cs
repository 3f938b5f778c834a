using UnityEngine;
using Xunit;

// The game's UI components on the UI library stand-in: pointer events go through UICamera's
// host helpers, the way a real click or drag reaches them.
public class UITests
{
	/// <summary>
	/// An orthographic UI camera showing one world unit per screen pixel, centred on the origin.
	/// </summary>

	static Camera MakeUICamera ()
	{
		GameObject go = new GameObject("UI Camera");
		go.transform.position = new Vector3(0f, 0f, -10f);
		Camera cam = go.AddComponent<Camera>();
		cam.orthographic = true;
		cam.orthographicSize = Screen.height * 0.5f;
		go.AddComponent<UICamera>();
		return cam;
	}

	static T MakePicker<T> (int width, int height) where T : MonoBehaviour
	{
		GameObject go = new GameObject(typeof(T).Name);
		UITexture tex = go.AddComponent<UITexture>();
		tex.width = width;
		tex.height = height;
		return go.AddComponent<T>();
	}

	static Vector2 ScreenAt (Camera cam, float x, float y) { return cam.WorldToScreenPoint(new Vector3(x, y, 0f)); }

	[Fact]
	public void FpsCounterShowsFramesPerSecondWhileShown ()
	{
		Host.Reset();
		UIFPSCounter fps = new GameObject("FPS").AddComponent<UIFPSCounter>();
		fps.root = NGUITools.AddChild(fps.gameObject, true);
		fps.label = NGUITools.AddChild<UILabel>(fps.root);
		Host.Run(40);
		Assert.Equal("60", fps.label.text);

		// Hidden, the label is left alone; Show puts the current count on it at once
		UIFPSCounter.Toggle();
		fps.label.text = "";
		Host.Run(40);
		Assert.Equal("", fps.label.text);
		UIFPSCounter.Toggle();
		Assert.True(fps.root.activeSelf);
		Assert.Equal("60", fps.label.text);
	}

	[Fact]
	public void HuePickerDragSetsHueOfPointerPosition ()
	{
		Host.Reset();
		Camera cam = MakeUICamera();
		UIHuePicker picker = MakePicker<UIHuePicker>(200, 20);
		picker.selectionWidget = NGUITools.AddChild<UISprite>(picker.gameObject);
		int calls = 0;
		EventDelegate.Add(picker.onChange, delegate () { if (UIHuePicker.current == picker) ++calls; });
		Host.Step();

		// Dragged from the left edge to three quarters of the way: 270 degrees, selection under the pointer
		calls = 0;
		UICamera.Drag(picker.gameObject, ScreenAt(cam, -100f, 0f), ScreenAt(cam, 50f, 5f));
		Assert.Equal(270f, picker.value, 3);
		Assert.Equal(50f, picker.selectionWidget.transform.localPosition.x, 3);
		Assert.Equal(0f, picker.selectionWidget.transform.localPosition.y, 3);
		Assert.True(calls >= 1);
		Assert.Null(UIHuePicker.current);

		// Past the end it stops at 360
		UICamera.Drag(picker.gameObject, ScreenAt(cam, 0f, 0f), ScreenAt(cam, 300f, 0f));
		Assert.Equal(360f, picker.value, 3);

		// A controller pans the selection: a quarter of the strip further is 90 degrees more
		picker.Select(90f);
		picker.gameObject.SendMessage("OnPan", new Vector2(0.25f, 0f));
		Assert.Equal(180f, picker.value, 3);
		Assert.Equal(0f, picker.selectionWidget.transform.localPosition.x, 3);
	}

	[Fact]
	public void SaturationBrightnessPickerDragSetsPointerPositionInSquare ()
	{
		Host.Reset();
		Camera cam = MakeUICamera();
		UISaturationBrightnessPicker picker = MakePicker<UISaturationBrightnessPicker>(100, 100);
		picker.selectionWidget = NGUITools.AddChild<UISprite>(picker.gameObject);
		Host.Step();

		UICamera.Drag(picker.gameObject, ScreenAt(cam, 0f, 0f), ScreenAt(cam, 25f, -25f));
		Assert.Equal(0.75f, picker.saturation, 3);
		Assert.Equal(0.25f, picker.brightness, 3);
		Assert.Equal(25f, picker.selectionWidget.transform.localPosition.x, 3);
		Assert.Equal(-25f, picker.selectionWidget.transform.localPosition.y, 3);

		// Outside the square the position clamps to its edge
		UICamera.Drag(picker.gameObject, ScreenAt(cam, 0f, 0f), ScreenAt(cam, -80f, 90f));
		Assert.Equal(0f, picker.saturation, 3);
		Assert.Equal(1f, picker.brightness, 3);

		// A controller pans from there; the listeners read the new values
		float seen = -1f;
		EventDelegate.Add(picker.onChange, delegate () { seen = UISaturationBrightnessPicker.current.saturation; });
		picker.gameObject.SendMessage("OnPan", new Vector2(0.5f, -0.25f));
		Assert.Equal(0.5f, seen, 3);
		Assert.Equal(0.75f, picker.brightness, 3);
	}

	[Fact]
	public void TabIconFallsBackWhenAtlasLacksSprite ()
	{
		Host.Reset();
		UIAtlas atlas = new GameObject("Atlas").AddComponent<UIAtlas>();
		atlas.spriteList.Add(new UISpriteData { name = "Gun" });
		UITabIcon icon = new GameObject("Tab").AddComponent<UITabIcon>();
		icon.activeIcon = NGUITools.AddChild<UISprite>(icon.gameObject);
		icon.inactiveIcon = NGUITools.AddChild<UISprite>(icon.gameObject);
		icon.activeIcon.atlas = atlas;

		icon.SetIcon("Gun");
		Assert.Equal("Gun", icon.inactiveIcon.spriteName);
		icon.SetIcon("Laser");
		Assert.Equal(icon.invalidIcon, icon.activeIcon.spriteName);
		Assert.Equal(icon.invalidIcon, icon.inactiveIcon.spriteName);
	}

	[Fact]
	public void TutorialPointFlashesMarkerAbovePanelForItsLifetime ()
	{
		Host.Reset();
		GameObject root = new GameObject("UI Root");
		root.AddComponent<UIRoot>();
		UIPanel panel = NGUITools.AddChild<UIPanel>(root);
		panel.depth = 5;
		GameObject prefab = new GameObject("Marker");
		prefab.AddComponent<UIPanel>();

		UIPointOfInterest poi = new GameObject("POI").AddComponent<UIPointOfInterest>();
		poi.prefab = prefab;
		poi.lifetime = 1f;
		UITutorialPOI a = NGUITools.AddChild<UITutorialPOI>(panel.gameObject);
		a.stage = 2;
		a.rotation = 90f;
		a.transform.localPosition = new Vector3(30f, 40f, 0f);
		UITutorialPOI b = NGUITools.AddChild<UITutorialPOI>(panel.gameObject);
		b.stage = 3;
		Host.Step();

		// Only stage 2's point gets a marker: on top of the panel, under the root, at the point
		UITutorialPOI.Highlight(2);
		Transform[] markers = root.GetComponentsInChildren<Transform>();
		Transform marker = null;
		foreach (Transform t in markers) if (t.name == "Marker") { Assert.Null(marker); marker = t; }
		Assert.Equal(root.transform, marker.parent);
		Assert.Equal(7, marker.GetComponent<UIPanel>().depth);
		Assert.True(new Vector3(30f, 40f, 0f) == marker.position);
		Assert.Equal(90f, marker.localEulerAngles.z, 3);

		Host.Run(70);
		Assert.True(marker == null);

		// A hidden point flashes nothing
		UITutorialPOI.SetActive(2, false);
		UITutorialPOI.Highlight(2);
		Assert.Single(root.GetComponentsInChildren<UIPanel>());
	}

	[Fact]
	public void VersionLabelShowsTheGamesMajorAndMinorVersion ()
	{
		Host.Reset();
		GameObject go = new GameObject("Version");
		UILabel label = go.AddComponent<UILabel>();
		go.AddComponent<UIVersion>();
		Host.Step();
		Assert.Equal("1.2", label.text);
	}
}
