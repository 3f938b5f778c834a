/*
 * Holds the game's player-facing settings as properties over shared static state. Several of them
 * load lazily from PlayerPrefs, where an int of -1 means not yet read, and they write back only
 * when the value actually changes. Other properties forward to the camera, the audio classes, key
 * bindings and the Twitch class. String-named Validator and ReadOnly attributes point at bool
 * properties here that decide when each option applies. Start restores the remaining saved choices
 * and applies vsync, frame rate and shadows. Update polls three key bindings, samples frames per
 * second and, after a sustained low frame rate, lowers graphics settings once; OnSetServerData and
 * OnDisconnect set and clear the server-dependent flags.
 */
using System;
using UnityEngine;
using TNet;

/// <summary>
/// All in-game options. If placed on the same object that has a UIOptionsMenu script, this will be
/// the list of options that are shown when the button the script is attached to gets pressed.
/// </summary>

public class GameOptions : MonoBehaviour
{
    public enum GrassType
    {
        None,
        Short,
        Tall
    }

    public enum Reflections
    {
        Low,
        Medium,
        High,
        Full
    }

    /// <summary>
    /// Inspector switch that makes isPlaying true even when no GameCamera exists, so options gated
    /// on isPlaying also apply outside a live game.
    /// </summary>
    [UnityEngine.Tooltip("Forces the game's options show play the mode configuration")]
    public bool playMode = false;

    [NonSerialized]
    static bool mShadows = true;
    [NonSerialized]
    static float mShadowBias = 0.06f;
    [NonSerialized]
    public static float smoothLerp = 0.5f;

    /// <summary>
    /// Tri-state caches: -1 means PlayerPrefs has not been read yet, otherwise the stored int. The
    /// owning property decides which int means on: 2 for gpuWater and vSync, 1 for the others.
    /// </summary>
    [NonSerialized]
    protected static int mGPUWater = -1;
    [NonSerialized]
    protected static int mTessWater = -1;
    [NonSerialized]
    protected static int mWeather = -1;
    [NonSerialized]
    protected static int mVSync = -1;
    [NonSerialized]
    static private int mMaxFPS = -1;
    [NonSerialized]
    protected static int mEnhancedAmbience = -1;
    [NonSerialized]
    public static GrassType grassType = GrassType.Short;
    [NonSerialized]
    protected static int mGrassEffects = -1;
    [NonSerialized]
    public static Reflections waterReflections = Reflections.Full;
    /// <summary>
    /// Inside an instance (a nonzero instanceID) the stored flag is ignored: Warfront instances
    /// report false and every other instance type reports true. Outside instances it returns
    /// whatever OnSetServerData last copied from the server config.
    /// </summary>
    public static bool fragile
    {
        get
        {
            if (WorldGenerator.instanceID != 0)
            {
                if (WorldGenerator.instanceType == WorldGenerator.InstanceType.Warfront)
                    return false;
                return true;
            }
            return mFragile;
        }
        set
        { mFragile = value; }
    }

    [NonSerialized]
    private static bool mInvertMouse;

    /// <summary>
    /// Let's see if the game is in "play" mode.
    /// </summary>
    [DoNotObfuscate]
    protected bool isPlaying { get { return playMode || GameCamera.instance != null; } }

    /// <summary>
    /// Server-defined option is shown when connected.
    /// </summary>

    [DoNotObfuscate]
    protected bool isConnected { get { return TNManager.isConnected; } }

    /// <summary>
    /// Sound option value.
    /// </summary>

    [GameOption(1), TNet.DoNotObfuscate, TNet.Clamp(0f, 1f)]
    public float soundVolume
    {
        // Nothing is stored here; the value lives in GameAudio.baseVolume. Music, voice and
        // ambience use the same pass-through pattern with their own classes.
        get { return GameAudio.baseVolume; }
        set { GameAudio.baseVolume = value; }
    }

    /// <summary>
    /// Music option value.
    /// </summary>

    [GameOption(2), TNet.DoNotObfuscate, TNet.Clamp(0f, 1f)]
    public float musicVolume
    {
        get { return GameMusic.baseVolume; }
        set { GameMusic.baseVolume = value; }
    }

    /// <summary>
    /// Voice option value.
    /// </summary>
    [GameOption(2), DoNotObfuscate, Clamp(0f, 1f)]
    public float voiceVolume {
        get { return GameVoice.volume; }
        set { GameVoice.volume = value; }
    }

	/// <summary>
	/// Copied from GameServerConfig.pvp each time OnSetServerData runs; it is never loaded from
	/// PlayerPrefs.
	/// </summary>
	[NonSerialized]
	public static GameServerConfig.PvP pvp;
    
