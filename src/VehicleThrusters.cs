using System.Text;
using System.IO;
using UnityEngine;
using TNet;

/// <summary>
/// Individual thruster that should be added to it's own game object with a collider.
/// </summary>

public class VehicleThruster : MonoBehaviour
{
	public Vector3 lightOffset = Vector3.zero;
	public bool useLight = true;
}

/// <summary>
/// Subsytem capable of propelling the vehicle, for example thrusters for flight or digging vehicles, or sails for naval ones.
/// </summary>

public class VehicleThrusters : VehiclePart
{
	[Tooltip("How much force to apply")]
	const float force = 360f;

	/// <summary>
	/// Flammable fuel components.
	/// </summary>

	[System.Serializable, TNet.DoNotObfuscate]
	public class Flammable : IDataNodeSerializable, IBinarySerializable
	{
		public string name;
		public double value;
		public float force = 1f;

		public string localizedName { get { return Localization.Get(name, false); } }

		/// <summary>
		/// The write order must match Deserialize exactly: name, value, force.
		/// </summary>
		public void Serialize (BinaryWriter writer)
		{
			writer.Write(name);
			writer.Write(value);
			writer.Write(force);
		}

		public void Deserialize (BinaryReader reader)
		{
			name = reader.ReadString();
			value = reader.ReadDouble();
			force = reader.ReadSingle();
		}

		public void Serialize (DataNode node)
		{
			node.AddChild("name", name);
			node.AddChild("value", value);
			node.AddChild("force", force);
		}

		public void Deserialize (DataNode node)
		{
			name = node.GetChild<string>("name");
			value = node.GetChild<double>("value");
			force = node.GetChild<float>("force");
		}
	}

	[Tooltip("Vehicle's ideal mass in tons for the thrusters to operate at 100%")]
	public float idealMass = 2.5f;
	[Tooltip("Thruster prefab")]
	public GameObject prefab;
	[Tooltip("Amount of power drawn per second while thrusters are active")]
	public double powerUsage = 60.0;
	[Tooltip("Thruster direction which will match thrusters controlled by this class")]
	public Vector3 thrustDir = new Vector3(0f, -1f, 0f);
	public AudioSource audioSource;
	public Flammable[] flammable;

	protected float mActivePercent = 0f;
	protected bool mIsOn = false;
	ActiveSkill mSkill;

	protected List<ThrusterEmitter> mEmitters = new List<ThrusterEmitter>();
	protected List<Vector3> mThrusterPos = new List<Vector3>();
	protected List<Vector3> mThrusterDir = new List<Vector3>();

	protected float mBaseVolume = 1f;
	protected float mVolume = 1f;
	protected bool mUseFuel = true;

	/// <summary>
	/// Whether the thrusters will consume fuel.
	/// </summary>

	[GameOption, Validator("fuelSpecified")]
	public bool useFuel { get { return mUseFuel; } set { if (mUseFuel != value) { mUseFuel = value; Set("useTFuel", value); } } }

	[DoNotObfuscate]
	protected bool fuelSpecified { get { var c = entity; return c != null && c.isControlledByMe && flammable != null && flammable.Length > 0; } }

	/// <summary>
	/// Slightly responsive power usage -- it's lower when the thrusters are working.
	/// </summary>

	public override double currentPowerUsage
	{
		get
		{
			double pwr = base.currentPowerUsage;
			// While the skill runs, powerUsage is subtracted from the base figure, matching the
			// per-second draw applied in FixedUpdate.
			if (isActivePoweredAndFunctional && mSkill != null && mSkill.isActive) pwr -= powerUsage;
			return pwr;
		}
	}

	public override void OnSetData (DataNode data)
	{
		base.OnSetData(data);

		if (data != null)
		{
			mUseFuel = data.GetChild<bool>("useTFuel", mUseFuel);
		}
	}

