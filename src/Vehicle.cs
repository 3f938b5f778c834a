using System.Text;
using UnityEngine;
using TNet;
using Drararix;

/// <summary>
/// A controllable entity that moves: its driver's input (the player's keys or its AI) reaches everyone through its RFCs,
/// along with the state of its body. It can follow another entity or head for a target position, flip back upright,
/// and knows where it may be spawned. Land, air and sea vehicles build on it.
/// </summary>

[RequireComponent(typeof(Rigidbody))]
public class Vehicle : ControllableEntity
{
	/// <summary>
	/// What keeps an AI vehicle from fighting the way it normally would.
	/// </summary>

	public enum CombatOverride
	{
		None,
		RunAway,
		WaitForPower,
	}

	[Header("Vehicle")]
	[Tooltip("Colour scheme the vehicle is painted with")]
	public ColorScheme.Type colorType = ColorScheme.Type.Vehicle;

	[Tooltip("Where ejected loot comes out. If not set, it comes out of the vehicle's centre.")]
	public Transform lootEjectPos;

	[Tooltip("Prefab of the loot the vehicle ejects. If empty, the default loot is used.")]
	public string lootPrefab;

	[Tooltip("Prefab the technologies are unlocked for. If empty, it's the vehicle's own prefab.")]
	public string unlockPrefab;

	/// <summary>
	/// Colour scheme shown instead of the vehicle's own while one is being picked.
	/// </summary>

	[System.NonSerialized] public ColorScheme overrideColorScheme;

	/// <summary>
	/// Called every frame, after the vehicle's input has been updated.
	/// </summary>

	[System.NonSerialized] public System.Action onUpdate;

	/// <summary>
	/// Driver's input: X steers (-1 = left), Y drives (-1 = back).
	/// </summary>

	[System.NonSerialized] protected Vector2 mInput;
	[System.NonSerialized] protected ControllableEntity mFollow;

	/// <summary>
	/// Position the vehicle was told to head for ("target" in its data), or null.
	/// </summary>

	[System.NonSerialized] protected DataNode mTarget;
	[System.NonSerialized] protected CombatOverride mCombatOverride = CombatOverride.None;
	[System.NonSerialized] protected bool mHasWeapons = false;
	[System.NonSerialized] protected bool mHasResourcesToFire = false;
	[System.NonSerialized] protected bool mHasTargetLock = false;

	/// <summary>
	/// Range the vehicle's weapons fight best at: from X to Y (those of the shortest-ranged weapon).
	/// </summary>

	[System.NonSerialized] protected Vector2 mWeaponRange;

	/// <summary>
	/// Whether the driver's controls are reversed (the vehicle is confused).
	/// </summary>

	[System.NonSerialized] protected bool mFlipControls = false;
	[System.NonSerialized] protected BuoyantObject mBuo;
	[System.NonSerialized] protected Wheel[] mWheels;

	[System.NonSerialized] AdvancedDrag mDrag;
	[System.NonSerialized] BiomeSampler mSampler;
	[System.NonSerialized] SmoothTransform mSmooth;
	[System.NonSerialized] ulong mFollowID = 0;
	[System.NonSerialized] Vector2 mSentInput;
	[System.NonSerialized] float mNextRB = 0f;
	[System.NonSerialized] float mIdealMassMult = 0f;

	/// <summary>
	/// Driver's input: X steers (-1 = left), Y drives (-1 = back).
	/// </summary>

	public Vector2 input { get { return mInput; } }

	/// <summary>
	/// Speed of the vehicle, in units per second.
	/// </summary>

	public float velocity { get { return (rb != null) ? mRb.velocity.magnitude : 0f; } }

	/// <summary>
	/// Speed of the vehicle along its forward direction (negative when going backwards).
	/// </summary>

	public float forwardVelocity { get { return (rb != null) ? Vector3.Dot(mRb.velocity, trans.forward) : 0f; } }

	/// <summary>
	/// Forward speed relative to the maximum speed, from -1 to 1.
	/// </summary>

	public float relativeForwardVelocity
	{
		get
		{
			float max = maximumVelocity;
			return (max > 0f) ? Mathf.Clamp(forwardVelocity / max, -1f, 1f) : 0f;
		}
	}

	/// <summary>
	/// Fastest the vehicle can go.
	/// </summary>

	public virtual float maximumVelocity { get { return 10f * moddedVelocityMult; } }

