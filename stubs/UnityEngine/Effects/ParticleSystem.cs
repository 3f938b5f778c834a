// Stand-in for the engine's ParticleSystem: play state, module settings and particle arrays held; no particles are simulated.
namespace UnityEngine
{
/// <summary>
/// A particle emitter: its settings, play state and the particles set on it (nothing moves them).
/// </summary>

public class ParticleSystem : Component
{
	bool mPlaying = true;
	Particle[] mParticles = new Particle[0];
	[SerializeField] MinMaxGradient mStartColor = Color.white;
	[SerializeField] MinMaxCurve mStartSpeed = 5f, mStartSize = 1f, mRate = 10f;
	[SerializeField] int mMax = 1000;
	[SerializeField] ParticleSystemSimulationSpace mSpace;
	[SerializeField] bool mEmit = true;

	/// <summary>
	/// Whether it is playing (it plays from the start, as with the engine's play-on-awake default).
	/// </summary>

	public bool isPlaying { get { return mPlaying; } }

	/// <summary>
	/// Number of live particles.
	/// </summary>

	public int particleCount { get { return mParticles.Length; } }

	/// <summary>
	/// The main settings.
	/// </summary>

	public MainModule main { get { return new MainModule { mSys = this }; } }

	/// <summary>
	/// The emission settings.
	/// </summary>

	public EmissionModule emission { get { return new EmissionModule { mSys = this }; } }

	/// <summary>
	/// Start playing (with the child systems).
	/// </summary>

	public void Play (bool withChildren = true)
	{
		if (!withChildren) { mPlaying = true; return; }
		var all = GetComponentsInChildren<ParticleSystem>();
		for (int i = 0; i < all.Length; ++i) all[i].mPlaying = true;
	}

	/// <summary>
	/// Stop playing (with the child systems); StopEmittingAndClear also removes the particles.
	/// </summary>

	public void Stop (bool withChildren = true, ParticleSystemStopBehavior stopBehavior = ParticleSystemStopBehavior.StopEmitting)
	{
		var all = withChildren ? GetComponentsInChildren<ParticleSystem>() : new[] { this };

		for (int i = 0; i < all.Length; ++i)
		{
			all[i].mPlaying = false;
			if (stopBehavior == ParticleSystemStopBehavior.StopEmittingAndClear) all[i].mParticles = new Particle[0];
		}
	}

	/// <summary>
	/// Copy the live particles into the array; returns how many were copied.
	/// </summary>

	public int GetParticles (Particle[] particles)
	{
		int n = Mathf.Min(particles.Length, mParticles.Length);
		System.Array.Copy(mParticles, particles, n);
		return n;
	}

	/// <summary>
	/// Replace the live particles with the first size entries of the array (at most maxParticles).
	/// </summary>

	public void SetParticles (Particle[] particles, int size)
	{
		mParticles = new Particle[Mathf.Min(size, mMax)];
		System.Array.Copy(particles, mParticles, mParticles.Length);
	}

	/// <summary>
	/// One particle.
	/// </summary>

	public struct Particle
	{
		/// <summary>
		/// Where it is.
		/// </summary>

		public Vector3 position;
	}

	/// <summary>
	/// A value that is a constant or a random pick between two constants.
	/// </summary>

	public struct MinMaxCurve
	{
		/// <summary>
		/// The constant.
		/// </summary>

		public float constant;

		/// <summary>
		/// Lower bound of the random pick.
		/// </summary>

		public float constantMin;

		/// <summary>
		/// Upper bound of the random pick.
		/// </summary>

		public float constantMax;

		/// <summary>
		/// A constant value.
		/// </summary>

		static public implicit operator MinMaxCurve (float constant) { return new MinMaxCurve { constant = constant, constantMin = constant, constantMax = constant }; }
	}

	/// <summary>
	/// A colour setting.
	/// </summary>

	public struct MinMaxGradient
	{
		/// <summary>
		/// The colour.
		/// </summary>

		public Color color;

		/// <summary>
		/// A single colour.
		/// </summary>

		static public implicit operator MinMaxGradient (Color color) { return new MinMaxGradient { color = color }; }
	}

	/// <summary>
	/// Main settings; a copy still writes to its system.
	/// </summary>

	public struct MainModule
	{
		internal ParticleSystem mSys;

		/// <summary>
		/// Colour of new particles.
		/// </summary>

		public MinMaxGradient startColor { get { return mSys.mStartColor; } set { mSys.mStartColor = value; } }

		/// <summary>
		/// Speed of new particles.
		/// </summary>

		public MinMaxCurve startSpeed { get { return mSys.mStartSpeed; } set { mSys.mStartSpeed = value; } }

		/// <summary>
		/// Size of new particles.
		/// </summary>

		public MinMaxCurve startSize { get { return mSys.mStartSize; } set { mSys.mStartSize = value; } }

		/// <summary>
		/// Most particles alive at once.
		/// </summary>

		public int maxParticles { get { return mSys.mMax; } set { mSys.mMax = value; } }

		/// <summary>
		/// Space the particles live in.
		/// </summary>

		public ParticleSystemSimulationSpace simulationSpace { get { return mSys.mSpace; } set { mSys.mSpace = value; } }
	}

	/// <summary>
	/// Emission settings; a copy still writes to its system.
	/// </summary>

	public struct EmissionModule
	{
		internal ParticleSystem mSys;

		/// <summary>
		/// Whether new particles are emitted.
		/// </summary>

		public bool enabled { get { return mSys.mEmit; } set { mSys.mEmit = value; } }

		/// <summary>
		/// Particles emitted per second.
		/// </summary>

		public MinMaxCurve rateOverTime { get { return mSys.mRate; } set { mSys.mRate = value; } }
	}
}

/// <summary>
/// What Stop does to live particles.
/// </summary>

public enum ParticleSystemStopBehavior { StopEmittingAndClear, StopEmitting }

/// <summary>
/// Space particles are simulated in.
/// </summary>

public enum ParticleSystemSimulationSpace { Local, World, Custom }
}
