/*
 * Keeps the missile path choice in the parent ControllableEntity's data under nodeName and copies
 * it onto the sibling turret's shortestPath flag. Awake schedules Init, which sets mStarted and
 * runs OnEnable. OnEnable then finds both components, subscribes OnDataChanged to the vehicle's
 * data changes and applies the current value once; OnDisable unsubscribes.
 */
using UnityEngine;
using TNet;

/// <summary>
/// Allows players to change weapon ballistic path.
/// </summary>

public class BallisticPathSelection : MonoBehaviour
{
	public const string nodeName = "missilePath";
	ControllableEntity mVehicle;
	VehicleWeaponTurret mTurret;
	bool mStarted = false;

	[DoNotObfuscate]
	public enum PathType { Shortest, Vertical }

	[GameOption(null, 0, true, null)]
	[Validator("isInteractable")]
	[ReadOnly("canChoosePath", true)]
	protected PathType pathOption
	{
		get
		{
			return (mVehicle != null) ? mVehicle.Get(nodeName, PathType.Shortest) : PathType.Shortest;
		}
		set
		{
			if (mVehicle != null) mVehicle.Set(nodeName, value);
		}
	}

	[DoNotObfuscate]
	protected bool isInteractable { get { return (mVehicle != null && mVehicle.isInteractable); } }

	[DoNotObfuscate]
	protected bool canChoosePath { get { return (mVehicle != null && mVehicle.isControlledByMe); } }

	void Init ()
	{
		mStarted = true;
		OnEnable();
	}

	/// <summary>
	/// The first OnEnable runs before Init has set mStarted, so it skips the component lookup and
	/// subscription.
	/// </summary>
	void Awake() { Invoke("Init", 0.001f); }

	void OnEnable ()
	{
		if (mStarted)
		{
			mTurret = GetComponent<VehicleWeaponTurret>();
			mVehicle = GetComponentInParent<ControllableEntity>();

			if (mVehicle != null)
			{
				mVehicle.onDataChanged += OnDataChanged;
				OnDataChanged();
			}
		}
	}

	void OnDisable ()
	{
		if (mVehicle)
		{
			mVehicle.onDataChanged -= OnDataChanged;
			mVehicle = null;
		}
		mTurret = null;
	}

	void OnDataChanged ()
	{
		// Vertical sets shortestPath false.
		if (mTurret != null) mTurret.shortestPath = (pathOption == PathType.Shortest) ? true : false;
	}
}
