/*
 * Gathers per-frame driving and aiming input from controller axes and keyboard bindings into
 * static fields that other code reads, and also tracks AFK state and controller rumble. One
 * persistent instance registers for control-scheme and player-data events in Awake. Start loads an
 * axis-name config and starts the AFK timer. Update then smooths `move`, sets `aim`, updates the
 * idle flag and fades vibration every frame. Axis names come from the config's "Joystick" or
 * "Keyboard" section, chosen by the current control scheme, and are looked up again whenever that
 * scheme changes.
 */
using UnityEngine;
using TNet;

namespace Drararix
{
/// <summary>
/// Abstract layer that represents the game's input.
/// </summary>

public class InputManager : MonoBehaviour
{
	/// <summary>
	/// Only the first instance registers handlers and survives scene loads; any later copy destroys
	/// its own game object in Awake.
	/// </summary>
	static InputManager mInst;

	static public Vector2 move = Vector2.zero;
	static public Vector2 aim = Vector2.zero;
	static public bool brake = false;

	static public string accelerationAxis;
	static public string steeringAxis;
	static public string aimAxisX;
	static public string aimAxisY;

	static public bool isIdle = false;
	/// <summary>
	/// After ResetAFKTimer runs, this holds an absolute Time.time deadline rather than a duration.
	/// </summary>
	static public float idleTime = 2 * 60f;
	static public bool forwardLock = false;
	/// <summary>
	/// Strongest pending rumble, from 0 to 1. Update lowers it by 2 per unscaled second, so a full
	/// 1 fades out in half a second.
	/// </summary>
	static float mVibration = 0f;
	static DataNode mData;

	// Keyboard bindings
	static KeyBinding mForward = null;
	static KeyBinding mForwardLock = null;
	static KeyBinding mReverse = null;
	static KeyBinding mLeft = null;
	static KeyBinding mRight = null;
	static KeyBinding mGoUp = null;
	static KeyBinding mGoDown = null;
	static KeyBinding mPanLeft = null;
	static KeyBinding mPanRight = null;
	static KeyBinding mStrafeLeft = null;
	static KeyBinding mStrafeRight = null;
	static KeyBinding mFocusLeft = null;
	static KeyBinding mFocusRight = null;

	/// <summary>
	/// Each binding property loads lazily on first read, falling back to the given default key when
	/// nothing is stored. Its setter both caches the value and stores it through UIGameKeyBinding.
	/// </summary>
	static public KeyBinding forwardKey
	{
		get
		{
			if (mForward == null) mForward = UIGameKeyBinding.Get("forward", KeyCode.W);
			return mForward;
		}
		set
		{
			mForward = value;
			UIGameKeyBinding.Set("forward", value);
		}
	}

	static public KeyBinding forwardKeyLock
	{
		get
		{
			if (mForwardLock == null) mForwardLock = UIGameKeyBinding.Get("autoRun", KeyCode.Insert);
			return mForwardLock;
		}
		set
		{
			mForwardLock = value;
			UIGameKeyBinding.Set("autoRun", value);
		}
	}

	static public KeyBinding reverseKey
	{
		get
		{
			if (mReverse == null) mReverse = UIGameKeyBinding.Get("reverse", KeyCode.S);
			return mReverse;
		}
		set
		{
			mReverse = value;
			UIGameKeyBinding.Set("reverse", value);
		}
	}

	static public KeyBinding leftKey
	{
		get
		{
			if (mLeft == null) mLeft = UIGameKeyBinding.Get("left", KeyCode.A);
			return mLeft;
		}
		set
		{
			mLeft = value;
			UIGameKeyBinding.Set("left", value);
		}
	}

	static public KeyBinding rightKey
	{
		get
		{
			if (mRight == null) mRight = UIGameKeyBinding.Get("right", KeyCode.D);
			return mRight;
		}
		set
		{
			mRight = value;
			UIGameKeyBinding.Set("right", value);
		}
	}

	static public KeyBinding goUpKey
	{
		get
		{
			if (mGoUp == null) mGoUp = UIGameKeyBinding.Get("goUp", KeyCode.Space);
			return mGoUp;
		}
		set
		{
			mGoUp = value;
			UIGameKeyBinding.Set("goUp", value);
		}
	}

	static public KeyBinding goDownKey
	{
		get
		{
			if (mGoDown == null) mGoDown = UIGameKeyBinding.Get("goDown", KeyCode.X);
			return mGoDown;
		}
		set
		{
			mGoDown = value;
			UIGameKeyBinding.Set("goDown", value);
		}
	}

