/*
 * Each test calls Host.Reset, builds a few objects with Make, adds one component, then runs frames
 * with Host.Step or toggles activity so the component's callbacks run, and checks the resulting
 * transforms or counts. The TransformD test also traces how world and local values convert through
 * a scaled parent chain.
 */
using TNet;
using UnityEngine;
using Xunit;

// The game's small transform and lifecycle scripts, run by the engine stand-in's frame loop.
public class CoreTests
{
	/// <summary>
	/// Creates a new GameObject and returns its transform parented under parent; a null parent
	/// leaves it at the root.
	/// </summary>
	static Transform Make (string name, Transform parent = null)
	{
		Transform t = new GameObject(name).transform;
		t.parent = parent;
		return t;
	}

	[Fact]
	public void CopyLocalPositionFollowsItsSource ()
	{
		Host.Reset();
		Transform src = Make("src", Make("root"));
		src.parent.localPosition = new Vector3(10f, 0f, 0f);
		CopyLocalPosition copy = Make("copy").gameObject.AddComponent<CopyLocalPosition>();
		copy.source = src;
		src.localPosition = new Vector3(1f, 2f, 3f);
		Host.Step();
		// Only the source's local position is copied, so the root's offset of 10 is ignored here.
		Assert.True(copy.transform.localPosition == new Vector3(1f, 2f, 3f));

		// worldToLocal takes the source's world position
		copy.worldToLocal = true;
		Host.Step();
		// With worldToLocal, the root's 10 is added to the source's local 1, giving x = 11.
		Assert.True(copy.transform.localPosition == new Vector3(11f, 2f, 3f));
	}

	[Fact]
	public void CopyLocalRotationFollowsItsSource ()
	{
		Host.Reset();
		Transform root = Make("root");
		root.localRotation = Quaternion.Euler(0f, 90f, 0f);
		Transform src = Make("src", root);
		CopyLocalRotation copy = Make("copy").gameObject.AddComponent<CopyLocalRotation>();
		copy.source = src;
		src.localRotation = Quaternion.Euler(30f, 0f, 0f);
		Host.Step();
		Assert.True(copy.transform.localRotation == Quaternion.Euler(30f, 0f, 0f));

		copy.worldToLocal = true;
		Host.Step();
		// The world rotation is the root's 90 degree yaw followed by the source's 30 degree pitch,
		// so the parent's rotation comes first in the product.
		Assert.True(copy.transform.localRotation == Quaternion.Euler(0f, 90f, 0f) * Quaternion.Euler(30f, 0f, 0f));
	}

	[Fact]
	public void InitialTransformRestoresItsStart ()
	{
		Host.Reset();
		Transform root = Make("root");
		Transform child = Make("child", root);
		child.localPosition = new Vector3(1f, 2f, 3f);
		// The component is added while the position is (1,2,3), but what it restores comes from
		// its first frame, which is why the scale is set back to one before stepping.
		InitialTransform it = child.gameObject.AddComponent<InitialTransform>();

		// Before its start it has nothing to restore
		child.localScale = new Vector3(2f, 2f, 2f);
		// Reverting before any frame leaves the scale of 2 untouched, since nothing has been
		// recorded yet.
		it.Revert();
		Assert.True(child.localScale == new Vector3(2f, 2f, 2f));
		child.localScale = Vector3.one;
		Host.Step();

		child.localPosition = Vector3.zero;
		child.localRotation = Quaternion.Euler(0f, 45f, 0f);
		child.localScale = new Vector3(2f, 2f, 2f);
		// The call is made on the root, yet it restores the child, so it reaches components below
		// the given object.
		InitialTransform.RevertChildrenOf(root.gameObject);

		Assert.True(child.localPosition == new Vector3(1f, 2f, 3f));
		Assert.True(child.localRotation == Quaternion.identity);
		Assert.True(child.localScale == Vector3.one);
	}

	[Fact]
	public void EnableDisableListenerFiresItsCallbacks ()
	{
		Host.Reset();
		GameObject go = new GameObject("listener");
		EnableDisableListener l = go.AddComponent<EnableDisableListener>();
		int enabled = 0, disabled = 0;
		l.onEnable = delegate () { ++enabled; };
		l.onDisable = delegate () { ++disabled; };

		// Deactivating the object counts one disable, reactivating counts one enable, and
		// disabling only the component counts a second disable.
		go.SetActive(false);
		Assert.Equal(1, disabled);
		go.SetActive(true);
		Assert.Equal(1, enabled);
		l.enabled = false;
		Assert.Equal(2, disabled);
	}