    /// <summary>
    /// Ambient sound option value.
    /// </summary>

    [GameOption(3), TNet.DoNotObfuscate, TNet.Clamp(0f, 1f)]
    public float ambientVolume
    {
        get { return GameAmbience.baseVolume; }
        set { GameAmbience.baseVolume = value; }
    }

    /// <summary>
    /// Option to mute the ambient volume during automatic playback.
    /// </summary>

    [GameOption(4), TNet.DoNotObfuscate, TNet.Validator("isPlaying")]
    public bool musicMutesAmb
    {
        get { return GameMusic.muteAmbiance; }
        set { GameMusic.muteAmbiance = value; }
    }

    /// <summary>
    /// Rotation chase option.
    /// </summary>
    [GameOption(10), TNet.Clamp(0f, 1f), TNet.Validator("isPlaying"), TNet.GameTooltip("chaseCamInfo", true)]
    public float rotationChase
    {
        // Without a GameCamera the getter reports 0 and the setter drops the value.
        get { return (GameCamera.instance != null) ? GameCamera.instance.rotationChase : 0f; }
        set { if (GameCamera.instance != null) GameCamera.instance.rotationChase = value; }
    }

    [GameOption(10), TNet.GameTooltip("chaseInCombatInfo", true), Validator("showChaseCombat")]
    public bool chaseInCombat
    {
        get { return GameCamera.instance != null && GameCamera.instance.chaseInCombat; }
        set { if ( GameCamera.instance != null ) GameCamera.instance.chaseInCombat = value; }
    }

    /// <summary>
    /// Named by chaseInCombat's Validator. The combat toggle matters only while rotation chase is
    /// above zero, which also needs a camera, because rotationChase reads 0 without one.
    /// </summary>
    [TNet.DoNotObfuscate] protected bool showChaseCombat { get { return rotationChase > 0f; } }

    /// <summary>
    /// Anti-aliasing control and option links.
    /// </summary>

    [GameOption(15), TNet.Validator("isPlaying")]
    public GameCamera.AAOption antiAliasing
    {
        get { return (GameCamera.instance != null) ? GameCamera.instance.antiAliasing : GameCamera.AAOption.None; }
        set { GameCamera.instance.antiAliasing = value; }
    }

    /// <summary>
    /// SSAO controls and option links.
    /// </summary>

    [GameOption(16), TNet.Validator("isPlaying")]
    public GameCamera.SSAOOption ssao
    {
        get { return (GameCamera.instance != null) ? GameCamera.instance.ssao : GameCamera.SSAOOption.None; }
        set { GameCamera.instance.ssao = value; }
    }

    /// <summary>
    /// Gets or sets the value of the shadows checkbox.
    /// </summary>

    [GameOption(17), TNet.Validator("isPlaying")]
    public static bool shadowsOption
    {
        get { return mShadows; }
        set
        {
            // Only a real change touches Unity: it switches QualitySettings.shadows between All
            // and Disable and saves 1 or 0 under "shadows", which Start reads back.
            if (mShadows != value)
            {
                mShadows = value;
                QualitySettings.shadows = value ? ShadowQuality.All : ShadowQuality.Disable;
                PlayerPrefs.SetInt("shadows", value ? 1 : 0);
            }
        }
    }

    /// <summary>
    /// Shadow bias allows tweaking of thin shadows.
    /// </summary>

    [GameOption(18), TNet.Validator("showShadowBias"), TNet.Clamp(0f, 0.2f), TNet.GameTooltip("shadowBiasInfo", true)]
    public static float shadowBias
    {
        get { return mShadowBias; }
        set
        {
            // Saved as a float under "shadowBias", which Start reads with a default of 0.06. The
            // Clamp attribute bounds the menu value to the range 0 to 0.2.
            if (mShadowBias != value)
            {
                mShadowBias = value;
                PlayerPrefs.SetFloat("shadowBias", value);
            }
        }
    }

    /// <summary>
    /// The bias control needs shadows on, grass other than Tall, and isPlaying. For example,
    /// switching grass to Tall hides it even while shadows stay enabled.
    /// </summary>
    [TNet.DoNotObfuscate]
    protected bool showShadowBias { get { return mShadows && grassType != GrassType.Tall && isPlaying; } }

    /// <summary>
    /// GPU water option. Requires shadermodel 5.0 hardware.
    /// </summary>