	static public KeyBinding panLeftKey
	{
		get
		{
			if (mPanLeft == null) mPanLeft = UIGameKeyBinding.Get("panLeft", KeyCode.Q);
			return mPanLeft;
		}
		set
		{
			mPanLeft = value;
			UIGameKeyBinding.Set("panLeft", value);
		}
	}

	static public KeyBinding panRightKey
	{
		get
		{
			if (mPanRight == null) mPanRight = UIGameKeyBinding.Get("panRight", KeyCode.E);
			return mPanRight;
		}
		set
		{
			mPanRight = value;
			UIGameKeyBinding.Set("panRight", value);
		}
	}

	static public KeyBinding strafeLeftKey
	{
		get
		{
			if (mStrafeLeft == null) mStrafeLeft = UIGameKeyBinding.Get("strafeLeft", KeyCode.Z);
			return mStrafeLeft;
		}
		set
		{
			mStrafeLeft = value;
			UIGameKeyBinding.Set("strafeLeft", value);
		}
	}

	static public KeyBinding strafeRightKey
	{
		get
		{
			if (mStrafeRight == null) mStrafeRight = UIGameKeyBinding.Get("strafeRight", KeyCode.C);
			return mStrafeRight;
		}
		set
		{
			mStrafeRight = value;
			UIGameKeyBinding.Set("strafeRight", value);
		}
	}

	static public KeyBinding turnLeftKey
	{
		get
		{
			// Defaults to Shift plus A, so it shares its base key with the left binding.
			if (mFocusLeft == null) mFocusLeft = UIGameKeyBinding.Get("leftF", KeyCode.A, UIKeyBinding.Modifier.Shift);
			return mFocusLeft;
		}
		set
		{
			mFocusLeft = value;
			UIGameKeyBinding.Set("leftF", value);
		}
	}

	static public KeyBinding turnRightKey
	{
		get
		{
			if (mFocusRight == null) mFocusRight = UIGameKeyBinding.Get("rightF", KeyCode.D, UIKeyBinding.Modifier.Shift);
			return mFocusRight;
		}
		set
		{
			mFocusRight = value;
			UIGameKeyBinding.Set("rightF", value);
		}
	}

	static public void Vibrate (float amount)
	{
		// Keeps the larger of the request and the current level. For example, Vibrate(0.3) while
		// 0.6 is pending leaves 0.6, and a request of 1.5 is first clamped to 1.
		mVibration = Mathf.Max( Mathf.Clamp01(amount), mVibration);
	}

	static public void ResetAFKTimer ()
	{
		// Moves the deadline two minutes ahead. The shared "afk" data is cleared only when the
		// player was idle, so calling this every frame sends nothing extra.
		idleTime = Time.time + 2 * 60f;

		if (isIdle)
		{
			isIdle = false;
			TNManager.SetPlayerData("afk", null);
		}
	}

	/// <summary>
	/// Reads the config entry as a KeyCode name. A missing, empty or unparsable entry yields
	/// KeyCode.None.
	/// </summary>
	static KeyCode GetKeyCode (DataNode data, string bindingName)
	{
		string axis = GetAxis(data, bindingName);

		if (!string.IsNullOrEmpty(axis))
		{
			try
			{
				return (KeyCode)System.Enum.Parse(typeof(KeyCode), axis);
			}
			catch (System.Exception) { }
		}
		return KeyCode.None;
	}

	static string GetAxis (DataNode data, string bindingName)
	{
		// Returns null when either the scheme section or the named entry is missing.
		data = data.GetChild(UICamera.currentScheme == UICamera.ControlScheme.Controller ? "Joystick" : "Keyboard");

		if (data != null)
		{
			DataNode node = data.GetChild(bindingName);
			if (node != null) return node.Get<string>();
		}
		return null;
	}

	void Awake ()
	{
		if (mInst == null)
		{
			mInst = this;
			DontDestroyOnLoad(gameObject);
			// Re-reads axis names whenever the control scheme switches.
			UICamera.onSchemeChange += ResetKeyBinds;
			TNManager.onSetPlayerData += OnSetPlayerData;
		}
		else Destroy(gameObject);
	}

	void OnSetPlayerData (Player p, string path, DataNode node)
	{
		if (p == TNManager.player)
		{
			// Re-reads the local player's "afk" flag on any change to that player's data, so
			// `isIdle` follows the shared value.
			isIdle = TNManager.GetPlayerData<bool>("afk");
		}
	}

	void Start ()
	{
		byte[] buffer = ResourceLoader.LoadBytes("Config/Keybinds");

		if (buffer != null)
		{
			mData = DataNode.Read(buffer);
			// Without the config, `mData` stays null and every axis name stays null.
			// GetAxis(string) then returns 0, and only keyboard bindings move the player.
			ResetKeyBinds();
		}

		ResetAFKTimer();
	}