	[Fact]
	public void RemoveRotationClearsTheRotation ()
	{
		Host.Reset();
		Transform root = Make("root");
		root.localRotation = Quaternion.Euler(0f, 90f, 0f);
		Transform t = Make("t", root);
		t.localRotation = Quaternion.Euler(10f, 20f, 30f);
		t.gameObject.AddComponent<RemoveRotation>();
		Host.Step();
		// The root is turned 90 degrees, yet the world rotation must end at identity, so the whole
		// world rotation is cleared, not only the local one.
		Assert.True(t.rotation == Quaternion.identity);
	}

	[Fact]
	public void LookRotationTurnsTowardItsSourceWhenMoved ()
	{
		Host.Reset();
		Transform src = Make("src");
		LookRotation look = Make("look").gameObject.AddComponent<LookRotation>();
		look.source = src;
		Host.Step();
		Assert.True(look.transform.rotation == Quaternion.identity);

		look.transform.localPosition = new Vector3(3f, 0f, 0f);
		Host.Step();
		// The source stays at the origin, so from x = 3 the forward axis points along -x.
		Assert.True(look.transform.forward == new Vector3(-1f, 0f, 0f));
	}

	[Fact]
	public void PlatformRestrictionHidesTheObjectOnAnExcludedPlatform ()
	{
		Host.Reset();
		GameObject go = new GameObject("restricted");
		go.SetActive(false);
		UIPlatformRestriction r = go.AddComponent<UIPlatformRestriction>();
		r.windows = r.osx = r.linux = false;
		go.SetActive(true);
		// With every desktop flag cleared, activation must leave the object inactive.
		Assert.False(go.activeSelf);
	}

	[Fact]
	public void FlagListReadsTheShippedListAndAddsTheCustomEntry ()
	{
		// The shipped flag option's names, each with the picture a flag loads for it, then the entry for a name of one's own
		Host.Reset();
		string[] names = new FlagListAttribute().GetValues(null);
		Assert.True(names != null && names.Length > 1, "no shipped flag names");
		Assert.Equal("...", names[names.Length - 1]);
		// Every name except the trailing "..." must load a picture under Flags/.
		for (int i = 0; i + 1 < names.Length; ++i) Assert.NotNull(ResourceLoader.LoadTexture("Flags/" + names[i]));
	}

	[Fact]
	public void TransformDComposesItsParentsAndDrivesTheTransform ()
	{
		Host.Reset();
		TransformD parent = new GameObject("parent").AddComponent<TransformD>();
		TransformD child = Make("child", parent.transform).gameObject.AddComponent<TransformD>();
		TransformD grand = Make("grand", child.transform).gameObject.AddComponent<TransformD>();
		parent.localRotation = child.localRotation = grand.localRotation = QuaternionD.identity;
		grand.localPosition = new Vector3D(1.0, 0.0, 0.0);
		parent.localPosition = new Vector3D(10.0, 0.0, 0.0);
		parent.localScale = 2.0;
		child.localPosition = new Vector3D(1.0, 0.0, 0.0);
		Host.Step();

		// Worked example: 10 + 1 * 2 = 12, and the child inherits the parent's scale of 2.
		Assert.Equal(12.0, child.position.x, 9);
		Assert.Equal(2.0, child.scale, 9);
		Assert.True(child.transform.position == new Vector3(12f, 0f, 0f));

		// a world position set on the child becomes a local one in the parent's scaled space
		child.position = new Vector3D(20.0, 0.0, 0.0);
		// Worked example: (20 - 10) / 2 = 5.
		Assert.Equal(5.0, child.localPosition.x, 9);

		// one level further down the offset is scaled by the parent's world scale, both ways
		Assert.Equal(22.0, grand.position.x, 9);
		grand.position = new Vector3D(30.0, 0.0, 0.0);
		Assert.Equal(5.0, grand.localPosition.x, 9);

		// the parent moved this frame and its child isn't updated yet: a world position set on the grandchild still
		// reads back as set
		parent.localPosition = Vector3D.zero;
		grand.position = new Vector3D(40.0, 0.0, 0.0);
		// The child's world position is recomputed from the moved parent as 0 + 5 * 2 = 10, so (40
		// - 10) / 2 = 15, and it reads back as 10 + 15 * 2 = 40.
		Assert.Equal(15.0, grand.localPosition.x, 9);
		Assert.Equal(40.0, grand.position.x, 9);
	}
}
