using System;
using System.Collections;
using System.Collections.Generic;
using System.Text;
using TNet;
using UnityEngine;

/// <summary>
/// Smaller simple container -- something that can hold and provide a specific type of resource,
/// and may be required in order to produce another resource. For example water tanks that store
/// just Water, or fuel tanks that store just Fuel. These containers also have a specified
/// temperature and pressure, usually controlled by the power the container is receiving.
/// </summary>
public class ContainerObject : OutpostObject, IPoweredObject
{
	static public HashSet<ContainerObject> list = new HashSet<ContainerObject>();

	/// <summary>
	/// Compound the container is holding to start with. Value is the container's volume in cubic liters.
	/// </summary>
	[Tooltip("Compound the container is holding to start with. Value is the container's volume in cubic liters.")]
	public CompoundRecord capacity;
	public bool canStoreSolids;
	public bool canStoreLiquids;
	public bool canStoreGases;
	public bool canStoreRadioactive;

	/// <summary>
	/// How much power the container will consume for pressurization when it's set to 100% power
	/// </summary>
	[Tooltip("How much power the container will consume for pressurization when it's set to 100% power")]
	public float pressurePowerUsage;

	/// <summary>
	/// How much power the container will consume for keeping its temperature when it's set to 100% power
	/// </summary>
	[Tooltip("How much power the container will consume for keeping its temperature when it's set to 100% power")]
	public float temperaturePowerUsage;

	/// <summary>
	/// Maximum pressure within the container at 100% power, or 0 if not pressurized
	/// </summary>
	[Tooltip("Maximum pressure within the container at 100% power, or 0 if not pressurized")]
	public float targetPressure;

	/// <summary>
	/// Maximum temperature variance when at 100% power
	/// </summary>
	[Tooltip("Maximum temperature variance when at 100% power")]
	public float temperatureVariance;

	[NonSerialized] protected Vector2 mPower = new Vector2(1f, 1f);
	[NonSerialized] protected float mActivePower = 1f;
	[NonSerialized] protected float mActivePressure;
	[NonSerialized] protected float mResidualPower = 1f;
	[NonSerialized] protected float mActiveTemp = 0.5f;
	[NonSerialized] protected bool mEditing = false;
	[NonSerialized] protected float mEditPressure;
	[NonSerialized] protected float mEditTemp = 0.5f;
	[NonSerialized] protected string mEditResource;

	protected override bool needsHUD
	{
		get
		{
			if (reactionToPlayer != GameFaction.Reaction.Friendly) return base.needsHUD;
			if (!capacity.isValid || capacity.compound == null) return false;
			return true;
		}
	}

	public override string hudLabel0
	{
		get
		{
			if (!capacity.isValid || capacity.compound == null) return base.hudLabel0;
			if (reactionToPlayer != GameFaction.Reaction.Friendly) return null;
			return hudLabel0Impl;
		}
	}

	string hudLabel0Impl
	{
		get
		{
			string form = Compound.GetFormula(capacity.name, false);
			return string.IsNullOrEmpty(form) ? capacity.localizedName : form;
		}
	}

	public override string hudLabel1
	{
		get
		{
			if (!capacity.isValid || capacity.compound == null) return base.hudLabel1;
			if (reactionToPlayer != GameFaction.Reaction.Friendly) return null;
			string name = capacity.localizedName;
			return (hudLabel0Impl != name) ? name : null;
		}
	}

	/// <summary>
	/// How much of its power the container is actually consuming. For some things this value can be anything between 0 and 1
	/// while for other things this value will always be either 0 or 1. For example nuclear reactor can scale its pressure based on available power,
	/// but it's temperature cannot be reduced -- it is either on or off ("fully pressurized" or "not pressurized at all").
	/// </summary>

	public virtual float activeUtilization { get { return mActivePower; } set { mActivePower = value; } }

	/// <summary>
	/// Currently active temperature adjustment factor: calculated temp = temperature + variance * factor.
	/// To avoid confusion: set this only through networking inside "temp" synchronization call.
	/// </summary>

	public float activeTemperatureFactor
	{
		get { return mActiveTemp; }
		set { if (mActiveTemp != value) { mActiveTemp = value; Set("temp", value); } }
	}

	/// <summary>
	/// Currently active pressurization factor. To avoid confusion: set this only through networking inside "pressure" synchronization call.
	/// </summary>

	public float activePressurizationFactor
	{
		get { return mActivePressure; }
		set { if (mActivePressure != value) { mActivePressure = value; Set("pressure", value); } }
	}

	[CompoundList("CanHold")]
	[GameOption(0, true), TNet.ReadOnly("isInteractable", true)]
	public string resourceOption
	{
		get
		{
			if (mEditing) return mEditResource;
			return capacity.name;
		}
		set
		{
			if (resourceOption != value)
			{
				if (!mEditing)
				{
					if (capacity.isValid) mEditResource = capacity.name;
					mEditTemp = mActiveTemp;
					mEditPressure = mActivePressure;
					mEditing = true;
				}
				mEditResource = value;
			}
		}
	}