	void OnDestroy ()
	{
		if (mInst == this)
		{
			mInst = null;
			UICamera.onSchemeChange -= ResetKeyBinds;
			TNManager.onSetPlayerData -= OnSetPlayerData;
			// Stops any rumble still running when the singleton goes away.
			InControl.InputManager.ActiveDevice.Vibrate(0f);
		}
	}

	static public void ResetKeyBinds ()
	{
		if (mData != null)
		{
			accelerationAxis = GetAxis(mData, "Acceleration Axis");
			steeringAxis = GetAxis(mData, "Steering Axis");
			aimAxisX = GetAxis(mData, "Aim Axis X");
			aimAxisY = GetAxis(mData, "Aim Axis Y");
		}
	}

	void OnPress (GameObject go, bool press)
	{
		ResetAFKTimer();
	}

	static public float GetAxis (string name)
	{
		// An empty name reads as 0. Input also reads as 0 while a text field has focus, so typing
		// does not steer.
		if (string.IsNullOrEmpty(name)) return 0f;
		if (UICamera.inputHasFocus) return 0f;
		return UICamera.GetAxis(name);
	}

	void Update ()
	{
		// Despite its name, this first holds the controller stick values; the keyboard keys below
		// overwrite them.
		Vector2 keyboard = Vector2.zero;

		// Controller always overrides the keyboard
		if (!UICamera.ignoreControllerInput)
		{
			keyboard.x = GetAxis(steeringAxis);
			keyboard.y = GetAxis(accelerationAxis);

			// A squared length above 0.1 means a stick deflection of roughly 0.32 or more. Smaller
			// drift does not switch the scheme.
			if (keyboard.sqrMagnitude > 0.1f)
			{
				UICamera.currentScheme = UICamera.ControlScheme.Controller;
			}
		}

		// A press of the lock key toggles auto-forward. While the lock is on, a press of forward
		// or reverse cancels it.
		if (forwardKeyLock.isPressed)
		{
			forwardLock = !forwardLock;
		}
		else if (forwardLock)
		{
			if (forwardKey.isPressed || reverseKey.isPressed)
			{
				forwardLock = false;
			}
		}

		// When both keys are held, the later assignment wins: right beats left, and reverse beats
		// forward or the lock.
		if (leftKey.isHeld) keyboard.x = -1f;
		if (rightKey.isHeld) keyboard.x = 1f;

		if (forwardLock || forwardKey.isHeld) keyboard.y = 1f;
		if (reverseKey.isHeld) keyboard.y = -1f;

		// Movement
		float amount = Time.deltaTime * 4f;
		// Approaches the target at 4 units per second, so going from 0 to full input takes 0.25 s
		// (about 0.067 per frame at 60 fps).
		move.x = Mathf.MoveTowards(move.x, keyboard.x, amount);
		move.y = Mathf.MoveTowards(move.y, keyboard.y, amount);

		// Aim
		aim.x = 0f;
		// Aim is reset every frame and set only when the stick passes the same threshold, so small
		// deflections read as zero aim.
		aim.y = 0f;

		if (!UICamera.ignoreControllerInput)
		{
			keyboard.x = GetAxis(aimAxisX);
			keyboard.y = GetAxis(aimAxisY);

			if (keyboard.sqrMagnitude > 0.1f)
			{
				UICamera.currentScheme = UICamera.ControlScheme.Controller;
				aim.x = keyboard.x;
				aim.y = keyboard.y;
			}
		}

		// AFK detection
		if (move.sqrMagnitude > 0.1f || UnityEngine.Input.anyKeyDown || UICamera.CountInputSources() != 0)
		{
			// Movement, any key press or an active UICamera input source postpones AFK. Otherwise,
			// once the deadline passes, the flag is set and shared a single time.
			ResetAFKTimer();
		}
		else if (idleTime < Time.time && !isIdle)
		{
			isIdle = true;
			TNManager.SetPlayerData("afk", true);
		}

		if (mVibration != 0f)
		{
			// Uses unscaled time so rumble still fades while the game's time scale is paused.
			float delta = Time.unscaledDeltaTime * 2f;
			mVibration = Mathf.Clamp01(mVibration - delta);

			// The level decays under any scheme but is sent to the device only under Controller.
			// On the frame it reaches 0, that 0 is sent too, which stops the motor.
			if (UICamera.currentScheme == UICamera.ControlScheme.Controller)
			{
				InControl.InputManager.ActiveDevice.Vibrate(mVibration);
			}
		}
	}
}
}
