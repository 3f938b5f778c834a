/*
 * Spawns thruster prefabs at each point, registers the integrated emitters, and records each
 * thruster's local position, direction and Mask of the moves it serves. Set turns a desired local
 * direction plus pitch, yaw and roll into emission per thruster and a target volume. OnUpdate,
 * hooked to the parent Vehicle's onUpdate, eases the audio volume toward that target. TurnOff
 * zeroes every emission and the target volume.
 */
using UnityEngine;
using TNet;

/// <summary>
/// Keeps track of thrusters to display when RCS is active.
/// </summary>

[DisallowMultipleComponent]
public class RCSVisualizer : MonoBehaviour
{
	[Tooltip("RCS thruster prefab")]
	public GameObject prefab;

	[Tooltip("List of all the transform points where thrusters should be positioned")]
	public Transform[] points;

	[Tooltip("Integrated emitters")]
	public ThrusterEmitter[] emitters;

	[Tooltip("Optional list of transform overrides for the emitters in case the emitters are not exactly where they should be")]
	public Transform[] emitterPoints;

	[Tooltip("Audio source to play when a thruster is active")]
	public AudioSource audioSource;

	[Tooltip("How far along the plane the thrusters need to be in order to be used for turning. Suggested value is 25% of the vehicle's dimensions.")]
	public float turnThreshold = 1f;

	[Tooltip("Thruster alpha threshold that must be passed before the particles activate")]
	public float threshold = 0.25f;

	/// <summary>
	/// These four lists run in parallel: Add appends to all of them, so index i describes one
	/// thruster, and Set reads mEmitters and mMask by that same index.
	/// </summary>
	List<Vector3> mPositions = new List<Vector3>();
	List<Vector3> mDirections = new List<Vector3>();
	List<ThrusterEmitter> mEmitters = new List<ThrusterEmitter>();
	List<Mask> mMask = new List<Mask>();
	float mVolume = 0f;
	float mTargetVolume = 0f;
	float mBaseVolume = 0f;

	/// <summary>
	/// Each field is -1, 0 or 1. x, y and z give the sign of the desiredDir component the thruster
	/// answers: one facing -X gets x = 1, since it pushes +X. pitch, yaw and roll give the sign of
	/// the turn it helps.
	/// </summary>
	struct Mask
	{
		public float x;
		public float y;
		public float z;
		public float pitch, yaw, roll;
	}

	/// <summary>
	/// Spawn all thrusters as necessary.
	/// </summary>

	void Start ()
	{
		Transform myTrans = transform;
		// Captured once so every thruster is stored in this object's local space. Passing it by
		// ref avoids copying the matrix struct.
		Matrix4x4 worldToLocal = myTrans.worldToLocalMatrix;
		
		if (prefab != null)
		{
			if (points != null)
			{
				foreach (Transform pt in points)
				{
					GameObject go = Instantiate(prefab, pt) as GameObject;
					ThrusterEmitter em = go.GetComponent<ThrusterEmitter>();

					if (em == null)
					{
						Debug.LogError("ThrusterEmitter is missing", prefab);
						// Stopping at the first prefab without an emitter also skips the
						// integrated emitters, the audio setup and the Vehicle hook below.
						enabled = false;
						return;
					}

					Transform t = go.transform;
					// Resetting the local transform places the thruster exactly on pt, firing
					// along pt.forward, which Add then reads.
					t.localPosition = Vector3.zero;
					t.localRotation = Quaternion.identity;
					t.localScale = Vector3.one;
					Add(t, em, ref worldToLocal);
				}
			}
		}

		if (emitters != null)
		{
			for (int i = 0, imax = emitters.Length; i < imax; ++i)
			{
				ThrusterEmitter em = emitters[i];
				// When emitterPoints is shorter than emitters, the emitter's own transform is
				// used.
				Transform t = (i < emitterPoints.Length) ? emitterPoints[i] : em.transform;
				Add(t, em, ref worldToLocal);
			}
		}

		if (audioSource != null)
		{
			// The inspector volume becomes the ceiling. The source is then silenced so OnUpdate
			// fades in from zero.
			mBaseVolume = audioSource.volume;
			audioSource.Stop();
			audioSource.volume = 0f;
		}

		var v = GetComponentInParent<Vehicle>();
		// Without a parent Vehicle, OnUpdate never runs and the audio stays silent.
		if (v != null) v.onUpdate += OnUpdate;
	}

	/// <summary>
	/// Add a new emitter for the specified transform.
	/// </summary>

