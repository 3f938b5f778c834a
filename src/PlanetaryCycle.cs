using UnityEngine;
using TNet;
using System;

/// <summary>
/// The orbit cycle should determine the time of day, as well as the player's position around the sun.
/// </summary>

[ExecuteInEditMode]
public class PlanetaryCycle : MonoBehaviour
{
	[NonSerialized]
	static public PlanetaryCycle instance;

	[Tooltip("Planet's orbital period in minutes -- basically the planet's year in-game")]
	public double orbitalPeriod = 8760.0;
	[Tooltip("Planet's rotation cycle in minutes -- basically how long the 24 hour day lasts in-game.")]
	public double rotationCycle = 24.0;

	[Tooltip("Adjust the orbital cycle to change the starting location as desired (effectively modifies the simulation time)")]
	public double orbitalOffset = 0.0;

	[Tooltip("Some magic fudge number that makes the planet rotate the right-ish way when it's on the opposite side of the sun. Don't ask me what it means. I eyeballed it.")]
	public double adjustment = 0.0;

	[Tooltip("Planetary inclination in degrees. Earth's inclination is 23.4 degrees.")]
	public double inclination = 0.0;

	[Header("Planetary Properties")]
	[Tooltip("Distance from the sun in AU. Currently only used for gizmo visualization.")]
	public double distanceAU = 1.0;

	[Tooltip("Rotational offset for where (0, 0) lies. In Sightseer, (0, 0) should be at the 45 degree latitude, meaning the game takes place in the northern hemisphere.")]
	public float centerLatitude = 45f;

	[Tooltip("Whether time will progress automatically or not")]
	public bool progressTime = true;

	[Tooltip("Shader property for the final camera's rotation. Can be used to rotate the star skybox, for example.")]
	public string rotationProperty = "trueCamRot";

	[Header("References")]
	public Transform playerPosition;
	public Transform playerRotation;
	public Transform localSun;
	public Atmosphere atmosphere;

	/// <summary>
	/// Time in hours.
	/// </summary>

	[NonSerialized]
	static public float time = 0f;

	/// <summary>
	/// How far along we are in the current year.
	/// </summary>

	[NonSerialized]
	static public float year = 0f;

	/// <summary>
	/// Date and time, calculated from orbital and rotational time.
	/// </summary>

	static public DateTime date { get; private set; }

	static DateTime startingTime = new DateTime(2127, 1, 1);

	float mWorldCycle = 48.0f;

	Transform mTrans;

	int mShaderProp = -1;

	float mManualTime = 0f;

	// Position animation var
	[NonSerialized]
	double mMoveToTime = 0.0;
	[NonSerialized]
	double mMoveFromTime = 0.0;
	[NonSerialized]
	float mAnimStart = 0f;
	[NonSerialized]
	float mAnimDuration = 0f;
	[NonSerialized]
	bool mAnimPermanent = false;
	static public bool isAnimating { get; private set; }
	static public bool isNightTime { get; private set; }
	static public Color currentSunColor { get; private set; }

	/// <summary>
	/// Helper method to assume the correct sun position for the planet.
	/// </summary>

