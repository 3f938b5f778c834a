using TNet;
using UnityEngine;
using Xunit;

// The game's units: where they truly are under the floating origin, who controls them, whom they fight,
// how they are drawn, and the respawn points the world keeps.
public class FactionTests
{
	static ControllableEntity Entity (string name, Vector3D pos)
	{
		GameObject go = new GameObject(name);
		go.AddComponent<TNObject>();
		go.AddComponent<Rigidbody>().isKinematic = true;
		ControllableEntity ent = go.AddComponent<ControllableEntity>();
		go.AddComponent<AffectedByFloatingOrigin>();
		ent.truePosition = pos;
		return ent;
	}

	/// <summary>
	/// Entities in a fresh scene, ten units apart along X.
	/// </summary>

	static ControllableEntity[] Entities (params string[] names)
	{
		UnityEngine.Host.Reset();
		ControllableEntity[] list = new ControllableEntity[names.Length];
		for (int i = 0; i < names.Length; ++i) list[i] = Entity(names[i], new Vector3D(i * 10.0, 0.0, 0.0));
		UnityEngine.Host.Step();
		return list;
	}

	[Fact]
	public void FloatingOriginShiftsObjectsAndKeepsTheirTruePositions ()
	{
		UnityEngine.Host.Reset();
		FloatingOrigin.truePosition = Vector3D.zero; // the world map leaves the chosen start in it
		GameObject player = new GameObject("Player");
		FloatingOrigin origin = player.AddComponent<FloatingOrigin>();
		ControllableEntity ent = Entity("Entity", new Vector3D(3600.0, 5.0, 10.0));
		GameObject body = new GameObject("Body");
		body.transform.parent = ent.transform;
		body.transform.localPosition = Vector3.up;
		SmoothTransform smooth = body.AddComponent<SmoothTransform>();
		UnityEngine.Host.Run(70);

		// The player drives past the threshold: the world moves back under it (once no background work of an earlier
		// scene is still to come back), the true positions stay
		player.transform.position = new Vector3(3500f, 0f, 0f);
		QuestTests.Until(() => FloatingOrigin.positionOffset.x != 0.0);
		Assert.Equal(3500.0, FloatingOrigin.positionOffset.x, 3);
		Assert.Equal(0f, player.transform.position.x, 3);
		Assert.Equal(100f, ent.trans.position.x, 3);
		Assert.Equal(3600.0, ent.truePosition.x, 3);
		Assert.Equal(50f, ent.GetFlatDistanceTo(new Vector3D(3600.0, 0.0, 60.0)), 3);
		Assert.Equal(6f, smooth.trans.position.y, 3);

		// The smoothed body eases after its entity, and shows where the entity places things on it
		ent.trans.position += new Vector3(2f, 0f, 0f);
		UnityEngine.Host.Step();
		Assert.InRange(smooth.trans.position.x, 100.1f, 101.9f);
		Assert.Equal(smooth.trans.position.x, smooth.TransformPoint(ent.trans.position + Vector3.up).x, 3);
		UnityEngine.Host.Run(30);
		Assert.Equal(102f, smooth.trans.position.x, 2);

		origin.enabled = false;
		Assert.Equal(0.0, FloatingOrigin.positionOffset.x);
	}

	[Fact]
	public void ThreatsMakeTheEnemyAndWearOffOutOfCombat ()
	{
		ControllableEntity[] ents = Entities("Me", "A", "B");
		ControllableEntity me = ents[0], a = ents[1], b = ents[2];

		me.AddThreat(a, 5.0, 2f);
		me.AddThreat(b, 1.0, 10f);
		Assert.True(me.isInCombat);
		Assert.Same(a, me.mainEnemy);
		Assert.Equal(5.0, me.GetThreat(a));

		// Aggro turns it on the other one; threats wear off with their time, and then the combat ends
		me.Aggro(b);
		Assert.Same(b, me.mainEnemy);
		UnityEngine.Host.Run(240);
		Assert.False(me.ThreatListContains(a));
		Assert.True(me.isInCombat);
		UnityEngine.Host.Run(1020);
		Assert.False(me.isInCombat);
		Assert.Null(me.mainEnemy);

		// Out of combat, aggro alone makes a threat that weighs (turrets weigh their targets by it)
		me.Aggro(a);
		Assert.Same(a, me.mainEnemy);
		Assert.True(me.GetThreat(a) > 0.0);
	}