	void Add (Transform trans, ThrusterEmitter em, ref Matrix4x4 worldToLocal)
	{
		Vector3 pos = worldToLocal.MultiplyPoint3x4(trans.position);
		// Normalizing makes the dot products below cosines, so 0.7 selects directions within about
		// 45 degrees of an axis.
		Vector3 dir = worldToLocal.MultiplyVector(trans.forward).normalized;
		mPositions.Add(pos);
		mDirections.Add(dir);
		mEmitters.Add(em);
		em.emission = 0f;

		// When turning, thrusters that are closer will be used instead
		Mask msk = new Mask();

		float dirX = Vector3.Dot(Vector3.right, dir);
		float dirY = Vector3.Dot(Vector3.up, dir);
		float dirZ = Vector3.Dot(Vector3.forward, dir);

		// For example, a thruster facing -X at local z = 2 with turnThreshold 1 gets x = 1 and yaw
		// = 1.
		if (dirX < -0.7f)
		{
			msk.x = 1;

			if (pos.z > turnThreshold) msk.yaw = 1;
			else if (pos.z < -turnThreshold) msk.yaw = -1;
		}
		else if (dirX > 0.7f)
		{
			msk.x = -1;

			if (pos.z > turnThreshold) msk.yaw = -1;
			else if (pos.z < -turnThreshold) msk.yaw = 1;
		}

		if (dirY < -0.7f)
		{
			msk.y = 1;

			if (pos.y > turnThreshold) msk.roll = 1;
			else if (pos.y < -turnThreshold) msk.roll = -1;

			// When both apply, this x-based roll overwrites the y-based roll above.
			if (pos.x > turnThreshold) msk.roll = 1;
			else if (pos.x < -turnThreshold) msk.roll = -1;

			if (pos.z > turnThreshold) msk.pitch = -1;
			else if (pos.z < -turnThreshold) msk.pitch = 1;
		}
		else if (dirY > 0.7f)
		{
			msk.y = -1;

			if (pos.y > turnThreshold) msk.roll = -1;
			else if (pos.y < -turnThreshold) msk.roll = 1;

			if (pos.x > turnThreshold) msk.roll = -1;
			else if (pos.x < -turnThreshold) msk.roll = 1;

			if (pos.z > turnThreshold) msk.pitch = 1;
			else if (pos.z < -turnThreshold) msk.pitch = -1;
		}

		if (dirZ < -0.7f)
		{
			msk.z = 1;

			if (pos.x > turnThreshold) msk.yaw = 1;
			else if (pos.x < -turnThreshold) msk.yaw = -1;
		}
		else if (dirZ > 0.7f)
		{
			msk.z = -1;

			if (pos.x > turnThreshold) msk.yaw = -1;
			else if (pos.x < -turnThreshold) msk.yaw = 1;
		}

		mMask.Add(msk);
	}

	/// <summary>
	/// Adjust the thrusters emitting call to match the force behind them.
	/// </summary>

	public void Set (Vector3 desiredDir, float pitch, float yaw, float roll)
	{
		// Rebuilt on every call as the largest strength among the firing thrusters.
		mTargetVolume = 0f;

		for (int i = 0; i < mEmitters.size; ++i)
		{
			ThrusterEmitter em = mEmitters.buffer[i];
			Mask msk = mMask.buffer[i];
			em.emission = 0f;

			// When turning, thrusters that are closer will be used instead
			if (msk.x == -1 && desiredDir.x < 0)
			{
				// A side thruster with a yaw role does no lateral duty while yaw is negative. The
				// mirrored check below does the same for positive yaw.
				if (yaw >= 0 || msk.yaw == 0f)
					em.emission = Mathf.Max(em.emission, -desiredDir.x);
			}

			if (msk.x == 1 && desiredDir.x > 0)
			{
				if (yaw <= 0 || msk.yaw == 0f)
					em.emission = Mathf.Max(em.emission, desiredDir.x);
			}

			if (msk.y == -1 && desiredDir.y < 0)
				em.emission = Mathf.Max(em.emission, -desiredDir.y);

			if (msk.y == 1 && desiredDir.y > 0)
				em.emission = Mathf.Max(em.emission, desiredDir.y);

			if (msk.z == -1 && desiredDir.z < 0)
				em.emission = Mathf.Max(em.emission, -desiredDir.z);

			if (msk.z == 1 && desiredDir.z > 0)
				em.emission = Mathf.Max(em.emission, desiredDir.z);

			if (msk.yaw == -1 && yaw < 0) em.emission = Mathf.Max(em.emission, -yaw);
			if (msk.yaw == 1 && yaw > 0) em.emission = Mathf.Max(em.emission, yaw);
			if (msk.pitch == -1 && pitch < 0) em.emission = Mathf.Max(em.emission, -pitch);
			if (msk.pitch == 1 && pitch > 0) em.emission = Mathf.Max(em.emission, pitch);
			if (msk.roll == -1 && roll < 0) em.emission = Mathf.Max(em.emission, -roll);
			if (msk.roll == 1 && roll > 0) em.emission = Mathf.Max(em.emission, roll);

			// Values that pass the threshold are remapped into 0.5 to 1. For example, 0.625 gives
			// InverseLerp(0.25, 1, 0.625) = 0.5, so the strength is 0.75. If threshold is below
			// 0.25, passing values under 0.25 clamp to 0.5.
			if (em.emission < threshold)
			{
				em.emission = 0f;
			}
			else
			{
				float strength = 0.5f + 0.5f * Mathf.InverseLerp(0.25f, 1f, em.emission);
				em.emission = strength;
				if (mTargetVolume < strength) mTargetVolume = strength;
			}
		}
	}

	/// <summary>
	/// Update the sound's volume.
	/// </summary>

	void OnUpdate ()
	{
		if (audioSource != null)
		{
			float target = mTargetVolume * mBaseVolume * NGUITools.soundVolume;
			// Volume changes by at most 10 per second, so a fade from 0 to 1 takes 0.1 s. Play
			// starts only once volume is above zero.
			mVolume = Mathf.MoveTowards(mVolume, target, Time.deltaTime * 10f);
			audioSource.volume = mVolume;
			if (mVolume > 0f && !audioSource.isPlaying) audioSource.Play();
		}
	}

	/// <summary>
	/// Turn off the thrusters.
	/// </summary>

	public void TurnOff ()
	{
		// mVolume is left alone here, so OnUpdate fades the sound out rather than cutting it.
		for (int i = 0; i < mEmitters.size; ++i)
			mEmitters.buffer[i].emission = 0f;

		mTargetVolume = 0f;
	}
}
