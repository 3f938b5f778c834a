/*
 * Xunit tests that each start with Host.Reset, build GameObjects and components by hand, advance
 * frames with Host.Step or Host.Run, and then check the results. The checks cover renderer
 * property blocks, line positions, clip planes, clear flags, a cubemap render texture and a saved
 * PNG. Two helpers supply a bare camera and a renderer with a unit mesh and a Standard material.
 */
using System.IO;
using UnityEngine;
using UnityEngine.Rendering;
using Xunit;

// The frame's render pass of the engine stand-in: cameras tell the game's per-renderer scripts
// which renderers they see, and the scripts fill the renderers' property blocks.
public class RenderTests
{
	/// <summary>
	/// Builds a renderer at the given position, with the mesh from FoundationGeometry.Get and its
	/// own new Standard material, so a camera has something to cull.
	/// </summary>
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
		// The camera keeps its identity rotation and so looks along +z: the renderer at z = 10 is
		// in front of it, and the one at z = -10 is behind it.
		camGO.tag = "MainCamera";
		camGO.AddComponent<Camera>();
		int id = Shader.PropertyToID("_Color");

		Renderer seen = MakeRenderer("seen", new Vector3(0f, 0f, 10f));
		Renderer behind = MakeRenderer("behind", new Vector3(0f, 0f, -10f));
		seen.SetOnRender(delegate (MaterialPropertyBlock b) { b.SetColor(id, Color.red); });
		behind.SetOnRender(delegate (MaterialPropertyBlock b) { b.SetColor(id, Color.red); });
		// In this single frame the camera culls, and the OnRender delegate runs only for the
		// renderers it sees.
		Host.Step();

		var block = new MaterialPropertyBlock();
		seen.GetPropertyBlock(block);
		Assert.True(block.GetColor(id) == Color.red);
		// The same block is reused here, so isEmpty shows that this renderer's block was never
		// filled, not that it kept the earlier red.
		behind.GetPropertyBlock(block);
		Assert.True(block.isEmpty);

		// Turning the camera around swaps them
		camGO.transform.rotation = Quaternion.Euler(0f, 180f, 0f);
		// With a 180 degree yaw the camera faces -z, so the renderer that was behind is now in
		// view and gets filled.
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
		// The beam starts at its own object's origin and ends at endPoint; a length of 10 at one
		// point per unit gives the 11 positions.
		Assert.True(line.GetPosition(0) == Vector3.zero);
		Assert.True(line.GetPosition(10) == end.position);
		bool bent = false;

		for (int i = 1; i < 10; ++i)
		{
			Vector3 p = line.GetPosition(i);
			Assert.Equal(i, p.z, 3);
			// The bound is 1.5 times turbulenceWidth, which leaves slack beyond the width itself.
			Assert.InRange(new Vector2(p.x, p.y).magnitude, 0f, d.turbulenceWidth * 1.5f);
			if (p.x != 0f || p.y != 0f) bent = true;
		}
		Assert.True(bent);

