using UnityEngine;
using Xunit;

// The frame's render pass of the engine stand-in: cameras tell the game's per-renderer scripts
// which renderers they see, and the scripts fill the renderers' property blocks.
public class RenderTests
{
	static Renderer MakeRenderer (string name, Vector3 pos)
	{
		GameObject go = new GameObject(name);
		go.transform.position = pos;
		go.AddComponent<MeshFilter>().sharedMesh = FoundationGeometry.Get(1f, 1f, 1f, Vector4.zero, Vector4.zero);
		Renderer ren = go.AddComponent<MeshRenderer>();
		ren.sharedMaterial = new Material(Shader.Find("Standard"));
		return ren;
	}

	[Fact]
	public void MaterialBlockIsFilledOnlyForRenderersInView ()
	{
		Host.Reset();
		GameObject camGO = new GameObject("camera");
		camGO.tag = "MainCamera";
		camGO.AddComponent<Camera>();
		int id = Shader.PropertyToID("_Color");

		Renderer seen = MakeRenderer("seen", new Vector3(0f, 0f, 10f));
		Renderer behind = MakeRenderer("behind", new Vector3(0f, 0f, -10f));
		seen.SetOnRender(delegate (MaterialPropertyBlock b) { b.SetColor(id, Color.red); });
		behind.SetOnRender(delegate (MaterialPropertyBlock b) { b.SetColor(id, Color.red); });
		Host.Step();

		var block = new MaterialPropertyBlock();
		seen.GetPropertyBlock(block);
		Assert.True(block.GetColor(id) == Color.red);
		behind.GetPropertyBlock(block);
		Assert.True(block.isEmpty);

		// Turning the camera around swaps them
		camGO.transform.rotation = Quaternion.Euler(0f, 180f, 0f);
		Host.Step();
		behind.GetPropertyBlock(block);
		Assert.True(block.GetColor(id) == Color.red);
	}

	[Fact]
	public void LineDistortionRunsBetweenItsEndsWithinItsWidth ()
	{
		Host.Reset();
		Transform end = new GameObject("end").transform;
		end.position = new Vector3(0f, 0f, 10f);
		GameObject go = new GameObject("beam");
		LineRenderer line = go.AddComponent<LineRenderer>();
		LineRendererDistortion d = go.AddComponent<LineRendererDistortion>();
		d.endPoint = end;
		Host.Run(5);

		// One point a unit apart from end to end, bent sideways by at most the turbulence width
		Assert.Equal(11, line.positionCount);
		Assert.True(line.GetPosition(0) == Vector3.zero);
		Assert.True(line.GetPosition(10) == end.position);
		bool bent = false;

		for (int i = 1; i < 10; ++i)
		{
			Vector3 p = line.GetPosition(i);
			Assert.Equal(i, p.z, 3);
			Assert.InRange(new Vector2(p.x, p.y).magnitude, 0f, d.turbulenceWidth * 1.5f);
			if (p.x != 0f || p.y != 0f) bent = true;
		}
		Assert.True(bent);
	}
}