	[Fact]
	public void TakingControlMovesThePlayerBetweenEntities ()
	{
		ControllableEntity[] ents = Entities("First", "Second", "Carrier");
		ControllableEntity first = ents[0], second = ents[1], carrier = ents[2];
		ControllableEntity told = null;
		ControllableEntity.OnTakeControl callback = delegate (ControllableEntity e) { told = e; };
		ControllableEntity.onTakeControl += callback;

		first.TakeControl();
		Assert.Same(first, ControllableEntity.controlled);
		Assert.Same(first, ControllableEntity.mine);
		Assert.Same(first, told);
		Assert.Same(TNManager.player, first.mainPlayer);
		Assert.False(first.isAIControlled);
		Assert.Same(second, ControllableEntity.FindClosestVacant(new Vector3D(1.0, 0.0, 0.0), 0));

		// Taking another leaves the first to its AI
		second.TakeControl();
		Assert.True(first.isAIControlled);
		Assert.True(second.isControlledByMe && second.containsMe);
		Assert.Same(second, ControllableEntity.Find(TNManager.player, true));

		// Docking into a carrier hands the crew, and the control, to it
		carrier.AbsorbPlayers(second);
		Assert.Equal(0, second.players.size);
		Assert.Same(carrier, ControllableEntity.controlled);
		Assert.Same(carrier, ControllableEntity.mine);
		Assert.Same(carrier, told);

		ControllableEntity.onTakeControl -= callback;
		Object.DestroyImmediate(carrier.gameObject);
		Assert.Null(ControllableEntity.controlled);
	}

	[Fact]
	public void RenderersFarFromTheCameraAreHiddenAndFadeBackIn ()
	{
		UnityEngine.Host.Reset();
		GameObject cam = new GameObject("Camera");
		cam.AddComponent<Camera>();
		cam.AddComponent<MainCamera>();

		GameObject root = new GameObject("Building");
		LODInstance inst = root.AddComponent<LODInstance>();
		inst.drawDistance = 100f;
		GameObject part = new GameObject("Part");
		part.transform.parent = root.transform;
		MeshRenderer ren = part.AddComponent<MeshRenderer>();
		ren.sharedMaterial = new Material(Shader.Find("Standard"));
		LODObject lod = part.AddComponent<LODObject>();
		lod.dither = true;
		UnityEngine.Host.Run(2);
		Assert.True(ren.enabled);

		// Out of range it fades out, then is no longer drawn
		root.transform.position = new Vector3(0f, 0f, 150f);
		UnityEngine.Host.Run(2);
		Assert.True(ren.enabled && lod.needsOnRender);
		UnityEngine.Host.Run(60);
		Assert.False(ren.enabled);

		// A renderer its script hides stays hidden in range
		lod.visible = false;
		lod.Refresh(true);
		root.transform.position = Vector3.zero;
		UnityEngine.Host.Run(60);
		Assert.False(ren.enabled);
		lod.visible = true;
		lod.Refresh(false);
		UnityEngine.Host.Run(60);
		Assert.True(ren.enabled && !lod.needsOnRender);
	}

	[Fact]
	public void RespawnPointsStayWithTheHostedWorld ()
	{
		UnityEngine.Host.Reset();
		string dir = NetTests.WorldFolder("respawn");
		NetTests.Host(dir);

		RespawnPoint.Create(new Vector3D(1000.0, 20.0, 0.0), 0, true);
		RespawnPoint.Create(new Vector3D(100.0, 20.0, 0.0), 7, true);
		RespawnPoint.Create(new Vector3D(500.0, 20.0, 0.0), 0, false);
		UnityEngine.Host.Step();
		Assert.Equal(3, RespawnPoint.list.size);
		TNManager.Disconnect();
		TNServerInstance.Stop();

		// Hosted again, the world brings back the persistent points, and each player finds their faction's or no one's
		UnityEngine.Host.Reset();
		NetTests.Host(dir);
		Assert.Equal(2, RespawnPoint.list.size);

		Vector3D found;
		float dist;
		Assert.True(RespawnPoint.Find(new Vector3D(0.0, 0.0, 0.0), 0, out found, out dist, true));
		Assert.Equal(1000.0, found.x, 3);
		Assert.True(RespawnPoint.Find(new Vector3D(0.0, 0.0, 0.0), 7, out found, out dist, true));
		Assert.Equal(100f, dist, 3);
		Assert.False(RespawnPoint.Find(new Vector3D(0.0, 0.0, 0.0), 0, out found, out dist, true, 500.0));
		TNServerInstance.Stop();
	}
}