    [GameOption(18), TNet.Validator("showGPUWater")]
    public static bool gpuWater
    {
        get
        {
            // Hardware below shader level 50, or without compute shaders, reads false before the
            // cache is consulted. Otherwise the saved int defaults to 2, so GPU water starts on
            // for capable hardware.
            if (SystemInfo.graphicsShaderLevel < 50 || !SystemInfo.supportsComputeShaders) return false;
            if (mGPUWater == -1) mGPUWater = (SystemInfo.graphicsShaderLevel < 50 || !SystemInfo.supportsComputeShaders) ? 0 : PlayerPrefs.GetInt("gpuWater", 2);
            return mGPUWater == 2;
        }
        set
        {
            // The comparison uses the getter. On unsupported hardware a true is still saved as 2,
            // while the getter keeps returning false.
            if (gpuWater != value)
            {
                mGPUWater = value ? 2 : 0;
                PlayerPrefs.SetInt("gpuWater", mGPUWater);
            }
        }
    }

    /// <summary>
    /// Uses the same hardware test as the gpuWater getter, plus isPlaying.
    /// </summary>
    [TNet.DoNotObfuscate] protected bool showGPUWater { get { return isPlaying && SystemInfo.graphicsShaderLevel >= 50 && SystemInfo.supportsComputeShaders; } }

    /// <summary>
    /// Tessellated water option. Requires shadermodel 5.0 hardware.
    /// </summary>

    [GameOption(18), TNet.Validator("showTessWater")]
    public static bool tessWater
    {
        get
        {
            // Below shader level 50 the cache becomes 0 without reading PlayerPrefs; otherwise the
            // saved value defaults to 1 (on). Unlike gpuWater, compute shader support is not
            // checked.
            if (mTessWater == -1) mTessWater = (SystemInfo.graphicsShaderLevel < 50) ? 0 : PlayerPrefs.GetInt("tessWater", 1);
            return mTessWater == 1;
        }
        set
        {
            if (tessWater != value)
            {
                mTessWater = value ? 1 : 0;
                PlayerPrefs.SetInt("tessWater", mTessWater);
            }
        }
    }

    [TNet.DoNotObfuscate]
    protected bool showTessWater
    {
        get
        {
            if (!isPlaying) return false;
            return isPlaying && SystemInfo.graphicsShaderLevel >= 50;
        }
    }

    /// <summary>
    /// Motion blur option.
    /// </summary>

    [GameOption(18), TNet.Validator("isPlaying")]
    public bool motionBlur
    {
        get { return (GameCamera.instance != null) ? GameCamera.instance.motionBlur : false; }
        set { GameCamera.instance.motionBlur = value; }
    }
    /// <summary>
    /// Instance wrapper that forwards to the static enhancedAmbience property and adds no logic of
    /// its own.
    /// </summary>
    [GameOption(19), TNet.GameTooltip("ambientInfo", true), TNet.Validator("isPlaying")]
    protected bool enhancedAmbienceOption
    {
        get { return enhancedAmbience; }
        set { enhancedAmbience = value; }
    }

    [GameOption(19), TNet.GameTooltip("weatherInfo", true), TNet.Validator("isPlaying")]
    public static bool weather
    {
        get
        {
            // Loaded once from "weather" with a default of 1, so weather stays on unless the
            // player saved it off.
            if (mWeather == -1) mWeather = PlayerPrefs.GetInt("weather", 1);
            return mWeather == 1;
        }
        set
        {
            if (weather != value)
            {
                mWeather = value ? 1 : 0;
                PlayerPrefs.SetInt("weather", mWeather);
            }
        }
    }

    [GameOption(20)]
    public bool vSync
    {
        get
        {
            // Stored as 2 for on and 0 for off, and the same number goes straight into
            // QualitySettings.vSyncCount, where 2 means one frame every second vertical blank.
            // With nothing saved the default 0 reads as off.
            if (mVSync == -1) mVSync = PlayerPrefs.GetInt("VSync", 0);
            return mVSync == 2;
        }
        set
        {
            if (vSync != value)
            {
                mVSync = value ? 2 : 0;
                PlayerPrefs.SetInt("VSync", mVSync);
                QualitySettings.vSyncCount = mVSync;
                // Turning vsync on lifts the frame-rate cap with -1. Turning it off restores
                // maxFPS, which reads PlayerPrefs first if not yet cached.
                if (value) Application.targetFrameRate = -1;
                else Application.targetFrameRate = maxFPS;
            }
        }
    }

    [GameOption(21), TNet.Validator("vSync", true)]
    public int maxFPS
    {
        get
        {
            // Defaults to 100 when nothing is saved.
            if (mMaxFPS == -1) mMaxFPS = PlayerPrefs.GetInt("maxFPS", 100);
            return mMaxFPS;
        }
        set
        {
            if (mMaxFPS != value)
            {
                mMaxFPS = value;
                // Any negative value becomes -1 for Unity, but the raw value is what gets saved;
                // for example, -5 sets targetFrameRate to -1 and saves -5.
                Application.targetFrameRate = value < 0 ? -1 : value;
                PlayerPrefs.SetInt("maxFPS", value);
            }
        }
    }