	[Clamp(0f, 1f), Validator("canAdjustTemp"), Steps(21), OnUpdate("SetTemp")]
	[GameOption(1, true), GameTooltip("tempTooltip", false)]
	public float temperatureOption
	{
		get
		{
			if (mEditing) return mEditTemp;
			return mActiveTemp;
		}
		set
		{
			if (temperatureOption != value)
			{
				if (!mEditing)
				{
					if (capacity.isValid) mEditResource = capacity.name;
					mEditTemp = mActiveTemp;
					mEditPressure = mActivePressure;
					mEditing = true;
				}
				mEditTemp = value;
			}
		}
	}

	[Clamp(0f, 1f), Validator("canAdjustPressure"), Steps(21), OnUpdate("SetPressure")]
	[GameOption(2, true), GameTooltip("tempTooltip", false)]
	public float pressureOption
	{
		get
		{
			if (mEditing) return mEditPressure;
			return mActivePressure;
		}
		set
		{
			if (pressureOption != value)
			{
				if (!mEditing)
				{
					if (capacity.isValid) mEditResource = capacity.name;
					mEditTemp = mActiveTemp;
					mEditPressure = mActivePressure;
					mEditing = true;
				}
				mEditPressure = value;
			}
		}
	}

	[DoNotObfuscate]
	protected bool canRefit { get { return mEditing && isInteractable; } }

	protected override void OnClick ()
	{
		if (UICamera.currentTouchID == -2 && !MyPlayer.isInCombat)
		{
			UIOptionsWindow.Show(gameObject);
		}
	}

	[GameOption(13), Validator("canRefit")]
	public void Refit ()
	{
		FactionOutpost fo = outpost;
		if (fo == null) return;
		string newRes = resourceOption;
		Compound c = Compound.Get(newRes);
		if (c == null) return;
		float desiredTemp = GetDesiredTemperature(temperatureOption);

		if (!CanHold(newRes))
		{
			UIStatusBar.ShowError(Localization.Format("Refit Error", Compound.GetTaggedText(newRes, desiredTemp)), 3f);
			return;
		}

		double oldMoles = capacity.isValid && capacity.compound != null ? capacity.compound.GetMolsFromVolume(capacity.value, internalTemperature, internalPressure) : 0;

		if (oldMoles == 0)
		{
			ConfirmRefit();
			return;
		}

		// Ensure that we have enough storage space to dump the old resource
		StoredCompound stored = fo.GetResourceEx(capacity.name);
		if (!stored.isValid)
		{
			ConfirmRefit();
			return;
		}

		// The container's volume
		double currentCapacity = activeCapacity;

		// The new compound's amount in moles of dm capacity of the current container
		float newPressure = GetInternalPressure(pressureOption);
		double newMoles = c.GetMolsFromVolume(capacity.value, desiredTemp, newPressure);

		// In case of error, give a warning that the resource will be lost
		double diff = stored.capacity - activeCapacity - stored.available;

		// If the current compound is the same as the new one, preserve the moles the old volume could hold
		if (capacity.name == newRes) diff += newMoles;

		if (diff < 0)
		{
			string text = Localization.Format("Refit 2", Compound.GetResourceText(capacity.name, -diff, false, internalTemperature, true, false));
			GameWindows.ShowDialog(Localization.Get("Confirm"), text, delegate() { ConfirmRefit(); }, null);
		}
		else ConfirmRefit();
	}

	/// <summary>
	/// Try refitting to the new resource and preserve existing contents by converting mols to a new volume and pressure&temperature if needed.
	/// </summary>

	public bool RefitWithoutDumping (string newRes)
	{
		if (capacity.name == newRes) return false;
		FactionOutpost fo = outpost;
		if (fo == null) return false;
		Compound c = Compound.Get(newRes);
		if (c == null) return false;

		if (!CanHold(newRes)) return false;

		// Ensure that we have enough storage space to dump the old resource
		StoredCompound stored = fo.GetResourceEx(capacity.name);
		double current = stored.isValid ? stored.available : 0;
		double storage = stored.isValid ? stored.capacity : 0;

		// The container's current volume in moles
		double currentCapacity = capacity.compound.GetMolsFromVolume(capacity.value, internalTemperature, internalPressure);

		// The available storage space
		double available = storage - currentCapacity;

		// If not enough space is available, abort
		if (available < current) return false;

		if (hasTempVariance)
		{
			// Can this container set up the proper temperature? If not, do not refit this container.
			float desiredTemp = GetTemperatureSetting(c.melting);

			if (desiredTemp == 0f)
			{
				Set("temp", 0f);
				Set("pressure", 1f);
			}
			else if (desiredTemp < 0.5f)
			{
				Set("temp", desiredTemp);
			}
		}
		else if (isPressurized)
		{
			Set("pressure", 1f);
		}

		Set("resource", newRes);
		return true;
	}

	[GameOption(14), Validator("canRefit")]
	protected void Cancel () { mEditing = false; mEditResource = resourceOption; mEditPressure = pressureOption; mEditTemp = temperatureOption; }