	public override void AppendTooltipText (StringBuilder sb)
	{
		if (flammable != null && flammable.Length > 0)
		{
			if (sb.Length != 0) sb.Append("\n");

			var mine = entity;
			if (mine == null) mine = ControllableEntity.mine;

			float ideal = idealMass;
			if (mine != null) ideal *= mine.moddedIdealMassMult;
			sb.Append(Localization.Format("idealMass", GameTools.HighlightText(Compound.MassToString(ideal * 1000.0, Compound.State.Solid))));

			double cpu = powerUsage;
			if (mine != null) cpu *= mine.moddedPowerMult;

			sb.Append("\n");
			sb.Append(Localization.Format("consumeStat2", Compound.GetPowerText(-MathD.Abs(cpu), true, true, true)));

			var resources = CraftingRequirement.CollectAvailableResources(mine, true);
			float temp = (mine != null) ? mine.internalTemperature : 293.15f;
			var mb = new StringBuilder();

			for (int i = 0, imax = flammable.Length; i < imax; ++i)
			{
				var req = flammable[i];
				// Each fuel is deducted from the shared pool before the next is listed, so later
				// entries show what remains after earlier fuels.
				CraftingRequirement.ConsumeAvailableResource(resources, req.name, req.value, 0);

				sb.Append("\n\n");
				sb.Append(GameTools.HighlightText(req.localizedName));
				sb.Append("\n");
				CraftingRequirement.Append(mb, req.name, req.value, resources, temp);
				sb.Append(Localization.Format("consumeStat", mb.ToString()));
				// The scratch builder is cleared so each fuel line starts empty.
				mb.Length = 0;
				sb.Append("\n");
				sb.Append(Localization.Format("thrustStat", GameTools.HighlightText(req.force.ToString("N2") + " G")));
			}
		}
	}

	public override void OnStart ()
	{
		base.OnStart();
		var v = entity;

		bool filter = false;
		var myThrusters = GetComponentsInChildren<VehicleThruster>();

		// When the part has no thrusters of its own, the vehicle's thrusters are used instead. The
		// filter below skips any thruster that belongs to another part.
		if (myThrusters.Length == 0 && v != null)
		{
			filter = true;
			myThrusters = v.GetComponentsInChildren<VehicleThruster>();
		}

		if (audioSource != null)
		{
			mBaseVolume = audioSource.volume;
			mVolume = mBaseVolume;
		}

		if (myThrusters.Length > 0)
		{
			for (int i = 0; i < myThrusters.Length; ++i)
			{
				var thruster = myThrusters[i];
				if (filter && thruster.GetComponentInParent<VehiclePart>() != null) continue;
				var rb = thruster.transform;
				Vector3 pos = mTrans.InverseTransformPoint(rb.position);
				Vector3 dir = mTrans.InverseTransformVector(rb.forward);

				// Only thrusters roughly aligned with thrustDir are used; a dot product of 0.7
				// allows about 45 degrees.
				if (Vector3.Dot(dir, thrustDir) < 0.7f) continue;

				var child = NGUITools.AddChild(thruster.gameObject, prefab);
				var emitter = child.GetComponent<ThrusterEmitter>();

				if (emitter != null)
				{
					mThrusterPos.Add(pos);
					mThrusterDir.Add(dir);
					mEmitters.Add(emitter);
					emitter.emission = 0f;

					if (!thruster.useLight)
					{
						// Remove the light
						emitter.lightSource = null;
					}
					else if (emitter.lightSource != null)
					{
						// Offset the light
						emitter.lightSource.transform.localPosition += thruster.lightOffset;
					}
				}
			}
		}
	}

	void TurnOn ()
	{
		mIsOn = true;
		var lv = entity as LandVehicle;
		// While thrusting, angular drag never drops below 1. TurnOff restores 0.
		if (lv != null && lv.drag != null) lv.drag.minAngularDrag = 1f;
	}

	void TurnOff ()
	{
		mIsOn = false;
		// mEmitters is a TNet List, so its size and buffer are read directly.
		for (int i = 0, imax = mEmitters.size; i < imax; ++i) mEmitters.buffer[i].emission = 0f;
		var lv = entity as LandVehicle;
		if (lv != null && lv.drag != null) lv.drag.minAngularDrag = 0f;
	}

	/// <summary>
	/// Whether it's currently possible to use rockets.
	/// </summary>