    public static bool enhancedAmbience
    {
        get
        {
            // Saved under "amb" with a default of 1 (on).
            if (mEnhancedAmbience == -1) mEnhancedAmbience = PlayerPrefs.GetInt("amb", 1);
            return mEnhancedAmbience == 1;
        }
        set
        {
            if (enhancedAmbience != value)
            {
                int val = (value) ? 1 : 0;
                mEnhancedAmbience = val;
                PlayerPrefs.SetInt("amb", val);
            }
        }
    }

    /// <summary>
    /// Grass options.
    /// </summary>

    [GameOption(22), TNet.Validator("isPlaying")]
    public GrassType grassTypeOption
    {
        // Saves the enum as an int under "grassType", and Start casts it back. Writes straight to
        // the static grassType field, such as the low-FPS fallback in Update, bypass this setter
        // and are not saved.
        get { return grassType; }
        set
        {
            if (grassType != value)
            {
                grassType = value;
                PlayerPrefs.SetInt("grassType", (int)grassType);
            }
        }
    }

    [GameOption(22), TNet.Validator("showGrassEffects"), TNet.GameTooltip("grassEffectsInfo", true)]
    public static bool grassEffects
    {
        get
        {
            if (mGrassEffects == -1) mGrassEffects = PlayerPrefs.GetInt("grassEffects", 1);
            return mGrassEffects == 1;
        }
        set
        {
            // Compares against the getter, which loads the saved value before deciding whether to write.
            if (grassEffects != value)
            {
                mGrassEffects = value ? 1 : 0;
                PlayerPrefs.SetInt("grassEffects", mGrassEffects);
            }
        }
    }

    /// <summary>
    /// Shown only while playing with grass set to Short or Tall.
    /// </summary>
    [TNet.DoNotObfuscate] protected bool showGrassEffects { get { return isPlaying && grassTypeOption != GrassType.None; } }

    /// <summary>
    /// Water reflection options.
    /// </summary>

    [GameOption(26), TNet.Validator("isPlaying")]
    public Reflections reflectionsOption
    {
        get { return waterReflections; }
        set
        {
            if (waterReflections != value)
            {
                // Saved as an int under "waterReflections". Each refresh call below is skipped
                // when its instance is null.
                waterReflections = value;
                PlayerPrefs.SetInt("waterReflections", (int)value);

                // So we don't have to wait a minute for the reflections to update
                if (Drararix.Grass.instance != null)
                    Drararix.Grass.instance.UpdateWaterReflectivity();

                if (Ceto.Ocean.Instance != null)
                    Ceto.Ocean.Instance.UpdateReflections();
            }
        }
    }

    /// <summary>
    /// Position of tooltips.
    /// </summary>
    [DoNotObfuscate]
    public enum TooltipPosition
    {
        UnderMouse,
        TopLeft,
        TopRight,
        BottomLeft,
        BottomRight
    }
    /// <summary>
    /// Starts at UnderMouse, the first enum value, until Start loads "ttp".
    /// </summary>
    [NonSerialized]   public static TooltipPosition tooltipPosition;

    [GameOption(50)] [TNet.DoNotObfuscate]
    protected TooltipPosition tooltipPosOption
    {
        get { return tooltipPosition; }
        set
        {
            if (tooltipPosition != value)
            {
                tooltipPosition = value;
                PlayerPrefs.SetInt("ttp", (int)value);
            }
        }
    }

  /// <summary>
  /// Unit of power.
  /// </summary>

    [TNet.DoNotObfuscate]
    public enum PowerVisualization
    {
        Simplified,
        Watt
    }

    [TNet.DoNotObfuscate]
    public enum TemperatureUnit
    {
        Celsius,
        Fahrenheit,
        Kelvin
    }
	 
    [NonSerialized]
    public static PowerVisualization unitOfPower;
    /// <summary>
    /// Starts at Celsius until Start reads "unitOfTemp"; GetTemperatureText formats every reading
    /// with it.
    /// </summary>
    [NonSerialized]
    public static TemperatureUnit unitOfTemperature;

    [GameOption(51)] [TNet.DoNotObfuscate]
    protected TemperatureUnit unitOfTemperatureOption
	 {
		 get
		 {
			 return unitOfTemperature;
		 }

		 set
		 { 
            if (unitOfTemperature != value) {
                unitOfTemperature = value;
                PlayerPrefs.SetInt("unitOfTemp", (int)unitOfTemperature);
            }
		 }
	 }