	void ConfirmRefit ()
	{
		if (!isGas) mEditPressure = 0f;

		Set("resource", resourceOption);
		Set("pressure", pressureOption);
		Set("temp", temperatureOption);

		mEditing = false;
		SendHUDText(Localization.Format("Refit to X", Localization.Get(resourceOption)), 0f);
	}

	/// <summary>
	/// Whether the container can, in theory, consume power.
	/// </summary>

	public bool isPowered { get { return pressurePowerUsage > 0f || temperaturePowerUsage > 0f; } }

	[NonSerialized] CompoundRecord[] mTempRes;

	/// <summary>
	/// Power requirements for this container at current settings.
	/// </summary>

	public CompoundRecord[] resources
	{
		get
		{
			float val = requiredPower;
			if (val == 0f) return null;
			if (mTempRes == null)
			{
				mTempRes = new CompoundRecord[1];
				mTempRes[0] = new CompoundRecord("Power", -val);
			}
			else mTempRes[0].value = -val;
			return mTempRes;
		}
	}

	/// <summary>
	/// Get the power consumption at current container's settings.
	/// </summary>

	public float requiredPower { get { return GetRequiredPower(activeTemperatureFactor, activePressurizationFactor); } }

	/// <summary>
	/// How much power the container would consume if both its power consumption settings were set to their max.
	/// </summary>

	public float maximumPower
	{
		get
		{
			if (!isPowered) return 0f;
			return temperaturePowerUsage + pressurePowerUsage;
		}
	}

	/// <summary>
	/// How much power the container is being given.
	/// </summary>

	public virtual float power
	{
		get
		{
			if (!isActive) return 0f;
			if (mPower.x == mPower.y) return mPower.x;
			else if (GlowingLights.isNightTime) return mPower.y;
			return mPower.x;
		}
	}

	/// <summary>
	/// Whether the selected resource is a gas at the desired temperature.
	/// </summary>

	protected bool isGas { get { Compound c = Compound.Get(resourceOption); return (c != null && c.GetState(GetDesiredTemperature(temperatureOption)) == Compound.State.Gas); } }

	/// <summary>
	/// Whether the object has pressure consumption and stuff around it.
	/// </summary>

	public bool isPressurized { get { return pressurePowerUsage > 0f && targetPressure > 0f && isGas; } }

	/// <summary>
	/// Whether the object has a temperature variance setup and consumes power because of it.
	/// </summary>

	public bool hasTempVariance { get { return temperaturePowerUsage > 0f && temperatureVariance > 0f; } }

	/// <summary>
	/// Whether the power setting affects pressure or temperature, hence the container in requiring power from its outpost.
	/// </summary>

	[DoNotObfuscate] public bool requiresPower { get { return isPressurized || hasTempVariance; } }

	/// <summary>
	/// Get the currently active internal temperature.
	/// </summary>

	public override float internalTemperature { get { return GetInternalTemperature(activeTemperatureFactor); } }

	/// <summary>
	/// Pressure outside of the container.
	/// </summary>

	public virtual float externalPressure { get { return 1f; } }

	/// <summary>
	/// Get the currently active internal pressure.
	/// </summary>

	public virtual float internalPressure { get { return GetInternalPressure(activePressurizationFactor); } }

	/// <summary>
	/// Get the pressure based on the specified factor.
	/// </summary>

	protected float GetInternalPressure (float factor) { return isPressurized ? Mathf.Lerp(externalPressure, targetPressure, Mathf.Max(mResidualPower, mActivePower) * factor) : externalPressure; }

	/// <summary>
	/// Whether the resource has a name, a density, can be held by this container and the container has its internal parameters set.
	/// </summary>

	public virtual bool isUsable
	{
		get
		{
			return	capacity.isValid &&
					!string.IsNullOrEmpty(capacity.name) &&
					capacity.compound != null &&
					CanHold(capacity.name, true);
		}
	}

	/// <summary>
	/// Get the maximum amount that can be held by the container at its current settings (mols of the current resource).
	/// </summary>

	public double activeCapacity
	{
		get
		{
			if (capacity.name == "Credits") return 0d;
			return (isUsable) ? capacity.compound.GetMolsFromVolume(capacity.value, internalTemperature, internalPressure) : 0d;
		}
	}

	/// <summary>
	/// Append indicated temperature and pressure to the tooltip string.
	/// </summary>

