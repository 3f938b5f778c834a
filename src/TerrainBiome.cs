using UnityEngine;
using LibNoise;
using TNet;

/// <summary>
/// Base biome class used only as a parameter container. All of the noise gets crated externally, inside BiomeSampler.
/// </summary>

public abstract class TerrainBiome : MonoBehaviour, ITerrainBiome
{
	[TNet.DoNotObfuscate]
	[System.Serializable]
	public struct AbundantRecord
	{
		public string name;
		public float rate;
	}

	[TNet.DoNotObfuscate]
	[System.Serializable]
	public class DetailEntry
	{
		[Tooltip("Index of the choice from the detail object list")]
		public int index;

		[Tooltip("Min-max height at which the detail will appear")]
		public Vector2 heightRange;

		[Tooltip("Curve applied to the height range")]
		public ThreadSafeCurve heightCurve;

		[Tooltip("Minimum threshold for the noise (0-1 range)")]
		public float noiseThreshold;

		[Tooltip("Final result multiplier for weighting purposes against other detail objects")]
		public float multiplier = 1f;

		public DetailEntry () { }
	}

	[TNet.DoNotObfuscate]
	[System.Serializable]
	public class LocalizedBiomes
	{
		[Tooltip("Replacement biome")]
		public TerrainBiome biome;

		[Tooltip("Name of the natural resource that will appear in Large or Huge quantities at this localized biome")]
		public string resName;

		[Range(0f, 1f)]
		[Tooltip("Chance of this biome appearing per region")]
		public float chance = 0.05f;

		[MinMaxRange(30f, 100f)]
		[Tooltip("Biome's possible radius range")]
		public Vector2 radius = new Vector2(60f, 80f);
	}

	[TNet.DoNotObfuscate]
	[System.Serializable]
	public struct TreeEntry
	{
		public GameObject prefab;
		[Range(1, 25)] public float minHeight;
		[Range(1, 25)] public float maxHeight;
		[Range(0f, 1f)] public float chance;
	}

	public enum Difficulty
	{
		Easy,
		Medium,
		Hard
	}

	public abstract void Create (int seed);
	/// <summary>
	/// Shared clipboard for the Copy grass and Paste grass context menu actions, shared across all
	/// biomes.
	/// </summary>
	static DetailEntry[] mCopyGrass;

	protected LibNoise.IModule mNoise;
	protected ThreadSafeCurve mCurve;
	protected string mName;

	[Tooltip("Value added to the seed used to generate the noise. Make it match biomes using the same noise for better transitions.")]
	public int seedOffset = 0;

	/// <summary>
	/// Color of the ground used to adjust the sky color gradient.
	/// </summary>

	[Tooltip("Color of the ground used to adjust the sky color gradient")]
	public Color groundColor = new Color(0.2f, 0.2f, 0.2f, 1f);

	/// <summary>
	/// Night (X) and day (Y) temperature range.
	/// </summary>

	[Tooltip("Night (X) and day (Y) temperature range")]
	public Vector2 temperatureRange = new Vector2(5f, 25f);

	/// <summary>
	/// Maximum height where sand can be mined.
	/// </summary>

	[Tooltip("Maximum height where sand can be mined")]
	public float sandHeight = 1f;

	/// <summary>
	/// Color used by the map to visualize this biome.
	/// </summary>

	[Tooltip("Used for visualization")]
	public Color mapColor;

	[Tooltip("Type of precipitation in this biome")]
	public PrecipitationType precipitationType;

	[SerializeField]
	[Tooltip("Ambient particle effect that will be active while this biome is the dominant one when there is no other precipitation")]
	ParticleSystem ambientEffect;
	public WeatherParticles ambientParticles;

	[Tooltip("Ambience associated with the biome")]
	public GameAmbience ambience;

	/// <summary>
	/// Difficulty that this biome presents for new players.
	/// </summary>

	[Tooltip("Difficulty that this biome presents for new players")]
	public Difficulty difficulty = Difficulty.Medium;

	/// <summary>
	/// Just a helper value to reduce overall amount of dust.
	/// </summary>

	[Range(0f, 1)]
	[Tooltip("Just a helper value to reduce overall amount of dust")]
	public float dustAlpha = 0f;

	/// <summary>
	/// Height range for the dust gradient.
	/// </summary>

	[Header("Dust")]
	[MinMaxRange(0f, 40f)]
	[Tooltip("Height range for the dust gradient")]
	public Vector2 dustHeight = new Vector2(0f, 40f);

	/// <summary>
	/// Used to alter the color of wheel particle emitters.
	/// </summary>

	[Tooltip("Used to alter the color of wheel particle emitters")]
	public Gradient dustColor = new Gradient();

	[Header("Requirements")]
	[Range(-1, 1)] public float altitude = 0f;
	[Range(-1, 1)] public float temperature = 0f;
	[Range(-1, 1)] public float moisture = 0f;

	// Texture offset
	[Header("Texture")]
	[Range(-1, 1)] public float textureShift = 0f;
	[Range(-1, 1)] public float sandShift = 0f;
	[Range(-1, 1)] public float grassShift = 0f;
	[Range(-1, 1)] public float stoneShift = 0f;

	// 0.4 is very sparse
	// 0.5 is not sparse but not frequent
	// 0.6 is very frequent
	[Header("Trees")]
	[Tooltip("0.4 is very sparse, 0.6 is very dense")]
	[Range(0f, 1f)] public float treeDensity = 0.5f;
	[Range(0f, 1f)] public float treeChance = 0.85f;

	public TreeEntry[] trees;

	/// <summary>
	/// How many rocks there will be in the region.
	/// </summary>

	[Header("Decorations")]
	[Tooltip("How many rocks there will be in the region")]
	public int decorationCount = 20;