	/// <summary>
	/// Ideal masses of suspensions, turbines and thrusters assume four of them carry the vehicle: more of them carry more.
	/// </summary>

	public float idealMassMultiplier
	{
		get
		{
			if (mIdealMassMult == 0f)
			{
				int count = CountAPs("turbine");
				if (count == 0 && mWheels != null) count = mWheels.Length;
				mIdealMassMult = (count != 0) ? count * 0.25f : 1f;
			}
			return mIdealMassMult;
		}
	}

	/// <summary>
	/// The modification that lets the vehicle pilot itself (land, pick up, scout), if it has one.
	/// </summary>

	public VehicleModification pilotComputer
	{
		get
		{
			VehicleModification[] mods = GetComponentsInChildren<VehicleModification>();
			for (int i = 0; i < mods.Length; ++i) if (mods[i].pilotComputer) return mods[i];
			return null;
		}
	}

	/// <summary>
	/// Sampler of the biome the vehicle is in, if it carries one.
	/// </summary>

	public BiomeSampler biomeSampler
	{
		get
		{
			if (mSampler == null) mSampler = GetComponentInChildren<BiomeSampler>();
			return mSampler;
		}
	}

	/// <summary>
	/// The vehicle's drag, if it has any.
	/// </summary>

	public AdvancedDrag drag { get { if (mTrans == null) Cache(); return mDrag; } }

	/// <summary>
	/// Whether the vehicle's sensors are jammed.
	/// </summary>

	public bool isJammed { get { return (jammedStatus & 1) != 0; } }

	/// <summary>
	/// Whether the vehicle has outlived its purpose and should leave.
	/// </summary>

	public bool isExpired { get { return Get<bool>("expired"); } }

	/// <summary>
	/// Global entity the vehicle is the local instance of, if any.
	/// </summary>

	public GlobalEntity globalEntity { get { return GlobalEntity.Find(Get<uint>("gid")); } }

	/// <summary>
	/// Hangar the vehicle is stored in.
	/// </summary>

	protected HangarBay mHangar { get { return containerHangar; } }

	/// <summary>
	/// Entity the vehicle follows, kept in its data.
	/// </summary>

	public ControllableEntity followTarget
	{
		get
		{
			if (mFollow == null && mFollowID != 0) mFollow = ControllableEntity.Find(mFollowID);
			return mFollow;
		}
		set
		{
			if (mFollow == value) return;
			mFollow = value;
			mFollowID = (value != null) ? value.uid : 0;
			Set("follow", (mFollowID != 0) ? (object)mFollowID : null);
		}
	}

	/// <summary>
	/// How far behind its follow target the vehicle stays, kept in its data.
	/// </summary>

	public virtual float followDistance
	{
		get { return Get<float>("fd", defaultFollowDistance); }
		set { if (followDistance != value) Set("fd", value); }
	}

	/// <summary>
	/// Follow distance of a vehicle that was never given one.
	/// </summary>

	protected virtual float defaultFollowDistance { get { return 15f; } }

	/// <summary>
	/// Whether the player can tell the vehicle to stop following them.
	/// </summary>

	[DoNotObfuscate] protected bool canStopFollowing
	{
		get
		{
			ControllableEntity tar = followTarget;
			return tar != null && tar.containsMe && isAIControlled;
		}
	}

	/// <summary>
	/// Stop following.
	/// </summary>

	[GameOption(17, true), DoNotObfuscate, Validator("canStopFollowing")]
	public void StopFollowing () { followTarget = null; }

	/// <summary>
	/// Show the follow distance on its option.
	/// </summary>

	[DoNotObfuscate]
	protected void ShowDistance (GameOption opt)
	{
		Transform child = opt.uiComponent.transform.Find("Text");
		if (child == null) return;

		UILabel lbl = child.GetComponent<UILabel>();
		if (lbl != null) lbl.text = Game.UnitsToMeters(followDistance).ToString("N0") + " m";
	}

	/// <summary>
	/// Whether the vehicle was told to head for a position.
	/// </summary>

	public bool hasMoveTarget { get { return mTarget != null; } }

	/// <summary>
	/// Position the vehicle heads for, in the scene.
	/// </summary>

	public Vector3 movePosition { get { return (mTarget != null) ? (Vector3)(mTarget.Get<Vector3D>() - FloatingOrigin.positionOffset) : trans.position; } }

	/// <summary>
	/// Tell the vehicle to head for the specified true position.
	/// </summary>

	public void SetMoveTarget (Vector3D pos) { Set("target", pos); }