    /// <summary>
    /// Stored as 1 or 0 under "invMouse"; Start restores it with off as the default.
    /// </summary>
    [GameOption(52), Validator("isPlaying")]
    public static bool invertMouse { get { return mInvertMouse; } set { if (mInvertMouse != value) { mInvertMouse = value; PlayerPrefs.SetInt("invMouse", value ? 1 : 0); } } }

    /// <summary>
    /// Radar options
    /// </summary>
    public enum RadarType
    {
        StaticDir,
        VehicleDir,
        CameraDir
    };

    public enum RadarColor
    {
        RadarRelief,
        RadarTerrain,
    }

    /// <summary>
    /// CameraDir is the value used when "radar" has never been saved.
    /// </summary>
    [NonSerialized]
    public static RadarType  radarType  = RadarType.CameraDir;
    [NonSerialized]
    public static RadarColor radarColor;

    [GameOption(53), DoNotObfuscate, Validator("isPlaying"), TNet.GameTooltip("radarTypeInfo", true)]
    protected RadarType radarTypeOption
    {
        get { return radarType; }
        set
        {
            if (radarType != value)
            {
                radarType = value;
                PlayerPrefs.SetInt("radar", (int)radarType);
            }
        }
    }

    [GameOption(53), DoNotObfuscate, TNet.Validator("isPlaying"), TNet.GameTooltip("radarColorInfo", true)]
    protected RadarColor radarColorOption
    {
        get { return radarColor; }
        set
        {
            if (radarColor != value)
            {
                radarColor = value;
                PlayerPrefs.SetInt("radarC", (int)radarColor);
            }
        }
    }

    /// <summary>
    /// mCreativeServer is what the server allows and mCreativeClient is what this player asked for.
    /// creativeMode needs both, plus GameServerConfig.creativeModeOption.
    /// </summary>
    [NonSerialized]
    private static bool mCreativeServer = false;
    [NonSerialized]
    private static bool mCreativeClient = false;