	public override void AppendTooltipText (StringBuilder sb)
	{
		base.AppendTooltipText(sb);

		if (!isUsable || capacity.name == "Credits") return;

		double molCapacity = activeCapacity;

		if (sb.Length != 0) sb.Append("\n");
		GameTools.AppendLocalizedFormat(sb, "capacityStat", Compound.GetResourceText(capacity.name, molCapacity, false, internalTemperature, true, false));

		// Container's power consumption
		if (isPowered)
		{
			sb.Append("\n");
			GameTools.AppendLocalizedFormat(sb, "powerStat", GameTools.HighlightText((power * 100f).ToString("N0") + "%"));
		}

		if (!string.IsNullOrEmpty(capacity.name))
		{
			double amountToBuy = 0f;

			// Available resource needs the outpost
			if (isUsable)
			{
				FactionOutpost fo = outpost;
				if (fo != null)
				{
					StoredCompound stored = fo.GetResourceEx(capacity.name);
					if (stored.capacity > 0 && stored.isValid)
					{
						amountToBuy = stored.available / stored.capacity;
					}
				}
			}

			string text = Compound.GetResourceText(capacity.name, molCapacity * amountToBuy, false, internalTemperature, true, false);
			sb.Append("\n");
			GameTools.AppendLocalizedFormat(sb, "containsStat", text);
		}

		// Display temperature
		if (hasTempVariance)
		{
			sb.Append("\n");
			GameTools.AppendLocalizedFormat(sb, "temperatureStat", GameOptions.GetTemperatureText(internalTemperature, true));
		}

		// Display pressure
		if (isPressurized)
		{
			sb.Append("\n");
			GameTools.AppendLocalizedFormat(sb, "pressureStat", GameTools.HighlightText(pressureText));
		}
	}

	/// <summary>
	/// Amount available as a float percentage 0-1.
	/// </summary>

	public double availablePercent
	{
		get
		{
			double cap = activeCapacity;

			if (cap > 0d && isUsable)
			{
				FactionOutpost fo = outpost;

				if (fo != null && capacity.isValid)
				{
					StoredCompound stored = fo.GetResourceEx(capacity.name);
					if (stored.capacity > 0 && stored.isValid)
					{
						return MathD.Clamp01(stored.available / stored.capacity);
					}
				}
			}
			return 0d;
		}
	}

	/// <summary>
	/// Exact amount available.
	/// </summary>

	public double availableAmount
	{
		get
		{
			double cap = activeCapacity;

			if (cap > 0d && isUsable)
			{
				FactionOutpost fo = outpost;

				if (fo != null && capacity.isValid)
				{
					StoredCompound stored = fo.GetResourceEx(capacity.name);
					if (stored.capacity > 0 && stored.isValid)
					{
						return MathD.Min(stored.capacity, stored.available) * (cap / stored.capacity);
					}
				}
			}
			return 0d;
		}
	}

	/// <summary>
	/// Get the power requirements for pressurizing and temperature, taking into account the object's state while at it.
	/// </summary>

	protected float GetRequiredPower (float tempFactor, float pressureFactor)
	{
		float p = 0f;

		if (temperaturePowerUsage > 0f)
		{
			p = Mathf.Abs(tempFactor * 2f - 1f) * temperaturePowerUsage;
		}

		if (pressurePowerUsage > 0 && pressureFactor > 0 && isGas)
		{
			p += pressureFactor * pressurePowerUsage;
		}
		return p;
	}

	/// <summary>
	/// Get the desired temperature the container should be set to.
	/// </summary>

	protected float GetDesiredTemperature (float tempFactor)
	{
		return isPowered ? base.internalTemperature + Mathf.Lerp(-temperatureVariance, temperatureVariance, tempFactor) : base.internalTemperature;
	}

	/// <summary>
	/// Result should be fed into the temperature option.
	/// </summary>

	public float GetTemperatureSetting (float desiredTemp)
	{
		float mean = base.internalTemperature;
		float lo = mean - temperatureVariance;
		float hi = mean + temperatureVariance;
		return Mathf.InverseLerp(lo, hi, desiredTemp);
	}

	/// <summary>
	/// Get the temperature from the consumed power rather than the actual settings.
	/// </summary>

	protected float GetInternalTemperature (float tempFactor)
	{
		float temp = base.internalTemperature;

		if (isPowered)
		{
			float factor = Mathf.Lerp(-temperatureVariance, temperatureVariance, tempFactor);
			temp += Mathf.Max(mResidualPower, mActivePower) * factor;
			if (temp < 1f) temp = 1f;
		}
		return temp;
	}

	protected override void OnEnable ()
	{
		base.OnEnable();
		list.Add(this);
	}

	protected override void OnDisable ()
	{
		base.OnDisable();
		list.Remove(this);
	}

	/// <summary>
	/// Register for production updates.
	/// </summary>

	public override void OnStart ()
	{
		base.OnStart();
		InvokeRepeating("PeriodicUpdate", UnityEngine.Random.Range(0.5f, 1.5f), 1f);
	}

	/// <summary>
	/// Periodic production update.
	/// </summary>

	protected void PeriodicUpdate ()
	{
		if (isMine)
		{
			// When container is on, residual power should always become 1
			if (mActivePower == 1f && mResidualPower == 1f) return;

			// When everything is off, leave it off
			if (mActivePower == 0f && mResidualPower == 0f) return;

			float residual = mResidualPower;

			// If container is turned off, decrease the residual slower than active power, so that the container remains active for a while
			if (mActivePower == 0f)
			{
				residual = Mathf.Clamp01(mResidualPower - 0.01f);
			}
			else
			{
				residual = Mathf.Clamp01(mResidualPower + mActivePower * 0.1f);
			}

			if (residual != mResidualPower)
			{
				mResidualPower = residual;
				tno.Send("SetRpw", Target.OthersSaved, mResidualPower);
			}
		}
	}

