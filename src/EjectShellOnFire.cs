using UnityEngine;

/// <summary>
/// Eject a shell (settings for the specific turret define the model used) on every
/// shot, going from all barrels, or round-robin if an equal amount of barrels doesn't exist.
/// </summary>

[RequireComponent(typeof(VehicleTurret))]
public class EjectShellOnFire : MonoBehaviour
{
	public GameObject prefab;
	public Transform[] points;

	public Vector3 force = Vector3.zero;
	public Vector3 torque = Vector3.zero;

	public float fadeTime = 5f;
	public float fadeDelay = 5f;

	/// <summary>
	/// GetComponent pulls the weapon turret subtype, while only the base turret is required. A
	/// non-weapon turret would make the next line throw.
	/// </summary>
	VehicleWeaponTurret mTurret;
	int mIndex = 0;

	void Awake ()
	{
		mTurret = GetComponent<VehicleWeaponTurret>();
		mTurret.onFire += OnFire;
	}

	/// <summary>
	/// Update the ejector's position and shoot out the shell.
	/// </summary>

	void OnFire (Weapon w)
	{
		if (prefab == null) return;
		if (points == null) return;
		int size = points.Length;
		if (size == 0) return;

		Transform point;

		// With one point per barrel, each shell leaves from the barrel that fired. Otherwise the
		// points are used in turn.
		if (mTurret.barrelCount == size)
		{
			point = points[mTurret.barrelIndex];
		}
		else
		{
			point = points[mIndex++];
			if (mIndex >= size) mIndex = 0;
		}

		GameObject go = DynamicRoot.Create(prefab, point.position, point.rotation);
		go.DissolveOut(fadeTime * Random.Range(0.8f, 1.2f), fadeDelay * Random.Range(0.8f, 1.2f), true);

		Rigidbody rb = go.GetComponent<Rigidbody>();

		if (rb != null)
		{
			// Force is jittered by up to 25% of its own magnitude and scaled by mass, so it works
			// like a velocity change whatever the shell weighs.
			rb.AddRelativeForce((force + Random.insideUnitSphere * (force.magnitude * 0.25f)) * rb.mass);
			rb.AddRelativeTorque(torque + Random.insideUnitSphere * (torque.magnitude * 0.25f));
		}
		else Debug.LogError(prefab.name + " has no rigidbody", prefab);
	}
}