	/// <summary>
	/// Stop heading for the position the vehicle was told to go to.
	/// </summary>

	public void ClearMoveTarget () { Set("target", null); }

	/// <summary>
	/// Make the specified true position the place the vehicle stays at, facing the direction.
	/// </summary>

	public void SetOrigin (Vector3D pos, Vector3 dir)
	{
		SetMoveTarget(pos);
		if (rb != null) rb.rotation = Quaternion.LookRotation(dir, Game.upDirection);
	}

	/// <summary>
	/// Part of the vehicle that is drawn smoothly after its body.
	/// </summary>

	public SmoothTransform smoothTrans { get { if (mSmooth == null) mSmooth = GetComponentInChildren<SmoothTransform>(); return mSmooth; } }

	/// <summary>
	/// Let the smoothed parts of the vehicle ease after its body again.
	/// </summary>

	public void StartSmoothTransforms ()
	{
		SmoothTransform[] list = GetComponentsInChildren<SmoothTransform>(true);
		for (int i = 0; i < list.Length; ++i) list[i].enabled = true;
	}

	/// <summary>
	/// Put the smoothed parts of the vehicle back in their place on its body, and keep them there.
	/// </summary>

	public void FinishSmoothTransforms ()
	{
		SmoothTransform[] list = GetComponentsInChildren<SmoothTransform>(true);
		for (int i = 0; i < list.Length; ++i) list[i].enabled = false;
	}

	/// <summary>
	/// Whether the vehicle lies tipped over, still enough to be put back on its wheels.
	/// </summary>

	public bool canFlipUpright
	{
		get
		{
			if (isDestroyed || rb == null || mRb.isKinematic) return false;
			return Vector3.Dot(trans.up, Game.upDirection) < 0.25f && mRb.velocity.sqrMagnitude < 1f;
		}
	}

	/// <summary>
	/// Put the vehicle back upright, a little above where it lies, facing the way it was.
	/// </summary>

	public void FlipMe ()
	{
		if (rb == null || mRb.isKinematic) return;
		Vector3 up = Game.upDirection;
		Vector3 fwd = Vector3.ProjectOnPlane(trans.forward, up);
		if (fwd.sqrMagnitude < 0.001f) fwd = Vector3.ProjectOnPlane(trans.up, up);

		mRb.position = mRb.position + up * Mathf.Max(1f, boundsRadius * 0.5f);
		mRb.rotation = Quaternion.LookRotation(fwd, up);
		mRb.velocity = Vector3.zero;
		mRb.angularVelocity = Vector3.zero;
		SyncInput(true);
	}

	/// <summary>
	/// Whether the vehicle can trade right now.
	/// </summary>

	public virtual bool canCurrentlyTrade { get { return isActive && !isInCombat; } }

	/// <summary>
	/// Mark the vehicle as having outlived its purpose.
	/// </summary>

	public void Expire () { Set("expired", true); }

	/// <summary>
	/// Colour scheme of the vehicle: the one being picked, if any, else its own.
	/// </summary>

	public override ColorScheme GetColorScheme (ColorScheme.Type type)
	{
		return (overrideColorScheme != null) ? overrideColorScheme : base.GetColorScheme(type);
	}

	/// <summary>
	/// Number of attachment points that take parts of the specified type.
	/// </summary>

	public int CountAPs (string type)
	{
		VehicleAttachmentPoint[] aps = attachmentPoints;
		if (aps == null) return 0;
		int count = 0;
		for (int i = 0; i < aps.Length; ++i) if (aps[i] != null && aps[i].CanAttach(type)) ++count;
		return count;
	}

	/// <summary>
	/// Find a place for the vehicle near the specified scene position: somewhere within 'radius' whose ground is between
	/// the two heights. The position gets the ground's height. False if none was found in so many attempts.
	/// </summary>

	protected bool GetSpawnPosition (ref Vector3 pos, float minHeight, float maxHeight, float radius, int attempts)
	{
		for (int i = 0; i < attempts; ++i)
		{
			Vector3 p = pos;

			// The first attempt is the spot itself; the next ones look ever farther around it
			if (i != 0)
			{
				Vector2 r = Random.insideUnitCircle * (radius * i / attempts);
				p.x += r.x;
				p.z += r.y;
			}

			float height = ProceduralTerrain.SampleHeight(p.x, p.z);
			if (height < minHeight || height > maxHeight) continue;
			p.y = height;
			pos = p;
			return true;
		}
		return false;
	}