	[RFC] protected void SetRpw (float val) { mResidualPower = val; }

	/// <summary>
	/// Unload all of this container's contents back into the environment.
	/// </summary>

	[ContextMenu("Unload all")]
	public void UnloadAll ()
	{
		if (capacity.compound.isTangible)
		{
			double available = availableAmount;
			if (available == 0d) return;
			double dist;
			Vector3D pos = FloatingOrigin.positionOffset + trans.position;
			FactionOutpost fo = FactionOutpost.Find(pos, out dist);

			if (fo != null)
			{
				fo.AdjustResource(capacity.name, -available);
				fo.AdjustEnvironment(capacity.name, available, true, capacity.compound);
			}
			else
			{
				outpost.AdjustResource(capacity.name, -available);
				ResourceNode.Create(pos.x, pos.z, capacity.name, available, 0.1f, 0f);
			}
		}
	}

	/// <summary>
	/// Update the text displaying the amount of resource.
	/// </summary>

	[DoNotObfuscate]
	protected virtual void SetAvailableText (GameOption opt)
	{
		if (capacity.isValid && capacity.compound != null)
		{
			Transform t = opt.uiComponent.transform.Find("Text");
			if (t == null) return;
			UILabel lbl = t.GetComponent<UILabel>();
			if (lbl == null) return;

			FactionOutpost fo = outpost;
			if (fo == null) return;

			if (capacity.name == "Power")
			{
				string symbol = Compound.GetResourceSymbol(capacity.name, 293.15);
				if (string.IsNullOrEmpty(symbol)) lbl.text = Compound.PowerToString(availableAmount);
				else lbl.text = symbol + " " + Compound.PowerToString(availableAmount);
			}
			else
			{
				string symbol = Compound.GetResourceSymbol(capacity.name, internalTemperature);
				if (string.IsNullOrEmpty(symbol)) lbl.text = Compound.MolesToString(availableAmount);
				else lbl.text = symbol + " " + Compound.MolesToString(availableAmount);
			}
		}
	}

	/// <summary>
	/// Update the text displaying the required amount of power.
	/// </summary>

	[DoNotObfuscate]
	protected virtual void SetPowerText (GameOption opt)
	{
		if (capacity.isValid)
		{
			Transform t = opt.uiComponent.transform.Find("Text");
			if (t == null) return;
			UILabel lbl = t.GetComponent<UILabel>();
			if (lbl == null) return;
			lbl.text = Compound.GetPowerText(-GetRequiredPower(temperatureOption, pressureOption));
		}
	}

	/// <summary>
	/// Find the closest outpost this outpost should interact with.
	/// </summary>

	public FactionOutpost FindClosestOutpost (GameFaction.Reaction reaction)
	{
		double dist;
		FactionOutpost fo = FactionOutpost.Find(FloatingOrigin.positionOffset + trans.position, out dist);
		if (fo == null || fo.GetReaction(faction) != reaction) return null;
		return fo;
	}

	[DoNotObfuscate] protected bool canAdjustTemp { get { return isInteractable && temperatureVariance > 0f; } }
	[DoNotObfuscate] protected bool canAdjustPressure { get { return isInteractable && isGas; } }

	/// <summary>
	/// Can the current outpost hold the specified resource?
	/// </summary>

	[DoNotObfuscate] public bool CanHold (string resName) { return CanHold(resName, true); }
	[DoNotObfuscate] public bool CanHold (string resName, bool allowCurrent)
	{
		if (allowCurrent && capacity.isValid && capacity.name == resName) return true;
		if (outpost == null) return false;
		Compound c = Compound.Get(resName);

		// Check the given container
		if (!capacity.isValid || c == null) return false;
		if (!c.isTangible) return (capacity.compound == c);

		ControllableEntity pl = ControllableEntity.mine;
		Inventory inv = (pl != null) ? pl.inventory : null;

		if (!string.IsNullOrEmpty(c.tech) && !isNPCFaction)
		{
			GameFaction fc = faction;
			if (fc == null || !fc.HasTech(c.tech))
			{
				if (!outpost.CanHold(resName))
				{
					if (inv == null || inv.TestAdjustResource(resName, -1d) == 0d) return false;
				}
			}
		}
		return CanStore(c, GetDesiredTemperature(temperatureOption), true) || CanStore(c, meanExternalTemperature, false);
	}

	bool CanStoreCurrent (float temp, bool allowLiquidGases = false) { return capacity.isValid && CanStore(capacity.compound, temp, allowLiquidGases); }

	bool CanStore (Compound compound, float temp, bool allowLiquidGases = false)
	{
		if (canStoreRadioactive != compound.isRadioactive) return false;
		Compound.State state = compound.GetState(temp);
		if (state == Compound.State.Solid) return canStoreSolids;
		if (state == Compound.State.Liquid) return (canStoreLiquids || (allowLiquidGases && canStoreGases));
		if (state == Compound.State.Gas) return canStoreGases;
		return true;
	}

