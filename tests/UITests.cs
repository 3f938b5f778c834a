using UnityEngine;
using Xunit;

// The game's UI components on the UI library stand-in: pointer events go through UICamera's
// host helpers, the way a real click or drag reaches them.
public class UITests
{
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