	/// <summary>
	/// Find a place the vehicle can be spawned at near the specified scene position: on land, just above the ground.
	/// </summary>

	public virtual bool GetValidSpawnPosition (ref Vector3 pos, float radius = 100f, int attempts = 500)
	{
		if (!GetSpawnPosition(ref pos, 0.5f, float.MaxValue, radius, attempts)) return false;
		pos.y += 0.5f;
		return true;
	}

	/// <summary>
	/// Cache the vehicle's parts used often.
	/// </summary>

	protected override void Cache ()
	{
		base.Cache();
		mCr = GetComponent<CraftingRequirement>();
		mBuo = GetComponent<BuoyantObject>();
		mDrag = GetComponent<AdvancedDrag>();
	}

	/// <summary>
	/// The vehicle's wheels start turning; the local instance of a global entity joins it, and a vehicle of a player's
	/// faction unlocks the technologies that come with it.
	/// </summary>

	public override void OnStart ()
	{
		base.OnStart();
		mWheels = GetComponentsInChildren<Wheel>();
		onExplode += OnExplode;

		uint gid = Get<uint>("gid");
		if (gid != 0) GlobalEntity.OnLocalSpawn(go, gid, tno.dataNode);
		if (isMine && isPlayerFaction) Technology.UnlockNextTech(this);
	}

	/// <summary>
	/// The destroyed vehicle of a player leaves a grave behind, which brings it back later; the local player's deaths are
	/// counted in their data ("pd", which the recurring boss encounter waits on).
	/// </summary>

	void OnExplode ()
	{
		if (isMine) VehicleGrave.Create(this);
		if (isControlledByMe) TNManager.SetPlayerData("pd", TNManager.GetPlayerData<int>("pd") + 1);
	}

	/// <summary>
	/// Follow and move targets come from the vehicle's data.
	/// </summary>

	protected override void OnSetData (DataNode data)
	{
		base.OnSetData(data);
		mFollowID = Get<ulong>("follow");
		if (mFollow != null && mFollow.uid != mFollowID) mFollow = null;
		mTarget = Get("target");
	}

	/// <summary>
	/// Whoever drives the vehicle sets its input: the local player, or its AI. The owner tells everyone else.
	/// </summary>

	protected override void Update ()
	{
		base.Update();

		if (isMine && !isDestroyed && !UILoadingScreen.isVisible)
		{
			if (isControlledByMe) UpdatePlayerInput();
			else if (isAIControlled) UpdateAI();
			else UpdateNoInput();
			if (tno != null && tno.canSend) SendInput(Time.time, Time.deltaTime);
		}

		if (onUpdate != null) onUpdate();
	}

	/// <summary>
	/// The local player drives: the game's movement input, reversed while the vehicle is confused.
	/// </summary>

	protected virtual void UpdatePlayerInput ()
	{
		mInput = UICamera.inputHasFocus ? Vector2.zero : InputManager.move;
		mFlipControls = (GetBuff<BuffConfusion>() != null);
		if (mFlipControls) mInput = mInput * -1f;
	}

	/// <summary>
	/// Nobody drives.
	/// </summary>

	protected virtual void UpdateNoInput () { mInput = Vector2.zero; }

	/// <summary>
	/// The AI drives: what the vehicle fights with. Where it goes is up to the kind of vehicle.
	/// </summary>

	protected virtual void UpdateAI ()
	{
		ControllableEntity tar = followTarget;
		if (tar != null && tar.isDestroyed) StopFollowing();

		mHasWeapons = false;
		mHasResourcesToFire = false;
		mHasTargetLock = false;
		VehicleAttachmentPoint[] aps = attachmentPoints;
		if (aps == null) return;

		for (int i = 0; i < aps.Length; ++i)
		{
			VehicleTurret weapon = (aps[i] != null) ? aps[i].functionalPart as VehicleTurret : null;
			if (weapon == null || (weapon.targetType != VehicleTurret.TargetType.Enemy &&
				weapon.targetType != VehicleTurret.TargetType.BasedOnWeapon)) continue;

			Vector2 range = weapon.idealRange;
			if (!mHasWeapons || range.y < mWeaponRange.y) mWeaponRange = range;
			mHasWeapons = true;
			if (weapon.hasRequiredResources) mHasResourcesToFire = true;
			if (weapon.targetLock != null) mHasTargetLock = true;
		}
	}

