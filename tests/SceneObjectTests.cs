/*
 * Xunit tests that reset the Host, build objects with the game's components, and step frames to
 * check them. They cover reusing pooled objects, instantiating a prefab child, spring-following
 * transforms, copying a spring chain, and the meshes of the icosahedron's twenty patches.
 */
using UnityEngine;
using Xunit;

// The game's object helpers that build on the UI library's tools: the object pool, prefab children,
// spring followers and the icosahedron sphere.
public class SceneObjectTests
{
	[Fact]
	public void PoolReusesDestroyedObjectAndRestartsItsTween ()
	{
		Host.Reset();
		GameObject prefab = new GameObject("Blip");
		prefab.AddComponent<UIWidget>();
		TweenAlpha prefabTween = prefab.AddComponent<TweenAlpha>();
		prefabTween.from = 0f;
		prefabTween.to = 1f;
		prefabTween.duration = 0.5f;

		GameObject a = DynamicRoot.Create(prefab, Vector3.zero, Quaternion.identity, true);
		UIWidget w = a.GetComponent<UIWidget>();
		TweenAlpha tw = a.GetComponent<TweenAlpha>();
		// Forty frames are enough to finish the 0.5 s tween, after which the tween disables
		// itself.
		Host.Run(40);
		Assert.Equal(1f, w.alpha);
		Assert.False(tw.enabled);

		// Destroyed objects wait inactive in the pool; the next Create hands the same one back, tween restarted
		DynamicRoot.Destroy(a);
		Assert.False(a.activeSelf);
		GameObject b = DynamicRoot.Create(prefab, Vector3.one, Quaternion.identity, true);
		Assert.Same(a, b);
		Assert.True(b.activeSelf);
		// The alpha is back at the tween's from value straight after Create, before any frame
		// runs.
		Assert.Equal(0f, w.alpha);
		Host.Run(15);
		// After 15 frames the alpha sits near 0.5, halfway through the 0.5 s tween, which implies
		// a frame step near 1/60 s.
		Assert.Equal(0.5f, w.alpha, 1);
	}

	[Fact]
	public void AddChildObjectInstantiatesPrefabUnderItself ()
	{
		Host.Reset();
		GameObject prefab = new GameObject("Lamp");
		prefab.transform.localPosition = new Vector3(0f, 2f, 0f);
		GameObject go = new GameObject("Post");
		go.layer = 5;
		AddChildObject add = go.AddComponent<AddChildObject>();
		add.prefab = prefab;
		Host.Step();

		Transform child = go.transform.GetChild(0);
		Assert.Equal("Lamp", child.name);
		// The child takes its parent's layer, 5, while keeping the prefab's local position.
		Assert.Equal(5, child.gameObject.layer);
		Assert.True(new Vector3(0f, 2f, 0f) == child.localPosition);
		// Unity's overloaded == reports a destroyed component as null, so the component removes
		// itself once the child exists.
		Assert.True(add == null);
		Assert.Equal(1, go.transform.childCount);
	}

	[Fact]
	public void SpringEasesPositionAndSnapsRotationUnlessFlagged ()
	{
		Host.Reset();
		Transform target = new GameObject("Target").transform;
		SpringTransform spring = new GameObject("Spring").AddComponent<SpringTransform>();
		spring.target = target;
		target.localPosition = new Vector3(10f, 0f, 0f);
		target.localRotation = Quaternion.Euler(0f, 90f, 0f);
		Host.Step();

		// Position moves part of the way each frame, rotation copies at once
		float x = spring.transform.localPosition.x;
		// A single frame moves the spring strictly between 1 and 9 on its way to the target's x of
		// 10.
		Assert.InRange(x, 1f, 9f);
		Assert.True(Quaternion.Angle(target.localRotation, spring.transform.localRotation) < 0.01f);
		Host.Run(60);
		Assert.Equal(10f, spring.transform.localPosition.x, 3);

		// Without the position flag the position snaps
		spring.position = false;
		target.localPosition = new Vector3(-5f, 0f, 0f);
		Host.Step();
		Assert.Equal(-5f, spring.transform.localPosition.x, 3);
	}

	[Fact]
	public void SpringCopiesFollowTheSourceChainAndCarryTheChildren ()
	{
		Host.Reset();
		Transform src = new GameObject("Arm").transform;
		SpringTransform upper = new GameObject("Upper").AddComponent<SpringTransform>();
		upper.transform.parent = src;
		SpringTransform lower = new GameObject("Lower").AddComponent<SpringTransform>();
		lower.transform.parent = upper.transform;
		// Lower snaps its position but eases its rotation, which is the reverse of the flags
		// tested above.
		lower.position = false;
		lower.rotation = true;

		GameObject copy = new GameObject("Copy");
		Transform gun = new GameObject("Gun").transform;
		gun.parent = copy.transform;
		CopySpringTransforms cst = copy.AddComponent<CopySpringTransforms>();
		cst.source = src;

		// Copy > Copy of Arm > Copy of Upper > Copy of Lower > Gun
		Transform t = gun.parent;
		Assert.Equal("Copy of Lower", t.name);
		Assert.Equal("Copy of Upper", t.parent.name);
		Assert.Equal("Copy of Arm", t.parent.parent.name);
		Assert.Equal(copy.transform, t.parent.parent.parent);

		upper.transform.localPosition = new Vector3(0f, 3f, 0f);
		lower.transform.localRotation = Quaternion.Euler(30f, 0f, 0f);
		// Three frames are enough for the copies to match the source chain's new pose.
		Host.Run(3);
		Assert.True(upper.transform.localPosition == t.parent.localPosition);
		Assert.True(Quaternion.Angle(lower.transform.localRotation, t.localRotation) < 0.01f);
	}

	[Fact]
	public void IcosahedronBuildsTwentySmoothPatchesOnTheUnitSphere ()
	{
		Host.Reset();
		Icosahedron ico = new GameObject("Planet").AddComponent<Icosahedron>();
		ico.material = new Material(Shader.Find("Standard"));
		Host.Step();

		IcosaPatch[] patches = ico.GetComponentsInChildren<IcosaPatch>();
		Assert.Equal(20, patches.Length);

		foreach (IcosaPatch p in patches)
		{
			// Each face touches three faces along its edges and six more at its corners
			Assert.Equal(9, p.neighbors.size);
			Mesh m = p.GetComponent<MeshFilter>().sharedMesh;
			Vector3[] v = m.vertices;
			Vector3[] n = m.normals;
			// Splitting each face 16 times along an edge gives 16² = 256 triangles and 17 × 18 / 2
			// = 153 vertices.
			Assert.Equal(153, v.Length);
			Assert.Equal(256 * 3, m.triangles.Length);
			for (int i = 0; i < v.Length; ++i)
			{
				Assert.Equal(1f, v[i].magnitude, 4);
				// A dot product above 0.99 with the unit position means each normal points almost
				// straight outward, as on a smooth sphere.
				Assert.True(Vector3.Dot(n[i], v[i]) > 0.99f);
			}
		}
	}
}