	protected string pressureText
	{
		get
		{
			float pressure = GetInternalPressure(pressureOption);
			return Localization.Format("pressureBar", pressure.ToString((pressure < 1f) ? "N2" : "N1"));
		}
	}

	[DoNotObfuscate]
	protected virtual void SetTemp (GameOption opt)
	{
		Transform t = opt.uiComponent.transform.Find("Text");
		if (t == null) return;
		UILabel lbl = t.GetComponent<UILabel>();

		if (lbl != null)
		{
			float ext = meanExternalTemperature;
			float temp = GetDesiredTemperature(temperatureOption);
			string intText = GameOptions.GetTemperatureText(temp);

			if (CanStoreCurrent(temp, true) || CanStoreCurrent(ext, false))
			{
				lbl.text = intText;
			}
			else
			{
				lbl.text = "[c][FF0000]!  " + intText + "  !";
			}
		}
	}

	[DoNotObfuscate]
	protected string tempTooltip
	{
		get
		{
			if (!capacity.isValid || capacity.compound == null || !capacity.compound.isTangible) return null;

			float extTemp = meanExternalTemperature;
			float intTemp = GetDesiredTemperature(activeTemperatureFactor);
			bool canExt = CanStoreCurrent(extTemp, false);
			bool canInt = CanStoreCurrent(intTemp, true);

			float pre = Mathf.Lerp(externalPressure, targetPressure, activePressurizationFactor);
			Compound.State extState = capacity.compound.GetState(extTemp);
			Compound.State intState = capacity.compound.GetState(intTemp);
			double extDen = capacity.compound.GetDensity(extTemp, pre);
			double intDen = capacity.compound.GetDensity(intTemp, pre);

			string str = Localization.Format((extState == Compound.State.Gas) ? "tempToolInfoB" : "tempToolInfoA",
				GameTools.HighlightText(GameOptions.GetTemperatureText(extTemp)),
				capacity.localizedName, GameTools.HighlightText(GetLocKey(extState), canExt ? "00cc00" : "ee5500"),
				GameTools.HighlightText(extDen.ToString(extDen < 1 ? "N3" : (extDen < 10 ? "N1" : "N0"))),
				GameTools.HighlightText(pre.ToString("N1"))
			);

			str += "\n\n" + Localization.Format((intState == Compound.State.Gas) ? "tempToolInfoB" : "tempToolInfoA",
				GameTools.HighlightText(GameOptions.GetTemperatureText(intTemp)),
				capacity.localizedName, GameTools.HighlightText(GetLocKey(intState), canInt ? "00cc00" : "ee5500"),
				GameTools.HighlightText(intDen.ToString(intDen < 1 ? "N3" : (intDen < 10 ? "N1" : "N0"))),
				GameTools.HighlightText(pre.ToString("N1"))
			);
			return str;
		}
	}

	string GetLocKey (Compound.State state)
	{
		switch (state)
		{
			case Compound.State.Gas: return Localization.Get("tempToolG");
			case Compound.State.Liquid: return Localization.Get("tempToolL");
		}
		return Localization.Get("tempToolS");
	}

	[DoNotObfuscate]
	protected virtual void SetPressure (GameOption opt)
	{
		Transform t = opt.uiComponent.transform.Find("Text");
		if (t == null) return;
		UILabel lbl = t.GetComponent<UILabel>();
		if (lbl != null) lbl.text = pressureText;
	}

	protected override void OnSetData (DataNode data)
	{
		base.OnSetData(data);
		if (data != null && capacity.isValid)
		{
			if (capacity.isValid) capacity.SetName(data.GetChild<string>("resource", capacity.name));
			mActiveTemp = data.GetChild<float>("temp", mActiveTemp);
			mActivePressure = data.GetChild<float>("pressure", mActivePressure);
		}
	}

	[OnUpdate("SetPowerText"), GameOption(3, true), Validator("requiresPower")]
	[Clamp(0f, 1f)]
	protected float powerUsageOption { get { return GetRequiredPower(temperatureOption, pressureOption) / maximumPower; } }

	[DoNotObfuscate]
	protected bool showCapacity { get { return capacity.name != "Credits"; } }

	[GameOption(4, true), Validator("showCapacity")]
	[Clamp(0f, 1f)]
	protected string capacityGameOption
	{
		get
		{
			float temp = GetDesiredTemperature(temperatureOption);
			float pressure = GetInternalPressure(pressureOption);
			double amount = (capacity.isValid && capacity.compound != null) ? capacity.compound.GetMolsFromVolume(capacity.value, temp, pressure) : 0d;
			FactionOutpost o = outpost;
			StoredCompound c = (o != null) ? o.GetResourceEx(capacity.name) : default(StoredCompound);
			double storage = c.isValid ? MathD.Max(1, c.capacity) : 0d;
			string p = (storage != 0) ? " (" + (MathD.Clamp01(amount / storage) * 100d).ToString("N0") + "%)" : string.Empty;
			string symbol = Compound.GetResourceSymbol(capacity.name, temp);
			if (string.IsNullOrEmpty(symbol)) return Compound.GetAmountText(capacity.name, amount, false, 293.15, false) + p;
			return symbol + " " + Compound.GetAmountText(capacity.name, amount, false, 293.15, false) + p;
		}
	}