		// The noise settings shape the beam: a huge lacunarity leaves a second octave no weight
		GameObject go2 = new GameObject("beam2");
		LineRenderer line2 = go2.AddComponent<LineRenderer>();
		LineRendererDistortion d2 = go2.AddComponent<LineRendererDistortion>();
		d2.endPoint = end;
		d2.octaves = 2;
		d2.lacunarity = 1e9f;
		// This Step also updates the first beam, so both beams are compared within the same frame.
		Host.Step();
		for (int i = 1; i < 10; ++i) Assert.True((line.GetPosition(i) - line2.GetPosition(i)).magnitude < 1e-5f);
	}

	static Camera MakeCamera ()
	{
		GameObject go = new GameObject("camera");
		return go.AddComponent<Camera>();
	}

	[Fact]
	public void CameraGetsItsClampedClipDistances ()
	{
		Host.Reset();
		Camera cam = MakeCamera();
		SetCameraNearFar s = cam.gameObject.AddComponent<SetCameraNearFar>();
		s.near = 0f;
		s.far = 5000f;
		Host.Step();
		// A near distance of 0 is raised to 0.0000001, while a far of 5000 passes through
		// unchanged.
		Assert.Equal(0.0000001f, cam.nearClipPlane);
		Assert.Equal(5000f, cam.farClipPlane);
	}

	[Fact]
	public void ProbeGetsItsClampedClipDistances ()
	{
		Host.Reset();
		GameObject go = new GameObject("probe");
		ReflectionProbe probe = go.AddComponent<ReflectionProbe>();
		SetProbeNearFar s = go.AddComponent<SetProbeNearFar>();
		s.near = 0.5f;
		s.far = 0f;
		Host.Step();
		Assert.Equal(0.5f, probe.nearClipPlane);
		// A near of 0.5 is kept, while a far of 0 comes back as 1.
		Assert.Equal(1f, probe.farClipPlane);
	}

	[Fact]
	public void ClearCameraTakesOverTheCamerasClearing ()
	{
		Host.Reset();
		Camera cam = MakeCamera();
		cam.gameObject.AddComponent<ClearCamera>();
		// No frame is stepped here, so the clear flags change as soon as the component is added.
		Assert.Equal(CameraClearFlags.Nothing, cam.clearFlags);
	}

	[Fact]
	public void OnWillRenderCallsBackWithTheRendererInView ()
	{
		Host.Reset();
		MakeCamera();
		Renderer ren = MakeRenderer("seen", new Vector3(0f, 0f, 10f));
		OnWillRender wr = ren.gameObject.AddComponent<OnWillRender>();
		Renderer called = null;
		wr.callback = delegate (OnWillRender w, Renderer r) { called = r; };
		Host.Step();
		Assert.Same(ren, called);
		// The callback's materials hold the renderer's shared material itself, not a copy.
		Assert.Same(ren.sharedMaterial, wr.materials[0]);
	}

	[Fact]
	public void RealtimeCubemapLendsItsCubeToTheMaterialUntilDisabled ()
	{
		Host.Reset();
		Camera cam = MakeCamera();
		Material mat = new Material(Shader.Find("Standard"));
		Texture before = new Texture2D(4, 4);
		mat.SetTexture("_Cube", before);
		RealtimeCubemap rc = cam.gameObject.AddComponent<RealtimeCubemap>();
		rc.materialToUpdate = mat;
		RenderTexture updated = null;
		rc.onUpdate = delegate (RenderTexture t) { updated = t; };
		Host.Step();

		// Medium: 32 << 2 pixels a side, HDR since the camera allows it
		RenderTexture tex = rc.texture;
		Assert.Same(tex, mat.GetTexture("_Cube"));
		Assert.Same(tex, updated);
		Assert.Equal(128, tex.width);
		Assert.Equal(TextureDimension.Cube, tex.dimension);
		Assert.Equal(RenderTextureFormat.DefaultHDR, tex.format);

		// Disabling takes effect at once, with no Step: the material gets back the texture it had
		// before.
		rc.enabled = false;
		Assert.Same(before, mat.GetTexture("_Cube"));
	}

	[Fact]
	public void RenderOutlineFramesTheTargetFromAboveAndSavesAPicture ()
	{
		Host.Reset();
		// A unique temporary folder, named with a GUID, keeps runs apart; it is deleted at the
		// end.
		string dir = Path.Combine(Path.GetTempPath(), "RenderOutline" + System.Guid.NewGuid().ToString("N"));
		Directory.CreateDirectory(dir);
		PlayerPrefs.SetString("png path", dir);
		Camera cam = MakeCamera();
		TestRenderOutline tro = cam.gameObject.AddComponent<TestRenderOutline>();
		tro.target = MakeRenderer("target", new Vector3(10f, 0f, 20f)).gameObject;
		// SendMessage calls the component's Render by name, while the scoped answer supplies the
		// file name to the file dialog.
		using (FileDialogTests.Answer("outline.png")) cam.gameObject.SendMessage("Render");

		// The target's 2 x 1 x 2 box, seen straight down, 0.55 of its width either way
		Assert.True(cam.orthographic);
		// With the target at (10, 0, 20), the camera sits over its x and z at height 0.5.
		Assert.True(cam.transform.position == new Vector3(10f, 0.5f, 20f));
		Assert.True(cam.transform.forward == Vector3.down);
		// The target is 2 wide, so 0.55 × 2 gives an orthographic size of 1.1.
		Assert.Equal(1.1f, cam.orthographicSize, 5);

		Texture2D png = new Texture2D(2, 2);
		Assert.True(png.LoadImage(File.ReadAllBytes(Path.Combine(dir, "outline.png"))));
		Assert.Equal(256, png.width);
		Directory.Delete(dir, true);
	}
}