	/// <summary>
	/// List of possible decorations.
	/// </summary>

	[Tooltip("List of possible decorations")]
	public BiomeDecorations decorations;

	[Header("Details")]
	public DetailEntry[] grass;

	[Header("Localized Biomes")]
	public LocalizedBiomes[] localizedBiomes;
	[Header("Abundant Resources")] public AbundantRecord[] abundant;

	[System.NonSerialized] protected float mRange = 1f;
	[System.NonSerialized] protected float mHalfRange = 0.5f;
	[System.NonSerialized] protected float mScale = 1f;

	protected TerrainBiome () {}

	/// <summary>
	/// Editor-only migration: it moves a legacy ambient effect to its WeatherParticles component
	/// and clamps tree heights to the 25 limit, marking the asset dirty whenever something changes.
	/// </summary>
	protected void OnValidate ()
	{
		if (ambientParticles == null && ambientEffect != null)
		{
			ambientParticles = ambientEffect.GetComponent<WeatherParticles>();

			if (ambientParticles != null)
			{
				ambientEffect = null;
				NGUITools.SetDirty(this, "last change");
			}
			else Debug.LogWarning("No weather particles on ambient effect", this);
		}

		if (trees != null)
		{
			for (int i = 0, b = trees.Length; i < b; ++i)
			{
				// Only the upper bound is clamped; the minimum height and chance are left as
				// entered.
				if (trees[i].maxHeight > 25f)
				{
					var ent = trees[i];
					ent.maxHeight = 25f;
					trees[i] = ent;
					NGUITools.SetDirty(this, "last change");
				}
			}
		}
	}

	/// <summary>
	/// Precipitation given the specified outside temperature.
	/// </summary>

	public PrecipitationType GetPrecipitation (float temperatureInCelsius)
	{
		if (precipitationType == PrecipitationType.Automatic)
		{
			// Below 0 C gives snow, above 30 C gives sand, and anything in between gives rain; the
			// 0 and 30 boundaries themselves give rain.
			if (temperatureInCelsius < 0f) return PrecipitationType.Snow;
			if (temperatureInCelsius > 30f) return PrecipitationType.Sand;
			return PrecipitationType.Rain;
		}
		else return precipitationType;
	}

	/// <summary>
	/// Make a copy of the grass that means something.
	/// </summary>

	[ContextMenu("Copy grass")]
	protected void CopyGrass ()
	{
		mCopyGrass = grass;
	}

	/// <summary>
	/// Paste the grass copy onto the biome.
	/// </summary>

	[ContextMenu("Paste grass")]
	protected void PasteGrass ()
	{
		if (mCopyGrass == null) return;
		// Only the array is cloned; the entries inside it are shared with the copied biome.
		grass = (DetailEntry[])mCopyGrass.Clone();
		NGUITools.SetDirty(this, "last change");
	}

	public enum PrecipitationType
	{
		Automatic,
		Rain,
		Snow,
		Sand,
	}

	/// <summary>
	/// Biome's register name.
	/// </summary>

	public string cachedName { get { return mName; } }

	/// <summary>
	/// Name displayed to the user within the game.
	/// </summary>

	public string localizedName { get { return cachedName; } }

	/// <summary>
	/// Cache the game object's name.
	/// </summary>

	public void CacheName () { mName = name; }

	/// <summary>
	/// The name is cached on enable so it can be read later without touching the Unity object API.
	/// </summary>
	protected virtual void OnEnable () { mName = name; }

	protected void Create (IModule noise, float noiseRange, AnimationCurve curve, float scale = 1f)
	{
		Create(noise, noiseRange, (curve != null) ? new ThreadSafeCurve(curve) : null, scale);
	}

	/// <summary>
	/// Stores the noise and shaping settings. The half range is derived here so it stays consistent
	/// with the range.
	/// </summary>
	protected void Create (IModule noise, float noiseRange = 1f, ThreadSafeCurve curve = null, float scale = 1f)
	{
		mNoise = noise;
		mCurve = curve;
		mScale = scale;
		mRange = noiseRange;
		mHalfRange = noiseRange * 0.5f;
	}

	/// <summary>
	/// Standard sampler fetches the height from LibNoise, takes the CurveShaper into consideration, and returns the value within the -1 to 1 range.
	/// </summary>

	public virtual float GetHeight (double x, double y)
	{
		if (mNoise != null)
		{
			// The raw noise is multiplied by the stored range factor, which the subclasses pass as
			// 1 / noise range.
			float val = (float)mNoise.GetValue(x, y) * mRange;
			if (mCurve != null) val = mCurve.Evaluate(val);
			val *= mScale;

			// Values above 1 fold back down at half slope, so 1.4 becomes 0.8 and peaks stay below
			// 1 instead of being clipped flat; values below -1 are clamped.
			if (val > 1f)
			{
				val = 1f - (val - 1f) * 0.5f;
			}
			else if (val < -1f)
			{
				val = -1f;
			}
			return val;
		}
		return 0f;
	}

	/// <summary>
	/// Evaluate the dust color for the specified height.
	/// </summary>

	public Color SampleDustColor (float height)
	{
		if (dustAlpha != 0f)
		{
			// The dust band is stretched by 1 / 0.75. For example, 0 to 40 becomes a span of about
			// 53.3, so the gradient reaches its end above dustHeight.y.
			float size = (dustHeight.y - dustHeight.x) / 0.75f;

			if (size > 0f)
			{
				// Heights outside the band give an x outside 0 to 1, which the gradient evaluates
				// at its end color.
				float x = (height - (dustHeight.x / 0.75f)) / size;
				var color = dustColor.Evaluate(x);
				color.a *= dustAlpha;
				return color;
			}
		}
		return Color.clear;
	}
}