	[OnUpdate("SetAvailableText"), GameOption(5, true), Validator("showCapacity")]
	[Clamp(0f, 1f)]
	protected float containsGameOption { get { return (float)availablePercent; } }

	[GameTooltip("useAsHMInfo", true), DoNotObfuscate, GameOption(6, true), Validator("showUseAsHM")]
	protected bool useAsHM
	{
		get
		{
			FactionOutpost o = outpost;
			return o != null && o.IsUsingAsHardMetal(capacity.name);
		}
		set
		{
			FactionOutpost o = outpost;
			if (o != null) o.UseAsHardMetal(capacity.name, !o.IsUsingAsHardMetal(capacity.name));
		}
	}

	[DoNotObfuscate]
	protected bool showUseAsHM { get { return isInteractable && outpost != null && capacity.compound.isTangible && !canRefit && showCapacity && capacity.name != "Metal" && capacity.compound.isHardMetal; } }

	[GameTooltip("autoDumpInfo", true), DoNotObfuscate, GameOption(6, true), Validator("canAutoDump")]
	protected bool autoDump
	{
		get
		{
			FactionOutpost o = outpost;
			return o != null && o.IsAutoDumping(capacity.name);
		}
		set
		{
			FactionOutpost o = outpost;
			if (o != null) o.AutoDump(capacity.name, !o.IsAutoDumping(capacity.name));
		}
	}

	[DoNotObfuscate]
	protected bool canAutoDump { get { return isInteractable && outpost != null && capacity.compound.isTangible && !canRefit && showCapacity; } }

	[DoNotObfuscate]
	protected bool canTake
	{
		get
		{
			if (!isInteractable || !capacity.compound.isTangible || canRefit) return false;
			ControllableEntity entity = ControllableEntity.controlled;
			if (entity == null) return false;
			FactionOutpost fo = outpost;
			if (fo == null || fo.faction == null || fo.faction != GameFaction.mine) return false;
			return true;
		}
	}

	protected double GetAmountToTakeDM (FactionOutpost outpost, Inventory inv, double dm)
	{
		if (inv == null) return 0d;
		double available = outpost.GetAvailableResource(capacity.name);
		if (available == 0) return 0d;
		if (capacity.name == "Credits") return MathD.Min(1d, available);
		double mols = capacity.compound.GetMolsFromVolume(dm, inv.internalTemperature, inv.pressure);
		return MathD.Min(mols, available * inv.TestAdjustResource(capacity.name, available));
	}

	protected double GetAmountToTake (FactionOutpost outpost, Inventory inv, double mols)
	{
		if (inv == null) return 0d;
		double available = outpost.GetAvailableResource(capacity.name);
		if (available == 0) return 0d;
		return MathD.Min(mols, available * inv.TestAdjustResource(capacity.name, available));
	}

	[GameOption(10, true), DoNotObfuscate, Validator("canTake")]
	protected int takeAmount = 1000;

	[Validator("canTake"), DoNotObfuscate, GameOption(11), ReadOnly("hasSomethingToTake", true)]
	protected void Take ()
	{
		ControllableEntity entity = ControllableEntity.controlled;
		if (entity == null) return;

		if (takeAmount > 0)
		{
			double mols = GetAmountToTake(outpost, entity.inventory, takeAmount);

			if (mols == 0)
			{
				GameAudio.PlayError();
			}
			else if (isMine)
			{
				RequestTake(entity.uid, takeAmount);
			}
			else
			{
				tno.Send("RequestTake", ownerID, entity.uid, takeAmount);
			}
		}
		else GameAudio.PlayError();
	}

	[DoNotObfuscate] protected bool hasSomethingToTake
	{
		get { return takeAmount > 0 && outpost.GetAvailableResource(capacity.name) > 0; }
	}

	[RFC]
	protected void RequestTake (ulong vehicleID, double mol)
	{
		ControllableEntity entity = ControllableEntity.Find(vehicleID);
		if (entity == null) return;
		FactionOutpost o = outpost;
		if (o == null) return;

		mol = GetAmountToTake(o, entity.inventory, mol);
		if (mol == 0) return;

		o.AdjustResource(capacity.name, -mol, true, true);
		entity.AdjustResource(capacity.name, mol);
		OnTake(vehicleID, mol);
		tno.Send("OnTake", Target.Others, vehicleID, mol);
	}

	[RFC]
	protected void OnTake (ulong vehicleID, double mols)
	{
		ControllableEntity entity = ControllableEntity.Find(vehicleID);

		if (entity != null && mols > 0d)
		{
			entity.AddHUDText("+" + Compound.GetResourceText(capacity.name, mols, false, entity.internalTemperature, true, false), 0f);
			entity.PlaySound(GameAudio.instance.craft, 1f);
		}
	}

