using UnityEngine;
using TNet;

/// <summary>
/// Allows the player to toggle between ammo types.
/// </summary>

public class RailgunAmmoSelection : MonoBehaviour
{
	public const string nodeName = "railgunAmmo";

	[TNet.DoNotObfuscate]
	public enum Choices
	{
		Fe = 0,
		DU,
		W,
		OsIr,
	}

	ControllableEntity mVehicle;
	VehicleWeaponTurret mTurret;
	bool mStarted = false;
	Vector2 mBaseDamage;
	Choices mChoice = Choices.W;

	[TNet.GameOption]
	[TNet.Validator("isInteractable"), TNet.ReadOnly("canChooseAmmo", true)]
	protected Choices railgunAmmunition
	{
		get
		{
			return mChoice;
		}
		set
		{
			if (mChoice != value)
			{
				mChoice = value;
				if (mVehicle != null) mVehicle.Set(nodeName, value);
			}
		}
	}

	[TNet.DoNotObfuscate]
	protected bool isInteractable { get { return mVehicle != null && mVehicle.isInteractable; } }

	[TNet.DoNotObfuscate]
	protected bool canChooseAmmo { get { return mVehicle != null && mVehicle.isControlledByMe; } }

	/// <summary>
	/// Cache the vehicle and the part.
	/// </summary>

	void Awake () { Invoke("Init", 0.001f); }

	/// <summary>
	/// Start listening again when re-enabled.
	/// </summary>

	void OnEnable ()
	{
		// Only after the first Init, so the first enable does not subscribe twice.
		if (mStarted) Init();
	}

	/// <summary>
	/// Start listening for data changes.
	/// </summary>

	void Init()
	{
		mStarted = true;
		mTurret = GetComponent<VehicleWeaponTurret>();
		mVehicle = GetComponentInParent<ControllableEntity>();

		if (mVehicle != null)
		{
			mVehicle.onDataChanged += OnDataChanged;
			OnDataChanged();
		}
	}

	/// <summary>
	/// Unsubscribe.
	/// </summary>

	void OnDisable ()
	{
		if (mVehicle)
		{
			mVehicle.onDataChanged -= OnDataChanged;
			mVehicle = null;
		}
		mTurret = null;
	}

	/// <summary>
	/// Update the chosen ammunition based on the vehicle's data node.
	/// </summary>

	void OnDataChanged()
	{
		// Keeps the current choice when the vehicle's data has no railgunAmmo entry.
		mChoice = mVehicle.Get<Choices>(nodeName, mChoice);

		if (mTurret != null)
		{
			for (int i = 0, imax = mTurret.resources.Length; i < imax; ++i)
			{
				var ele = mTurret.resources[i];

				if (ele.name == "Fe" || ele.name == "W" || ele.name == "DU" || ele.name == "OsIr")
				{
					// The base damage is taken once, from the first swap, so later choices scale
					// the original damage rather than one already scaled.
					if (mBaseDamage.x == 0f && mBaseDamage.y == 0f)
						mBaseDamage = mTurret.damage;

					ele.SetName(mChoice.ToString());
					mTurret.resources[i] = ele;

					Compound compound = ele.compound;

					if (compound != null)
						mTurret.damage = mBaseDamage * (float)(compound.density.x / 19.25);

					// Only the first matching ammo resource is replaced.
					break;
				}
			}
		}
	}
}