	public bool hasFuel
	{
		get
		{
			string flammableName;
			double flammableAmount, flammableNeeded;
			var v = entity as Vehicle;
			return v != null && GetResource(v, out flammableName, out flammableAmount, out flammableNeeded) != 0f;
		}
	}

	/// <summary>
	/// Activate the thrusters.
	/// </summary>

	public void Activate (ActiveSkill skill)
	{
		mSkill = skill;
	}

	/// <summary>
	/// Register the thrusting force.
	/// </summary>

	protected virtual void FixedUpdate ()
	{
		// In any case the active percent must be zero
		mActivePercent = 0f;

		if (!mIsOn && audioSource != null && mVolume > 0f)
		{
			mVolume -= Time.deltaTime * 10f * mBaseVolume;
			if (mVolume < 0f) mVolume = 0f;
			audioSource.volume = mVolume * NGUITools.soundVolume;
			audioSource.pitch = Mathf.Lerp(0.7f, 1f, mVolume);
			if (mVolume == 0f) audioSource.enabled = false;
		}

		if (mSkill == null)
		{
			if (mIsOn) TurnOff();
			return;
		}
		else if (!mSkill.isActive)
		{
			mSkill = null;
			if (mIsOn) TurnOff();
			return;
		}

		var v = entity as Vehicle;

		if (v == null || v.canFlipUpright || mEmitters.size == 0)
		{
			if (mIsOn) TurnOff();
			return;
		}
		var rb = v.rb;

		if (!isActivePoweredAndFunctional || rb == null || rb.isKinematic)
		{
			if (mIsOn) TurnOff();
			return;
		}

		// Check if there is any fuel
		string flammableName;
		double flammableAmount, flammableNeeded;
		float thrust = GetResource(v, out flammableName, out flammableAmount, out flammableNeeded);

		if (thrust == 0f)
		{
			if (mIsOn) TurnOff();
			return;
		}

		Vector3 pos = v.trans.position;
		float heightFactor = 0f;
		float zFactor = 1f;

		// Since we're putting out an acceleration here we'll need to check the vehicle's current velocity and reduce the factor if the vehicle
		// is going too quickly. Same goes for being too high above sea level.
		if (Vector3.Dot(Vector3.down, thrustDir) > 0.99f)
		{
			// Downward thrust fades with altitude. At y = 20 the factor is 0 and at y = 60 it is
			// 1. At y = 40 the factor is 0.5, giving a weight of 0.25 toward the weaker value,
			// min(0.5, thrust / 2).
			heightFactor = Mathf.Clamp01((pos.y - 20f) / 40f);
			thrust = Mathf.Lerp(thrust, Mathf.Min(0.5f, thrust * 0.5f), heightFactor * heightFactor);
		}
		else
		{
			float dot = Vector3.Dot(v.rb.velocity, rb.transform.TransformDirection(-thrustDir));
			// Speed along the push direction is compared with twice maximumVelocity. With
			// maximumVelocity 10 and a speed of 10, the factor is 0.5 and thrust keeps 75%.
			heightFactor = Mathf.Clamp01(Mathf.Min(20f, dot / (v.maximumVelocity * 2f)));
			thrust = Mathf.Lerp(thrust, 0f, heightFactor * heightFactor);
			// Sideways thrust gets at most a quarter of the upright torque, fading to zero as
			// speed rises.
			zFactor = 0.25f * (1f - heightFactor);
		}

		// By default we have energy available to thrust
		mActivePercent = 1f;
		float delta = Time.deltaTime;

		// If we need power to move, check if we have any and subtract as much as required
		if (powerUsage != 0f)
		{
			double pow = -powerUsage;
			if (pow > 0.0) pow = -pow;
			pow *= delta;

			// Scale the initial value by the amount of power still available
			mActivePercent = 1f - (float)(v.AdjustPower(pow, false) / pow);
		}

		// If we don't have any initial energy left, then there is nothing to do
		double usage = MathD.Abs(flammableNeeded * delta);

		if (usage > 0.0 && mActivePercent > 0f)
		{
			// The fuel request is scaled by the power fraction, so a weak power supply also burns
			// less fuel.
			double req = -usage * mActivePercent;

			// Scale the initial value by the amount of power still available
			mActivePercent *= 1f - (float)(v.AdjustResource(flammableName, req, false, true) / req);
		}

		// If we have any initial power left, begin the movement process
		if (mActivePercent > 0f)
		{
			if (!mIsOn) TurnOn();

			if (audioSource != null)
			{
				float vol = mBaseVolume * mActivePercent;

				if (mVolume < vol)
				{
					mVolume += Time.deltaTime * 10f * mBaseVolume;
					if (mVolume > vol) mVolume = vol;
					audioSource.volume = mVolume * NGUITools.soundVolume;
					audioSource.pitch = Mathf.Lerp(0.7f, 1f, mVolume);

					if (!audioSource.enabled)
					{
						audioSource.enabled = true;
						audioSource.Play();
					}
				}
			}

			float alpha = 0f;
			float dist = Vector3.Distance(FloatingOrigin.localPosition, pos);
			// Emitters are fully visible within 150 units and fade to nothing at 200. At a
			// distance of 175, alpha is 0.5.
			if (dist < 200f) alpha = 1f - Mathf.Clamp01((dist - 150f) / 50f);
			alpha *= mActivePercent;

			// Update all emitters
			if (mIsOn) for (int i = 0, imax = mEmitters.size; i < imax; ++i) mEmitters.buffer[i].emission = alpha;

			// Scale the thrust by how much of the initial power we still had
			float actualMass = Mathf.Min(idealMass * v.idealMassMultiplier, v.selfMass);
			// The force is multiplied by delta, so the total push per second does not depend on
			// the fixed step rate.
			rb.AddRelativeForce(-thrustDir * (thrust * mActivePercent * force * actualMass * delta));

			// Keep the vehicle upright while flying
			if (v is LandVehicle)
			{
				var pt = rb.position;
				var rot = QuaternionD.Normalize(rb.rotation);
				var trot = Matrix4x4.TRS(pt, rot, Vector3.one);
				var invRot = MathD.GetInverse3x4(trot);
				var grav = Game.gravityDirection;
				var gravLocal = invRot.MultiplyVector(grav);

				// We're only interested in the X and Z axes as the Y one has no stabilizing properties
				var gravFlat = new Vector3(-gravLocal.x, 0f, -gravLocal.z);

				// Components are clamped to -1..1 because Acos is undefined outside that range.
				gravFlat.x = Mathf.Clamp(gravFlat.x, -1f, 1f);
				gravFlat.z = Mathf.Clamp(gravFlat.z, -1f, 1f);

				// A level vehicle gives a component of 0, which is 90 degrees, so f is 1 and no
				// corrective torque is applied.
				float f0 = Mathf.Acos(gravFlat.x) * Mathf.Rad2Deg / 90f;
				float f1 = Mathf.Acos(gravFlat.z) * Mathf.Rad2Deg / 90f;

				// Multiply the value by mass, assuming that it takes at least some torque to make the vehicle spin around.
				float torque = actualMass * 10f * zFactor;
				rb.AddRelativeTorque((1f - f1) * torque, 0f, -(1f - f0) * torque);
			}
		}
		else if (mIsOn) TurnOff();
	}

	/// <summary>
	/// Retrieve the currently active fuel.
	/// </summary>

	float GetResource (ControllableEntity v, out string res, out double amount, out double needed)
	{
		res = null;
		amount = 0.0;
		needed = 0.0;
		// With fuel disabled or no fuel listed, this returns zero thrust, and FixedUpdate turns
		// the thrusters off.
		if (!mUseFuel || flammable == null) return 0f;

		for (int i = 0, imax = flammable.Length; i < imax; ++i)
		{
			var fuel = flammable[i];
			double avail = v.GetAvailableResource(fuel.name);

			// The first fuel with any nonzero availability wins, so array order sets the priority.
			if (avail != 0.0)
			{
				res = fuel.name;
				amount = avail;
				needed = fuel.value;
				// Thrust scales with how much of the per-second need is on hand. Needing 2 while
				// holding 1 gives half of fuel.force.
				return needed > 0.0 ? fuel.force * (float)MathD.Clamp01(amount / needed) : fuel.force;
			}
		}
		return 0f;
	}
}