	[DoNotObfuscate]
	protected bool canSteal
	{
		get
		{
			// Only available in story mode
			if (WorldGenerator.instanceID != 0) return false;
			if (!capacity.compound.isTangible || canTake) return false;
			if (mStealing == null && mNextTheft < Time.time && isCloseToPlayer && reactionToPlayer != GameFaction.Reaction.Friendly)
			{
				FactionOutpost fo = outpost;
				if (fo == null) return false;
				ControllableEntity ce = ControllableEntity.controlled;
				if (ce == null || ce.trans.position.y < -1f || !fo.CanEnterCombat(ce)) return false;
				return (GetAmountToTakeDM(fo, ce.inventory, 100d) > 0d);
			}
			return false;
		}
	}

	[DoNotObfuscate]
	protected bool canStopStealing { get { return mStealing != null; } }

	[NonSerialized] static protected ControllableEntity mStealing = null;

	[DoNotObfuscate, GameOption(10), Validator("canSteal")]
	protected void Steal ()
	{
		if (!mStealing)
		{
			mNextTheft = Time.time + 2f;
			mStealing = ControllableEntity.controlled;
			mStealingContainer = this;
			StartCoroutine("StealingCoroutine");
		}
	}

	[DoNotObfuscate, GameOption(10), Validator("canStopStealing")]
	protected void StopStealing ()
	{
		if (mStealingContainer) mStealingContainer.StopCoroutine("StealingCoroutine");
		mStealingContainer = null;
		mStealing = null;
	}

	[NonSerialized] static ContainerObject mStealingContainer = null;
	[NonSerialized] static protected float mNextTheft = 0f;

	IEnumerator StealingCoroutine ()
	{
		for (;;)
		{
			if (mStealing == null || !mStealing.isActive) break;

			if (!IsCloseTo(mStealing, 13f))
			{
				mStealing.AddHUDText("Too far", 0f, true);
				break;
			}

			Vehicle cv = mStealing as Vehicle;

			if (cv != null)
			{
				if (cv.input.sqrMagnitude > 0.01f)
				{
					mStealing.AddHUDText("Interrupted", 0f, true);
					break;
				}
			}

			if (isMine)
			{
				RequestSteal(mStealing.uid);
			}
			else
			{
				tno.Send("RequestSteal", ownerID, mStealing.uid);
			}

			yield return new WaitForSeconds(1f);
		}

		mStealingContainer = null;
		mStealing = null;
	}

	[RFC]
	protected void RequestSteal (ulong vehicleID)
	{
		ControllableEntity entity = ControllableEntity.Find(vehicleID);
		if (entity == null) return;
		Inventory inv = entity.inventory;
		if (inv == null) return;

		double amount = 0d;
		TNet.Player pl = entity.mainPlayer;

		if (IsCloseTo(entity, 25f))
		{
			FactionOutpost fo = outpost;

			if (fo == null)
			{
				if (pl != null) entity.SendHUDText("Interrupted", 0f, true, pl);
			}
			else
			{
				if (fo.GetAvailableResource(capacity.name) == 0d)
				{
					if (pl != null) entity.SendHUDText("containerEmpty", 0f, true, pl);
				}
				else
				{
					amount = GetAmountToTakeDM(fo, inv, 100d);
					if (amount == 0d && pl != null) entity.SendHUDText("Mining2", 0f, true, pl);
				}

				if (amount > 0d)
				{
					fo.Set("stolen", TNManager.serverTime / 1000L);
					fo.AdjustResource(capacity.name, -amount, true, true);
					inv.AdjustResource(capacity.name, amount, true);
				}
			}
		}
		else if (pl != null) entity.SendHUDText("Too far", 0f, true, pl);

		OnSteal(vehicleID, amount);
		tno.Send("OnSteal", Target.Others, vehicleID, amount);
	}

	[RFC]
	protected void OnSteal (ulong vehicleID, double mols)
	{
		ControllableEntity entity = ControllableEntity.Find(vehicleID);
		if (entity == null) return;

		if (mols > 0d)
		{
			entity.AddHUDText("+" + Compound.GetResourceText(capacity.name, mols, false, entity.internalTemperature, true, false), 0f);
			entity.PlaySound(GameAudio.instance.craft, 1f);
			if (entity.isMine && outpost != null) GameFaction.MakeHostile(outpost.faction, entity);
		}
		else if (entity.isControlledByMe) StopStealing();
	}

	[DoNotObfuscate, GameOption(1000), Validator("isCreativeMode")]
	protected void FillUp ()
	{
		if (outpost != null)
		{
			TNManager.client.Validate("creative", true);
			StoredCompound stored = outpost.GetResourceEx(capacity.name);
			if (stored.isValid) outpost.AdjustResource(capacity.name, stored.capacity - stored.available);
		}
	}

	[DoNotObfuscate]
	protected bool isCreativeMode { get { return GameOptions.creativeMode; } }
}