	/// <summary>
	/// An AI vehicle that is out of power keeps away until half of it is back, and one that is outnumbered runs away.
	/// </summary>

	public override void InfrequentUpdate ()
	{
		base.InfrequentUpdate();
		if (!isMine || !isAIControlled) return;

		if (!isInCombat)
		{
			mCombatOverride = CombatOverride.None;
			return;
		}

		float power = powerPercent;

		if (mHasWeapons && (mCombatOverride == CombatOverride.WaitForPower ? power < 0.5f : power < 0.1f))
		{
			mCombatOverride = CombatOverride.WaitForPower;
			return;
		}

		int enemies = 0;
		int allies = 0;

		for (int i = 0; i < threatList.size; ++i)
		{
			ControllableEntity ent = threatList.buffer[i].vehicle;
			if (ent != null && ent.isActive) ++enemies;
		}

		for (int i = 0; i < list.size; ++i)
		{
			ControllableEntity ent = list.buffer[i];
			if (ent != this && ent.factionID == factionID && ent.isActive && ent.isInCombat &&
				GetFlatSqrDistanceTo(ent.truePosition) < 100f * 100f) ++allies;
		}
		mCombatOverride = (enemies > allies + 1) ? CombatOverride.RunAway : CombatOverride.None;
	}

	/// <summary>
	/// Tell the others about the vehicle's input as soon as it changes, and about the state of its body every so often.
	/// </summary>

	protected virtual void SendInput (float time, float delta, bool force = false)
	{
		if (force || Differs(mSentInput.x, mInput.x) || Differs(mSentInput.y, mInput.y))
		{
			mSentInput = mInput;
			tno.Send("OnSetInput", Target.Others, mInput);
		}

		if (rb != null && (force || mNextRB < time))
		{
			mNextRB = time + (isInCombat ? 0.25f : 1f);
			tno.Send("SetRB", Target.OthersSaved, truePosition, mRb.rotation, mRb.velocity, mRb.angularVelocity);
		}
	}

	/// <summary>
	/// Changes under 10% aren't worth sending, but reaching no input or full input always is.
	/// </summary>

	static bool Differs (float sent, float val)
	{
		return sent != val && (Mathf.Abs(sent - val) >= 0.1f || val == 0f || val == 1f || val == -1f);
	}

	/// <summary>
	/// Send the vehicle's input and body to the others now ('force') or when they're due.
	/// </summary>

	public void SyncInput (bool force)
	{
		if (isMine && tno != null && tno.canSend) SendInput(Time.time, Time.deltaTime, force);
	}

	[RFC, IgnoredByTNet] protected void OnSetInput (Vector2 val) { mInput = val; }

	/// <summary>
	/// State of the vehicle's body, sent by its owner.
	/// </summary>

	[RFC, IgnoredByTNet]
	protected virtual void SetRB (Vector3D pos, Quaternion rot, Vector3 vel, Vector3 angVel)
	{
		if (rb == null || containerHangar != null) return;

		if (mRb.isKinematic || TNManager.IsJoiningChannel(tno.channelID))
		{
			trans.position = pos - FloatingOrigin.positionOffset;
			trans.rotation = rot;
		}
		else
		{
			mRb.position = pos - FloatingOrigin.positionOffset;
			mRb.rotation = rot;
		}

		if (!mRb.isKinematic)
		{
			mRb.velocity = vel;
			mRb.angularVelocity = angVel;
		}
	}

	/// <summary>
	/// Physics: the wheels work on the vehicle's body.
	/// </summary>

	protected virtual void FixedUpdate ()
	{
		if (mWheels == null) return;
		for (int i = 0; i < mWheels.Length; ++i) mWheels[i].OnFixedUpdate();
	}

	/// <summary>
	/// Friendly players see more of the vehicle.
	/// </summary>

	public override void AppendTooltipText (StringBuilder sb)
	{
		base.AppendTooltipText(sb);
		if (reactionToPlayer == GameFaction.Reaction.Friendly) AppendFriendlyTooltipText(sb);
	}

	/// <summary>
	/// What friendly players see of the vehicle: its mass.
	/// </summary>

	protected virtual void AppendFriendlyTooltipText (StringBuilder sb)
	{
		double mass = examiningWreck ? wreckMass : totalMass * 1000.0;
		if (sb.Length != 0) sb.Append("\n");
		GameTools.AppendLocalizedFormat(sb, "massStat", GameTools.HighlightText(Compound.MassToString(mass, Compound.State.Solid)));
	}
}