    [GameOption(100), TNet.Validator("showCreativeMode")]
    protected bool creativeModeOption
    {
        get { return mCreativeClient; }
        set
        {
            if (mCreativeClient != value)
            {
                // If the user is an admin and s/he is holding SHIFT, we're in admin mode
                bool isAdminMode = false;
                
                // An admin holding either Shift key changes the server-side flag. After
                // TNManager.SetAdmin with Game.adminKey, both mCreativeServer and GameServerConfig
                // take the new value, and a yellow chat line announces it.
                if (TNManager.isAdmin)
                {
                    if (Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift))
                    {
                        TNManager.SetAdmin(Game.adminKey);
                        mCreativeServer = value;
                        GameServerConfig.creativeModeOption = value;
                        UIGameChat.AddCurrent(Localization.Get("creativeModeOption", true) + ": " + (value ? "[c](Y)[/c]" : "[c](N)[/c]"), Color.yellow);
                        UIGameChat.Show();

                        isAdminMode = true;
                    }
                }

                // Turning creative on fails with a red chat error unless admin mode just ran or
                // the server already allows it. On success the client flag is set and
                // TNManager.client.Validate is called with "creative". Turning it off always
                // succeeds.
                if (value)
                {
                    if (!isAdminMode && !mCreativeServer)
                    {
                        UIGameChat.AddCurrent(Localization.Get("creativeErr0", true), Color.red);
                        UIGameChat.Show();
                    }
                    else
                    {
                        mCreativeClient = value;
                        TNManager.client.Validate("creative", true);
                    }
                }
                else
                {
                    mCreativeClient = value;
                }
            }
        }
    }
    [NonSerialized]
    private static int mObserver = -1;
    [GameOption(100), TNet.Validator("showCreativeMode"), TNet.GameTooltip("obsModeInfo", true)]
    protected bool obsMode
    {
        get
        {
            // Read lazily from the player data "obs" and cached. OnDisconnect resets the cache to
            // -1, so the next connection reads it again.
            if (mObserver == -1) mObserver = TNManager.GetPlayerData<bool>("obs") ? 1 : 0;
            return mObserver == 1;
        }
        set
        {
            int val = value ? 1 : 0;

            if (mObserver != val) 
            {
                mObserver = val;
                // Player data is written only when the cached state actually changes.
                TNManager.SetPlayerData("obs", value);
            }
        }
    }
    /// <summary>
    /// Checks admin rights at each call, so a stored observer flag has no effect for a player who
    /// is not an admin.
    /// </summary>
    public static bool observerMode { get { return mObserver == 1 && TNManager.isAdmin ; } }


    public static bool creativeMode {get{return mCreativeClient && mCreativeServer && GameServerConfig.creativeModeOption;}}
    /// <summary>
    /// Gates both the creative and observer toggles: they need isPlaying and either a server that
    /// allows creative or an admin player.
    /// </summary>
    [DoNotObfuscate] protected bool showCreativeMode { get { return isPlaying && (mCreativeServer || TNManager.isAdmin); } }

    [GameOption(104)]
    [TNet.DoNotObfuscate] [TNet.ReadOnly("readOnlyStreamer"), TNet.GameTooltip("streamerModeInfo", true)]
    public bool twitchStreamerMode
    {
        // While the channel, username or OAuth is empty, readOnlyStreamer makes this getter report
        // false, whatever Twitch.streamerMode holds. twitchChat and twitchRevive are masked the
        // same way.
        get { return readOnlyStreamer ? false : Twitch.streamerMode; }
        set { Twitch.streamerMode = value; }
    }
    [GameOption(104)] [TNet.DoNotObfuscate] [TNet.ReadOnly("isPlaying"), TNet.GameTooltip("onMainMenu", true)]
    public string twitchChannelName { get { return Twitch.channel; } set { Twitch.channel = value; } }
    [GameOption(104)]
    [TNet.DoNotObfuscate] [TNet.ReadOnly("isPlaying"), TNet.Validator("showTwitchProps"), TNet.GameTooltip("onMainMenu", true)]
    public string twitchUsername
    {
        get { return Twitch.userName; }
        set { Twitch.userName = value; }
    }
    [GameOption(104), TNet.Password] [TNet.DoNotObfuscate] [TNet.ReadOnly("isPlaying"), TNet.Validator("showTwitchProps"), TNet.GameTooltip("twitchChatOAuthInfo", true)]
    public string twitchChatOAuth
    {
        get { return Twitch.OAuth; }
        set { Twitch.OAuth = value; }
    }
    [GameOption(104)] [TNet.DoNotObfuscate] [TNet.Validator("showTwitchProps"), TNet.GameTooltip("twitchChatInfo", true)]
    public bool twitchChat
    {
        get { return readOnlyStreamer ? false : Twitch.echoChat; }
        set { Twitch.echoChat = value; }
    }
    [GameOption(104)]
    [TNet.DoNotObfuscate] [TNet.Validator("showTwitchProps"), TNet.GameTooltip("twitchReviveInfo", true)]
    public bool twitchRevive
    {
        get { return readOnlyStreamer ? false : Twitch.allowRevive; }
        set { Twitch.allowRevive = value; }
    }

    /// <summary>
    /// The username, OAuth, chat and revive rows depend only on a non-empty channel name.
    /// </summary>
    [DoNotObfuscate] protected bool showTwitchProps { get { return !string.IsNullOrEmpty(twitchChannelName); } }
    [DoNotObfuscate] protected bool readOnlyStreamer { get { return string.IsNullOrEmpty(twitchChannelName) || string.IsNullOrEmpty(twitchUsername) || string.IsNullOrEmpty(twitchChatOAuth); } }

    [NonSerialized]
    static bool mFragile;
    /// <summary>
    /// Seconds per frame from the last half-second FPS sample in Update; it stays 0 until the first
    /// sample.
    /// </summary>
    public static float frameTime { get; private set; }
    /// <summary>
    /// True only while the locally controlled entity is an AirVehicle.
    /// </summary>
    public static bool farTerrain { get { AirVehicle air = ControllableEntity.mine as AirVehicle; return air != null; } }

	/// <summary>
	/// Clears both creative flags and marks the observer state unread, so none of them carries over
	/// to the next server.
	/// </summary>
	public static void OnDisconnect() { mCreativeServer = false; mCreativeClient = false; mObserver = -1; }
    /// <summary>
    /// Copies PvP, fragile and the creative permission from GameServerConfig. smoothLerp comes from
    /// the global "smoothLerp", with 0.5 as the default.
    /// </summary>
    public static void OnSetServerData(string path, DataNode config) { pvp = GameServerConfig.pvp; fragile = GameServerConfig.fragile; smoothLerp = Game.GetGlobal<float>("smoothLerp", 0.5f); mCreativeServer = GameServerConfig.creativeModeOption; }

    
    /// <summary>
    /// Screenshot key.
    /// </summary>

    KeyBinding mScreenshot;
    [GameOption(117)]
    public KeyBinding screenshotKey
    {
        get
        {
            // Fetched lazily from UIGameKeyBinding, defaulting to F12 with no modifier. The
            // binding caches are per instance, unlike the static option fields.
            if (mScreenshot == null) mScreenshot = UIGameKeyBinding.Get("screenshot", KeyCode.F12, UIKeyBinding.Modifier.None);
            return mScreenshot;
        }
        set { mScreenshot = value; UIGameKeyBinding.Set("screenshot", value); }
    }
    
    KeyBinding mHideUI;
    [GameOption(118)] [TNet.Validator("isPlaying")]
    public KeyBinding hideUIKey
    {
        get
        {
            // Defaults to Alt+Z.
            if (mHideUI == null) mHideUI = UIGameKeyBinding.Get("hideUI", KeyCode.Z, UIKeyBinding.Modifier.Alt);
            return mHideUI;
        }
        set { mHideUI = value; UIGameKeyBinding.Set("hideUI", value); }
    }

    KeyBinding mPlayerList;
    [GameOption(119)]
    [TNet.Validator("isPlaying")]
    public KeyBinding playerListKey {
      get {
        // Defaults to Tab with no modifier.
        if (mPlayerList == null) 
          mPlayerList = UIGameKeyBinding.Get("playerList", KeyCode.Tab, UIKeyBinding.Modifier.None);
        return mPlayerList;
      }
      set { 
        // The setter updates the cache and persists through UIGameKeyBinding.Set in one step.
        mPlayerList = value; 
        UIGameKeyBinding.Set("playerList", value); 
      }
    }

    [GameOption(999)]
    [TNet.DoNotObfuscate]
    [TNet.Validator("isConnected")]
    protected void QuitToMainMenu() {
      // Gated by isConnected; disconnecting from TNet is the whole action.
      TNManager.Disconnect();
    }

    [GameOption(998)]
    [TNet.DoNotObfuscate]
    [TNet.Validator("isInInstance")]
    protected void LeaveInst() {
      // Gated by isInInstance, which needs isPlaying and a nonzero instance ID.
      WorldGenerator.LeaveInstance();
    }
     
    [DoNotObfuscate] protected bool isInInstance { get { return isPlaying  && WorldGenerator.instanceID != 0; } }

   
    [TNet.Validator("isPlaying")]
    [TNet.DoNotObfuscate]
    [GameOption(1000)]
    protected void QuitToDesktop() {
      // Gated by isPlaying.
      Application.Quit();
    }

    // ----------------------------
    // Start event handler
    // ----------------------------
    void Start ()
	{
        // Reading vSync and maxFPS fills their caches from PlayerPrefs. Their values are then
        // applied here, because the setters only touch Unity when a value changes.
        bool vsync = vSync;
        QualitySettings.vSyncCount = vsync ? 2 : 0;
        Application.targetFrameRate = vsync ? -1 : maxFPS;
        
		// Each saved enum falls back to its current in-memory value, so the field initialisers
		// above act as first-run defaults. The shadow values are read straight into the fields,
		// bypassing the setters.
		unitOfTemperature  = (TemperatureUnit)PlayerPrefs.GetInt("unitOfTemp" , (int)unitOfTemperature);
        tooltipPosition    = (TooltipPosition)PlayerPrefs.GetInt("ttp"        , (int)tooltipPosition);
        waterReflections   = (Reflections)PlayerPrefs.GetInt("waterReflections", (int)waterReflections);
        grassType          = (GrassType)PlayerPrefs.GetInt("grassType"    , (int)grassType);
        radarType          = (RadarType)PlayerPrefs.GetInt("radar"        , (int)radarType);
        radarColor         = (RadarColor)PlayerPrefs.GetInt("radarC"        , (int)radarColor);
        mInvertMouse       = PlayerPrefs.GetInt("invMouse"          , 0 ) == 1;
        mShadows           = PlayerPrefs.GetInt("shadows"    , 1) == 1;
        mShadowBias        = PlayerPrefs.GetFloat("shadowBias"      , 0.06f);

        // Applied unconditionally because assigning mShadows directly skipped the shadowsOption
        // setter that normally does this.
        QualitySettings.shadows = mShadows ? ShadowQuality.All : ShadowQuality.Disable;
    }

	private void OnClick ()
	{
		// Acts only for touch ID -1. It then toggles the options window, passing this object so
		// the window lists this component's options.
		if (UICamera.currentTouchID == -1)
		{
			if (UIOptionsWindow.isShowing)
			{
				UIOptionsWindow.Hide();
			}
			else
			{
				UIOptionsWindow.Show(gameObject);
			}
		}
	}

	private void Update ()
	{
		// Names the file after the local time in "yyyy MM dd HH mm ss" form, under Screenshots in
		// the documents path. Missing folders are created first, and the tap sound plays only if
		// GameAudio.instance exists.
		if (screenshotKey.isPressed)
		{
			DateTime time = DateTime.Now;
			string fn = time.ToString("yyyy MM dd HH mm ss") + ".png";
			fn = Tools.GetDocumentsPath("Screenshots/" + fn);
			Tools.CreatePath(fn);
			Application.CaptureScreenshot(fn);
			UIGameChat.AddMisc("Captured " + fn, Color.gray);
			if (GameAudio.instance != null) GameAudio.Play(GameAudio.instance.tap, 1f);
		}

		if (hideUIKey.isPressed)
		{
			GameWindows win = GameWindows.instance;
			// Any nonzero alpha goes to 0, and 0 goes back to 1.
			if (win != null && win.root != null) win.root.alpha = (win.root.alpha == 0f) ? 1f : 0f;
		}

		if (playerListKey.isPressed) {
			GameWindows win = GameWindows.instance;
			if (win != null) {
				// If the player list is already the current window it goes back; otherwise it is
				// shown.
				if (UIWindow.current == win.playerList ) UIWindow.GoBack(true);
				else UIWindow.Show( win.playerList, false ); 
			}
		}

		if (TNManager.isConnected && !TNServerInstance.isLocal)
		{
			// On a remote server, a local mCreativeServer that the server config does not confirm
			// is passed to Game.MAC with a message.
			if (mCreativeServer && !GameServerConfig.creativeModeOption) Game.MAC("Tried to force the creative mode option");
		}

        // Counts frames until more than half a second has passed, then rounds the rate. For
        // example, 31 frames in 0.51 s gives 60.78, so mFPS is 61 and frameTime is about 0.0164 s.
        ++mCounter;
        mElapsed += Time.deltaTime; 

        if (mElapsed > 0.5f)
        {
            mFPS = Mathf.RoundToInt(mCounter / mElapsed);
            // A single frame longer than 2 s rounds to 0 FPS, which gives a frameTime of 1000.
            frameTime = (mFPS > 0) ? 1f / mFPS : 1000f;
            mElapsed = 0f;
            mCounter = 0;
        }

        // A loading screen resets the low-FPS timer, and an mFPS of 0 (no sample yet) skips the
        // check.
        if (UILoadingScreen.isVisible)
        {
            mLowFPSStart = -1f;
        }
        else if (mFPS != 0)
        {
            if (mFPS < 10 && !UILoadingScreen.isVisible)
            {
                // -1 marks no low-FPS streak in progress. The first slow sample starts one, and
                // any sample at 10 FPS or more clears it.
                if (mLowFPSStart == -1f)
                {
                    mLowFPSStart = Time.time;
                }
                else if (mAutoDegrade && Time.time - mLowFPSStart > 20f)
                {
                    // After more than 20 s below 10 FPS this runs once per component. Shadows go
                    // off through shadowsOption and are saved. Grass and reflections are set on
                    // the fields directly, so they are neither saved nor refreshed in grass and
                    // ocean.
                    mAutoDegrade = false;
                    shadowsOption = false;
                    grassType = GameOptions.GrassType.None;
                    waterReflections = GameOptions.Reflections.Low;
                    mLowFPSStart = -1f;
                }
            }
            else
            {
                mLowFPSStart = -1f;
            }
        }
    }

    /// <summary>
    /// Per-instance FPS sampling state; mAutoDegrade limits the fallback in Update to a single run.
    /// </summary>
    [NonSerialized]
    private int mFPS = 0;
    [NonSerialized]
    private int mCounter = 0;
    [NonSerialized]
    private float mElapsed = 0f;
    [NonSerialized]
    private float mLowFPSStart = -1f;
    [NonSerialized]
    private bool mAutoDegrade = true;

    /// <summary>
    /// Get the text on temperature.
    /// </summary>

    static public string GetTemperatureText(double kelvin)
	{
		// Input is always Kelvin, and N0 rounds to whole degrees with the culture's group
		// separators. For example, 300 K gives "27" in Celsius (26.85) and "80" in Fahrenheit (1.8
		// × 26.85 + 32 = 80.33).
		if (unitOfTemperature == TemperatureUnit.Kelvin) return kelvin.ToString("N0") + "[sup]o[/sup]K";
        if (unitOfTemperature == TemperatureUnit.Celsius) return (kelvin - 273.15).ToString("N0") + "[sup]o[/sup]C";
        return (1.8 * (kelvin - 273.15) + 32.0).ToString("N0") + "[sup]o[/sup]F";
    }

    static public string GetTemperatureText(double kelvin, bool highlight)
	{
		// Builds the same text as the one-argument overload, then optionally wraps it with
		// GameTools.HighlightText.
		string text = GetTemperatureText( kelvin );
		return highlight ? GameTools.HighlightText(text) : text;
	}


}