	public void AssumePosition (double additionalTimeOffset = 0.0)
	{
		if (mTrans == null) mTrans = transform;
		double time = orbitalOffset + additionalTimeOffset;

		// Instanced worlds use the configured rotation cycle, while instance 0 uses mWorldCycle,
		// which comes from the server's "dayCycle" value once server data arrives.
		double dayLength = (WorldGenerator.instanceID != 0) ? rotationCycle : mWorldCycle;
		
		if (WorldGenerator.instanceID != 0)
		{
			// Each cluster is 12-hours apart to allow for trading between seasons across worlds
			time += (WorldGenerator.instanceID & 255) / 255.0 * (dayLength * 0.5);
		}
		else if (isAnimating && additionalTimeOffset == 0.0)
		{
			// A zero or negative duration finishes at once instead of dividing by zero.
			float time01 = (mAnimDuration > 0f) ? (Time.time - mAnimStart) / mAnimDuration : 1f;

			if (time01 >= 1f)
			{
				time01 = 1f;
				isAnimating = false;
			}
			else time01 = Mathf.SmoothStep(0f, 1f, time01);

			time = MathD.Lerp(mMoveFromTime, mMoveToTime, time01);

			// A permanent jump only sticks when time is not progressing on its own; otherwise the
			// clock snaps back to server time when the animation ends.
			if (mAnimPermanent && !progressTime)
			{
				orbitalOffset = time;
			}
		}
		else if (progressTime && TNManager.isConnected)
		{
			// Time that has passed since the game began, in seconds
			if (mManualTime != 0f)
			{
				// A nonzero server "time" value takes precedence over the live game clock. Zero
				// means the value is unset.
				time += mManualTime;
			}
			else
			{
				// NOTE: Using manual time from the server because (late join person) -> (host) -> (late join person) situations can otherwise cause a mismatch in time
				time += Game.time / 60.0;
			}
		}

		// Current orbital position on the other end of the cycle
		double orbitalTime = time / orbitalPeriod;
		// This maps the running total onto the day length as 0..24 hours. For example, with a 24-minute day, a total of 50 gives 2.
		PlanetaryCycle.time = (float)(MathD.Fract(time / dayLength) * 24.0);
		PlanetaryCycle.year = (float)orbitalTime;

		// Planet's translation around the sun
		Vector3D sunVec = QuaternionD.Euler(orbitalTime * 360.0) * new Vector3D(distanceAU, 0.0, 0.0);
		mTrans.localPosition = (Vector3)sunVec;

		// Planet's rotation around it's axis, now accounting for the inclination
		mTrans.localRotation = (Quaternion)(QuaternionD.Euler(0.0, 0.0, inclination) * QuaternionD.Euler(0.0, -time / (dayLength - adjustment * 0.01) * 360.0, 0.0));

		// Find the current position on the planet and date and time
		Vector3D trueWorldPos = FloatingOrigin.truePosition;
		Vector3D oldSpherePos = WorldGenerator.ToSpherePos(trueWorldPos.x, trueWorldPos.z);

		// A full orbital period maps to 365 calendar days, regardless of the value of
		// orbitalPeriod.
		double worldDayTime = orbitalTime * 365.0;

		// On instance 0 the date drifts with east-west position, adding 0.125 of a day for every
		// 25000 units of x.
		if (WorldGenerator.instanceID == 0) worldDayTime += (trueWorldPos.x / 25000.0) * 0.125;
		// The extra 6 hours offsets the reported clock from the orbital zero point.
		date = startingTime.AddDays(worldDayTime).AddHours(6);

		// Set the position and rotation of the player -- used for the skybox motion
		if (playerPosition != null)
		{
			// The sphere position is tilted by centerLatitude, so the world origin sits at that
			// latitude rather than on the equator.
			Vector3 pPos = Quaternion.Euler(centerLatitude, 0f, 0f) * (Vector3)oldSpherePos * 0.5f;
			playerPosition.localPosition = pPos;
			playerPosition.localRotation = Quaternion.LookRotation(-pPos) * Quaternion.Euler(-90f, 0f, 0f);

			if (playerRotation != null)
			{
				Camera cam = MainCamera.instance ?? Camera.main;

				if (cam)
				{
					playerRotation.localRotation = cam.transform.rotation;

					// Preview calls with a time offset must not overwrite the global shader
					// rotation used by the real frame.
					if (additionalTimeOffset == 0.0 && !string.IsNullOrEmpty(rotationProperty))
					{
						if (mShaderProp == -1) mShaderProp = Shader.PropertyToID(rotationProperty);
						Quaternion q = playerPosition.rotation;
						Shader.SetGlobalVector(mShaderProp, new Vector4(q.x, q.y, q.z, q.w));
					}
				}
			}

			if (localSun)
			{
				// The sun direction is expressed relative to the player's frame on the globe, so
				// it rises and sets as the planet spins.
				localSun.rotation = Quaternion.Inverse(playerPosition.rotation) * Quaternion.LookRotation((Vector3)sunVec);
			}
		}

		currentSunColor = (atmosphere != null) ? atmosphere.currentSunColor : Color.white;
		// An alpha value below 0.2 counts as night. Without an atmosphere the sun colour is white
		// with full alpha, so it is never night.
		isNightTime = currentSunColor.a < 0.2f;
	}

	void OnEnable()
	{
		instance = this;
		TNManager.onSetServerData += OnSetServerData;
		// This applies the server values right away if already connected, because the event would
		// not fire again for data that has already arrived.
		if (TNManager.isConnected) OnSetServerData(null, null);
	}

	void OnSetServerData (string path, DataNode node)
	{
		mWorldCycle = TNManager.GetServerData<float>("dayCycle", (float)rotationCycle);
		mManualTime = TNManager.GetServerData<float>("time", 0f);
	}

	void OnDisable ()
	{
		if (instance == this) instance = null;
		TNManager.onSetServerData -= OnSetServerData;
	}

	/// <summary>
	/// Update the planet's position.
	/// </summary>

	void LateUpdate () { AssumePosition(); }

	static public void AdvanceTime (double delta, float overTime, bool permanent = false)
    {
        PlanetaryCycle pc = instance;

        if (pc != null)
        {
            isAnimating = true;
            pc.mAnimStart = Time.time;
            pc.mAnimDuration = overTime;
            pc.mAnimPermanent = permanent;
            // The animation starts from the currently displayed time, so there is no visible jump
            // when it begins.
            pc.mMoveFromTime = pc.progressTime && TNManager.isConnected ? pc.orbitalOffset + (pc.mManualTime != 0f ? pc.mManualTime : Game.time / 60.0) : pc.orbitalOffset;
            pc.mMoveToTime = pc.mMoveFromTime + delta;
        }
    }
}
