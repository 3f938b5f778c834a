// Stand-in for the engine's Input and KeyCode: no device is attached, so nothing is down unless the host presses it.
using System.Collections.Generic;

namespace UnityEngine
{
/// <summary>
/// Keyboard and mouse state, as pressed through Host.PressKey and scrolled through Host.Scroll.
/// </summary>

static public class Input
{
	static internal HashSet<KeyCode> mHeld = new HashSet<KeyCode>();
	static internal HashSet<KeyCode> mDown = new HashSet<KeyCode>();
	static internal Vector2 mScroll;
	static bool mHooked;

	/// <summary>
	/// A press counts as "down" until the end of the next frame that ends.
	/// </summary>

	static internal void Hook ()
	{
		if (mHooked) return;
		mHooked = true;
		Host.onFrameEnd += () => { mDown.Clear(); mScroll = Vector2.zero; };
	}

	/// <summary>
	/// Scroll this frame.
	/// </summary>

	static public Vector2 mouseScrollDelta { get { return mScroll; } }

	/// <summary>
	/// Whether any key or button is held.
	/// </summary>

	static public bool anyKey { get { return mHeld.Count != 0; } }

	/// <summary>
	/// Whether any key or button went down this frame.
	/// </summary>

	static public bool anyKeyDown { get { return mDown.Count != 0; } }

	/// <summary>
	/// Whether the key is held.
	/// </summary>

	static public bool GetKey (KeyCode key) { return mHeld.Contains(key); }

	/// <summary>
	/// Whether the key went down this frame.
	/// </summary>

	static public bool GetKeyDown (KeyCode key) { return mDown.Contains(key); }

	/// <summary>
	/// A virtual axis: "Mouse ScrollWheel" follows the scroll; no other axis has a device behind it.
	/// </summary>

	static public float GetAxis (string axisName) { return axisName == "Mouse ScrollWheel" ? mScroll.y : 0f; }
}

/// <summary>
/// Keys and mouse buttons.
/// </summary>

public enum KeyCode
{
	None = 0, Backspace = 8, Tab = 9, Clear = 12, Return = 13, Pause = 19, Escape = 27, Space = 32,
	Exclaim = 33, DoubleQuote = 34, Hash = 35, Dollar = 36, Ampersand = 38, Quote = 39, LeftParen = 40, RightParen = 41,
	Asterisk = 42, Plus = 43, Comma = 44, Minus = 45, Period = 46, Slash = 47,
	Alpha0 = 48, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9,
	Colon = 58, Semicolon = 59, Less = 60, Equals = 61, Greater = 62, Question = 63, At = 64,
	LeftBracket = 91, Backslash = 92, RightBracket = 93, Caret = 94, Underscore = 95, BackQuote = 96,
	A = 97, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
	Delete = 127,
	Keypad0 = 256, Keypad1, Keypad2, Keypad3, Keypad4, Keypad5, Keypad6, Keypad7, Keypad8, Keypad9,
	KeypadPeriod = 266, KeypadDivide, KeypadMultiply, KeypadMinus, KeypadPlus, KeypadEnter, KeypadEquals,
	UpArrow = 273, DownArrow, RightArrow, LeftArrow, Insert, Home, End, PageUp, PageDown,
	F1 = 282, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12, F13, F14, F15,
	Numlock = 300, CapsLock = 301, ScrollLock = 302,
	RightShift = 303, LeftShift, RightControl, LeftControl, RightAlt, LeftAlt, RightCommand, LeftCommand,
	RightApple = 309, LeftApple = 310, LeftWindows = 311, RightWindows = 312, AltGr = 313,
	Help = 315, Print = 316, SysReq = 317, Break = 318, Menu = 319,
	Mouse0 = 323, Mouse1, Mouse2, Mouse3, Mouse4, Mouse5, Mouse6,
}
}
