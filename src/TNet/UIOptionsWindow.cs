/*
 * Builds one options window and fills it from a single MonoBehaviour, or from up to two
 * GameObjects, filtered by category. Static entry points go through the one live instance:
 * ShowOptions collects GameOption entries, sorts them by sortingOrder, and calls CreateUIElement
 * to spawn one prefab widget per option under the grid. Each Add method wires the widget's change
 * event to write the option value back, and adds a closure to mOnUpdate that pulls the current
 * value into the widget. Update polls every frame: it hides the window when the target is gone,
 * captures a key press while a key-binding option waits, resets state once another window is
 * current, and re-runs ShowOptions on a flagged refresh or idle input. mSetOption is cleared while
 * mOnUpdate runs, so change events raised by that sync do not write values back.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace TNet
{
	/// <summary>
	/// Window that shows and edits the options exposed by the selected object.
	/// </summary>

	public class UIOptionsWindow : MonoBehaviour
	{
		/// <summary>
		/// Prefabs instantiated under the grid, one per widget kind. AddElement skips any kind
		/// whose prefab is unassigned, and the input prefab is the fallback for any type that no
		/// earlier branch handled.
		/// </summary>
		public GameObject labelPrefab;
		public GameObject togglePrefab;
		public GameObject sliderPrefab;
		public GameObject inputPrefab;
		public GameObject listPrefab;
		public GameObject buttonPrefab;
		public GameObject keybindPrefab;
		/// <summary>
		/// NGUI panel shown through UIWindow. isShowing compares UIWindow.current to it, and Update
		/// treats any other current window as this one having closed.
		/// </summary>
		public UIPanel window;
		public UIGrid grid;
		public UILabel title;
		public EnvelopContent envelop;

		/// <summary>
		/// Options gathered for the current target, kept sorted by sortingOrder. Clear empties it
		/// whenever the target or category changes.
		/// </summary>
		[System.NonSerialized] List<GameOption> mCollectedOptions = new List<GameOption>();
		/// <summary>
		/// Set by Refresh and by widget callbacks after a value change, so the next idle Update
		/// rebuilds the list even when the target is unchanged.
		/// </summary>
		[System.NonSerialized] bool mRefresh = false;
		/// <summary>
		/// Targets and category of the last ShowOptions call. Comparing against them decides
		/// whether the list is rebuilt or only resynchronised.
		/// </summary>
		[System.NonSerialized] GameObject mPrimaryTarget;
		[System.NonSerialized] GameObject mSecondaryTarget;
		[System.NonSerialized] MonoBehaviour mMB;
		[System.NonSerialized] string mCat;
		/// <summary>
		/// False only while mOnUpdate runs, so change events raised by pushing option values into
		/// widgets are not written back to the options.
		/// </summary>
		[System.NonSerialized] bool mSetOption = true;
		/// <summary>
		/// Last text written to the title label, letting UpdateTitle skip relabelling and
		/// re-enveloping when nothing changed.
		/// </summary>
		[System.NonSerialized] string mLastTitleText = string.Empty;
		/// <summary>
		/// Title passed to Show. When non-empty it overrides any derived title in UpdateTitle.
		/// </summary>
		[System.NonSerialized] string mExplicitTitle;

		/// <summary>
		/// Alternative mechanism for referencing either gameObject or monobehaviors
		/// </summary>

		[System.NonSerialized] UnityEngine.Object mTarget;

		/// <summary>
		/// If the current selection supports subscribing to an OnUpdate delegate, this is how the reference gets stored.
		/// </summary>

		[System.NonSerialized] System.Action mOnUpdate;

		/// <summary>
		/// Invoked by Update on the first frame another window is current, then cleared, so each
		/// assignment fires at most once.
		/// </summary>
		public static System.Action onHideWindow;

		/// <summary>
		/// Null whenever this window is not the current UIWindow, even if a target is still stored.
		/// </summary>
		public static UnityEngine.Object target { get { return isShowing ? mInst.mTarget : null; } }

		public static bool isShowing
		{
			get
			{
				return mInst != null && UIWindow.current != null && UIWindow.current == mInst.window;
			}
		}

		/// <summary>
		/// Single live instance, set in Awake; every static entry point does nothing while it is
		/// null.
		/// </summary>
		static UIOptionsWindow mInst = null;

		void Awake() { mInst = this; }
		/// <summary>
		/// Clears the reference only if it still points here, so a newer instance's registration is
		/// not undone.
		/// </summary>
		void OnDestroy() { if (mInst == this) mInst = null; }

		/// <summary>
		/// Regenerate the options menu on the next update.
		/// </summary>

		static public void Refresh() { if (mInst != null) mInst.mRefresh = true; }

		/// <summary>
		/// Re-enables escape handling after key capture. Callers run it through Invoke with a short
		/// delay, so it takes effect after the current frame's key handling.
		/// </summary>
		void AllowEscape ()
		{
			GameWindows.reactToEscape = true;
		}

		void Update ()
		{
			// Unity objects compare false once destroyed, so a missing or destroyed target closes
			// the window while it is still current.
			if (!mTarget && window != null && UIWindow.current == window)
			{
				UIWindow.Hide(window);
				return;
			}

			// While a key-binding option waits for input, losing the window cancels the capture.
			// Otherwise the first key press other than a left click is taken, ignoring the frame
			// in which the bind button was clicked.
			if (mBindOption != null)
			{
				if (UIWindow.current != window)
				{
					mBindOption = null;
					UIStatusBar.Hide(false);
					Invoke("AllowEscape", 0.001f);
				}
				else if (Input.anyKeyDown && Time.frameCount != mStartFrame && !UICamera.GetKeyDown(KeyCode.Mouse0))
				{
					// Escape or right click stores an empty KeyBinding, which clears the binding.
					if (UICamera.GetKeyDown(KeyCode.Escape) || UICamera.GetKeyDown(KeyCode.Mouse1))
					{
						mBindOption.value = new KeyBinding();
						mBindOption = null;
						UIStatusBar.Hide(false);
						mRefresh = true;
					}
					else
					{
						// Scans NGUITools.keys for the pressed key and skips pure modifier keys.
						// For example, holding Shift and then pressing F stores F with the active
						// modifier, rather than Shift alone.
						for (int i = 0, imax = NGUITools.keys.Length; i < imax; ++i)
						{
							KeyCode key = NGUITools.keys[i];

							if (UICamera.GetKeyDown(key))
							{
								if (key == KeyCode.LeftAlt ||
									key == KeyCode.RightAlt ||
									key == KeyCode.LeftShift ||
									key == KeyCode.RightShift ||
									key == KeyCode.LeftControl ||
									key == KeyCode.RightControl ||
									key == KeyCode.LeftApple ||
									key == KeyCode.RightApple)
									continue;

								mBindOption.value = new KeyBinding(key, UIKeyBinding.GetActiveModifier());
								mBindOption = null;
								UIStatusBar.Hide(false);
								mRefresh = true;
								break;
							}
						}
					}
					// Runs after either branch, so escape handling is re-enabled once any
					// qualifying key press has been processed.
					Invoke("AllowEscape", 0.001f);
				}
			}

			// Once the window is no longer current, per-target state is reset, including the
			// static reentrancy flag, so a later Show starts a fresh list.
			if (UIWindow.current != window)
			{
				mInsideShowOptions = false;
				mPrimaryTarget = null;
				mSecondaryTarget = null;
				mTarget = null;

				if (onHideWindow != null)
				{
					onHideWindow();
					onHideWindow = null;
				}
				return;
			}

			// Resync waits until UICamera reports no active input sources. It then runs on a
			// flagged refresh, or whenever no key is held and no input field has focus, so widget
			// values are re-read on every idle frame.
			if (UICamera.CountInputSources() == 0)
			{
				if (mRefresh || (!Input.anyKey && !UICamera.inputHasFocus))
				{
					// Dispatches on the stored target's type. GameObject targets reuse both stored
					// targets, MonoBehaviour targets use the other overload, and anything else
					// hides the window.
					if (mTarget != null)
					{
						if (mTarget is GameObject)
						{
							ShowOptions(mPrimaryTarget, mSecondaryTarget, mCat, string.IsNullOrEmpty(mExplicitTitle) ? mExplicitTitle : null);
						}
						else if (mTarget is MonoBehaviour)
						{
							ShowOptions(mTarget as MonoBehaviour, mCat, string.IsNullOrEmpty(mExplicitTitle) ? mExplicitTitle : null);
						}
						else Hide();
					}
					else Hide();
					mRefresh = false;
				}
			}
		}

		/// <summary>
		/// Show the specified game object's options.
		/// </summary>

		static public void Show (GameObject go, string category = null) { if (mInst != null) { mInst.mExplicitTitle = null; mInst.ShowOptions(go, null, category, null); } }
		/// <summary>
		/// Each overload stores the explicit title before calling ShowOptions, so later idle
		/// refreshes from Update keep it. Passing a null GameObject ends in the hide path, because
		/// no options are collected.
		/// </summary>
		static public void Show (string title, GameObject go, string category = null) { if (mInst != null) { mInst.mExplicitTitle = title; mInst.ShowOptions(go, null, category, title); } }
		static public void Show (string title, MonoBehaviour mb, string category = null) { if (mInst != null) { mInst.mExplicitTitle = title; mInst.ShowOptions(mb, category, title); } }
		static public void Show (GameObject primary, GameObject secondary, string category = null) { if (mInst != null) { mInst.mExplicitTitle = null; mInst.ShowOptions(primary, secondary, category, null); } }
		static public void Show (string title, GameObject primary, GameObject secondary, string category = null) { if (mInst != null) { mInst.mExplicitTitle = title; mInst.ShowOptions(primary, secondary, category, title); } }

		/// <summary>
		/// Hide the window, clearing out the reference.
		/// </summary>

		static public void Hide () { if (mInst != null) mInst.ShowOptions(null, null, null); }

		/// <summary>
		/// Static reentrancy guard: while it is set, ShowOptions returns immediately, so nested
		/// calls made during a rebuild are ignored.
		/// </summary>
		static bool mInsideShowOptions = false;

		/// <summary>
		/// Clear all the buttons.
		/// </summary>

		void Clear ()
		{
			// Also cancels any key capture and restores escape handling, since the widget being
			// bound is about to be destroyed.
			mBindOption = null;
			GameWindows.reactToEscape = true;
			mCollectedOptions.Clear();

			// The update delegates refer to the removed elements, so they are no longer valid
			mOnUpdate = null;

			if (grid != null)
			{
				Transform t = grid.transform;
				// Walks children from last to first and detaches each before Destroy. Destroy is
				// deferred to the end of the frame, so the grid no longer lists these children
				// during this frame's rebuild.
				for (int i = t.childCount; i > 0; )
				{
					Transform child = t.GetChild(--i);
					child.parent = null;
					Destroy(child.gameObject);
				}
			}
		}

		/// <summary>
		/// Get a proper title for the object.
		/// </summary>

		string GetTitle (GameObject obj)
		{
			// Prefers a FactionObject's tooltip title, then an IInventoryItem's, and falls back to
			// the object's name, localized and upper-cased.
			if (obj == null) return string.Empty;
			FactionObject fo = obj.GetComponent<FactionObject>();
			if (fo != null) return fo.tooltipTitle;
			IInventoryItem ii = obj.GetComponent<IInventoryItem>();
			return (ii != null) ? ii.tooltipTitle : Localization.Get(obj.name, true).ToUpper();
		}

		/// <summary>
		/// Update the options window's title.
		/// </summary>

		void UpdateTitle (string text)
		{
			// Priority order: the explicit title from Show, then the argument, then the GameObject
			// target's title, then the localized word Options.
			if (!string.IsNullOrEmpty(mExplicitTitle))
			{
				text = mExplicitTitle;
			}
			else if (string.IsNullOrEmpty(text))
			{
				if (mTarget != null && mTarget is GameObject)
				{
					text = GetTitle(mTarget as GameObject);
				}
				else
				{
					text = Localization.Get("Options", true).ToUpper();
				}
			}

			// The envelope is re-executed only when the text actually changes, because only a new
			// label needs the background resized.
			if (title != null && mLastTitleText != text)
			{
				mLastTitleText = text;
				title.text = text;

				if (envelop != null)
				{
					envelop.Execute();
				}
			}
		}

		/// <summary>
		/// Hide the menu if the click occurs outside its bounds.
		/// </summary>

		void OnPress (GameObject go, bool isPressed)
		{
			// Registered while the window is shown. A press on anything outside the window's
			// hierarchy unsubscribes, hides the window and drops the target.
			if (isPressed && window != null && !go.transform.IsChildOf(window.transform))
			{
				UICamera.onPress -= OnPress;
				UIWindow.Hide(window);
				mTarget = null;
			}
		}

		/// <summary>
		/// Orders options ascending by sortingOrder, so an option with order 0 comes before one
		/// with order 5.
		/// </summary>
		static int Compare (GameOption a, GameOption b) { return a.sortingOrder.CompareTo(b.sortingOrder); }

		/// <summary>
		/// Populate the options based on the specified monobehaviour's options.
		/// </summary>

		void ShowOptions (MonoBehaviour mb, string category, string title = null)
		{
			// Returns at once while another ShowOptions is running, or when there is no grid to
			// hold widgets.
			if (mInsideShowOptions || grid == null) return;
			mInsideShowOptions = true;
			bool newOptionList = false;
			GameObject parent = grid.gameObject;

			// Rebuilds only when forced or when the target or category changed. Otherwise the
			// existing widgets are just resynchronised below.
			if (mRefresh || mMB != mb || mCat != category)
			{
				newOptionList = true;
				mMB = mb;
				mPrimaryTarget = null;
				mSecondaryTarget = null;
				mCat = category;
				mTarget = mb;
				Clear();

				// Automatically fills the list of fields
				if (mMB) mMB.GetOptions<GameOption>(mCollectedOptions, category);

				if (mCollectedOptions.size > 0)
				{
					mCollectedOptions.Sort(Compare);

					for (int i = 0; i < mCollectedOptions.size; ++i)
					{
						var opt = mCollectedOptions.buffer[i];
						// Widgets are made only for options that lack one. An option
						// CreateUIElement could not build is logged and removed, and i steps back
						// so the entry shifted into its slot is not skipped.
						if (opt.uiComponent == null)
						{
							CreateUIElement(opt, parent);
							if (opt.uiComponent == null)
							{
								Debug.LogError("Failed to create a UI element for " + opt.name + " (" + opt.value.GetType() + ")", this);
								mCollectedOptions.RemoveAt(i--);
							}
						}
					}
				}
				else
				{
					// With no options there is nothing to show, so the target is treated as null
					// and the window hides.
					mMB = null;
					mb = null;
				}
			}

			if (mb == null)
			{
				UICamera.onPress -= OnPress;
				if (window != null) UIWindow.Hide(window);
				mPrimaryTarget = null;
				mSecondaryTarget = null;
				mInsideShowOptions = false;
				mTarget = null;
				return;
			}

			// Pushes current option values into every widget with mSetOption off, so the widgets'
			// own change handlers do not write them back.
			if (mOnUpdate != null)
			{
				mSetOption = false;
				mOnUpdate();
				mSetOption = true;
			}

			// Update all the options
			for (int i = 0; i < mCollectedOptions.size; ++i)
			{
				var opt = mCollectedOptions.buffer[i];
				// Each option's widgets follow isValid. Any visibility change marks the layout
				// dirty, so the grid repositions with hidden entries skipped.
				bool valid = opt.isValid;

				for (int b = 0; b < opt.gos.size; ++b)
				{
					var go = opt.gos.buffer[b];

					if (go.activeSelf != valid)
					{
						newOptionList = true;
						go.SetActive(valid);
					}
				}

				opt.InvokeOnUpdateUI();
			}

			if (newOptionList)
			{
				// Sorting None keeps the child order created from the sorted option list instead
				// of reordering the children; draw calls are built immediately so the new widgets
				// render this frame.
				grid.sorting = UIGrid.Sorting.None;
				grid.hideInactive = true;
				grid.Reposition();
				NGUITools.ImmediatelyCreateDrawCalls(parent);
			}

			UpdateTitle(title);

			for (int i = 0; i < mCollectedOptions.size; ++i)
			{
				var opt = mCollectedOptions.buffer[i];

				// Tooltip text is refreshed on every pass; an empty tooltipText leaves the
				// previous text in place.
				if (opt != null && opt.tooltip)
				{
					string txt = opt.tooltipText;
					if (!string.IsNullOrEmpty(txt)) opt.tooltip.text = txt;
				}
			}

			// On first appearance the envelope also measures disabled children, and the window is
			// shown and fitted on screen near the last pointer position. Later rebuilds while the
			// window is shown envelop only enabled children.
			if (window != null && UIWindow.current != window)
			{
				if (newOptionList && envelop != null)
				{
					envelop.ignoreDisabled = false;
					envelop.Execute();
				}

				UICamera.onPress += OnPress;
				UIWindow.Show(window, false);
				Camera cam = UICamera.FindCameraForLayer(window.gameObject.layer).cachedCamera;
				NGUITools.FitOnScreen(cam, window.cachedTransform,
					envelop != null ? envelop.transform : window.cachedTransform, UICamera.lastEventPosition, false);
				UICamera.CancelNextTooltip();
			}
			else if (newOptionList && envelop != null)
			{
				envelop.ignoreDisabled = true;
				envelop.Execute();
			}

			mInsideShowOptions = false;
			mRefresh = false;
		}

		/// <summary>
		/// Populate the options based on the options of the 2 objects.
		/// </summary>

		void ShowOptions (GameObject primary, GameObject secondary, string category, string title = null)
		{
			// Follows the same flow as the MonoBehaviour overload, but tracks two GameObject
			// targets instead of one component.
			if (mInsideShowOptions || grid == null) return;
			mInsideShowOptions = true;
			bool newOptionList = false;
			GameObject parent = grid.gameObject;

			if (mRefresh || mPrimaryTarget != primary || mSecondaryTarget != secondary || mCat != category)
			{
				newOptionList = true;
				mPrimaryTarget = primary;
				mSecondaryTarget = secondary;
				mMB = null;
				mCat = category;
				mTarget = null;
				Clear();

				// The elements are found among the window's active children: a window another one has faded out is
				// activated first, unseen until it is shown
				if (window != null && !window.gameObject.activeSelf) { window.alpha = 0f; window.gameObject.SetActive(true); }

				// Automatically fill the list of fields
				if (primary != null)
				{
					// The primary becomes mTarget when present. The secondary is read only if it
					// is a different object, so passing the same object twice collects no
					// duplicates, and it becomes mTarget only when there is no primary.
					mTarget = primary;
					primary.GetOptions<GameOption>(mCollectedOptions, category);
				}

				if (secondary != null && secondary != primary)
				{
					if (mTarget == null) mTarget = secondary;
					secondary.GetOptions<GameOption>(mCollectedOptions, category);
				}

				if (mCollectedOptions.size > 0)
				{
					mCollectedOptions.Sort(Compare);

					for (int i = 0; i < mCollectedOptions.size; ++i)
					{
						var opt = mCollectedOptions.buffer[i];
						if (opt.uiComponent == null)
						{
							CreateUIElement(opt, parent);
							if (opt.uiComponent == null)
							{
								Debug.LogError("Failed to create a UI element for " + opt.name + " (" + opt.value.GetType() + ")", this);
								mCollectedOptions.RemoveAt(i--);
							}
						}
					}
				}
				else
				{
					// With no options, both targets are treated as absent so the hide path below
					// runs.
					primary = null;
					secondary = null;
				}
			}

			if (primary == null && secondary == null)
			{
				UICamera.onPress -= OnPress;
				if (window != null) UIWindow.Hide(window);
				mPrimaryTarget = null;
				mSecondaryTarget = null;
				mInsideShowOptions = false;
				mTarget = null;
				return;
			}

			if (mOnUpdate != null)
			{
				mSetOption = false;
				mOnUpdate();
				mSetOption = true;
			}

			// Update all the options
			for (int i = 0; i < mCollectedOptions.size; ++i)
			{
				var opt = mCollectedOptions.buffer[i];
				bool valid = opt.isValid;

				for (int b = 0; b < opt.gos.size; ++b)
				{
					var go = opt.gos.buffer[b];

					if (go.activeSelf != valid)
					{
						newOptionList = true;
						go.SetActive(valid);
					}
				}

				opt.InvokeOnUpdateUI();
			}

			if (newOptionList)
			{
				grid.sorting = UIGrid.Sorting.None;
				grid.hideInactive = true;
				grid.Reposition();
				NGUITools.ImmediatelyCreateDrawCalls(parent);
			}

			UpdateTitle(title);

			for (int i = 0; i < mCollectedOptions.size; ++i)
			{
				var opt = mCollectedOptions.buffer[i];

				if (opt != null && opt.tooltip)
				{
					string txt = opt.tooltipText;
					if (!string.IsNullOrEmpty(txt)) opt.tooltip.text = txt;
				}
			}

			if (window != null && UIWindow.current != window)
			{
				if (newOptionList && envelop != null)
				{
					envelop.ignoreDisabled = false;
					envelop.Execute();
				}

				UICamera.onPress += OnPress;
				UIWindow.Show(window, false);
				Camera cam = UICamera.FindCameraForLayer(window.gameObject.layer).cachedCamera;
				NGUITools.FitOnScreen(cam, window.cachedTransform,
					envelop != null ? envelop.transform : window.cachedTransform, UICamera.lastEventPosition, false);
				UICamera.CancelNextTooltip();
			}
			else if (newOptionList && envelop != null)
			{
				envelop.ignoreDisabled = true;
				envelop.Execute();
			}

			mInsideShowOptions = false;
			mRefresh = false;
		}

		/// <summary>
		/// Create a UI element matching the specified option.
		/// </summary>

		void CreateUIElement (GameOption source, GameObject parent)
		{
			// Options with a method become buttons. Otherwise a null value is replaced with an
			// empty string, an empty array or a default instance of the property type; a failing
			// constructor logs and creates nothing.
			if (source.target == null)
			{
				Debug.LogError("Target is missing on " + source.name);
				return;
			}

			if (source.method != null)
			{
				AddButton(source, parent, source.target.gameObject);
			}
			else
			{
				var type = source.property.type;
				object val = source.value;

				if (val == null)
				{
					if (type == typeof(string)) val = string.Empty;
					else if (type == typeof(string[])) val = new string[0];
					else
					{
						try { val = System.Activator.CreateInstance(type); }
						catch (Exception ex) { Debug.LogError(ex.Message); return; }
					}
				}

				// Each element of a string array gets its own label, named with the option name
				// and index. Only the first label shows the caption, so the array reads as one
				// captioned block.
				if (type == typeof(string[]))
				{
					var sa = (string[])val;

					for (int i = 0, imax = sa.Length; i < imax; ++i)
					{
						var sv = sa[i];
						var lbl = AddLabel(source, parent, sv);

						if (lbl != null)
						{
							lbl.name = source.name + " " + i;
							Transform t = lbl.transform.Find("Caption");
							var cap = (t != null) ? t.GetComponent<UILabel>() : null;
							if (cap != null) cap.text = (i == 0) ? source.captionText : string.Empty;
						}
					}
				}
				else AddElement(source, parent, source.target.gameObject, val, type);
			}
		}

		/// <summary>
		/// Add a UI option corresponding to the specified type and value.
		/// </summary>

		void AddElement (GameOption source, GameObject parent, GameObject target, object value, System.Type type)
		{
			// The toggle is tried first, and each later branch runs only while source.go is still
			// null, so the first match wins. AddInput catches whatever is left, including a float
			// without a range and a string without a StringEnumAttribute, since those branches
			// return early.
			if (type == typeof(bool) && togglePrefab != null) AddToggle(source, parent, target, value);
			if ((source.go == null) && type == typeof(float) && sliderPrefab != null) AddSlider(source, parent, target, value);
			if ((source.go == null) && type == typeof(KeyBinding) && keybindPrefab != null) AddKeyBinding(source, parent, target, value);
			if ((source.go == null) && type.IsEnum && listPrefab != null) AddEnum(source, parent, target, value, source.localized);
			if ((source.go == null) && type == typeof(string) && listPrefab != null) AddList(source, parent, target, value);
			if ((source.go == null) && inputPrefab != null) AddInput(source, parent, target, value, type);

			// Update the caption
			if (source.go != null)
			{
				// Once a widget exists it is named after the option. Its collider is disabled for
				// read-only options so it ignores clicks, and its Caption child shows the caption
				// text.
				source.go.name = source.name;

				// Read-only elements get their colliders disabled
				Collider coll = source.uiComponent.GetComponent<Collider>();
				if (coll != null) coll.enabled = !source.isReadOnly;

				Transform t = source.go.transform.Find("Caption");
				var cap = (t != null) ? t.GetComponent<UILabel>() : null;
				if (cap != null) cap.text = source.captionText;
			}
		}

		/// <summary>
		/// Add a UI Button for the specified option.
		/// </summary>

		void AddButton (GameOption opt, GameObject parent, GameObject target)
		{
			// A click invokes the option's method on its target and flags a refresh, so the
			// rebuilt list reflects the result.
			opt.go = NGUITools.AddChild(parent, buttonPrefab);

			var uiButton = opt.go.GetComponentInChildren<UIButton>();
			opt.uiComponent = uiButton;
			var label = uiButton.GetComponentInChildren<UILabel>();
			if (label != null) label.text = opt.captionText.ToUpper();

			EventDelegate.Add(uiButton.onClick, delegate ()
			{
				if (opt.target && !opt.isReadOnly) { opt.Invoke(opt.target); mRefresh = true; }
			});

			// isEnabled is captured once at creation, and the mOnUpdate closure reapplies it to
			// every UIButton on the widget on each sync; the other Add methods follow the same
			// pattern.
			bool isEnabled = !opt.isReadOnly;
			var buttons = opt.uiComponent.GetComponents<UIButton>();

			mOnUpdate += delegate ()
			{
				for (int i = 0; i < buttons.Length; ++i)
					buttons[i].isEnabled = isEnabled;
			};
		}

		/// <summary>
		/// Add a UI Toggle for the specified option.
		/// </summary>

		void AddToggle (GameOption opt, GameObject parent, GameObject target, object value)
		{
			opt.go = NGUITools.AddChild(parent, togglePrefab);
			UIToggle toggle = opt.go.GetComponentInChildren<UIToggle>();
			// Setting the value with instantTween on and then calling Start shows the initial
			// state without animation. Tweening is switched back on for later clicks.
			toggle.value = (bool)value;
			toggle.instantTween = true;
			toggle.Start();
			toggle.instantTween = false;
			opt.uiComponent = toggle;

			EventDelegate.Add(toggle.onChange, delegate ()
			{
				if (mSetOption && opt.target && !opt.isReadOnly)
				{
					// Writes the new value, then sets the toggle from the stored value without
					// notifying, so the toggle shows the value that was actually stored.
					opt.value = toggle.value;
					toggle.Set((bool)opt.value, false);
					mRefresh = true;
					// Changing this option cancels any pending key capture.
					if (mBindOption != null)
					{
						HideBindOption();
					}
				}
			});

			bool isEnabled = !opt.isReadOnly;
			var buttons = opt.uiComponent.GetComponents<UIButton>();

			mOnUpdate += delegate ()
			{
				// UIToggle.current is set around the assignment so handlers on this toggle see it
				// as the sender.
				UIToggle.current = toggle;
				toggle.value = (bool)opt.value;
				UIToggle.current = null;
				for (int i = 0; i < buttons.Length; ++i)
					buttons[i].isEnabled = isEnabled;
			};
		}

		/// <summary>
		/// Add a UI Slider for the specified option.
		/// </summary>

		void AddSlider (GameOption opt, GameObject parent, GameObject target, object value)
		{
			// The range comes from ClampAttribute, or else RangeAttribute. With neither, or with
			// min equal to max, no slider is made and AddElement falls back to an input field.
			float minmax, min, max;

			Attribute attrib = opt.GetAttribute<ClampAttribute>();

			if (attrib != null)
			{
				ClampAttribute c = (ClampAttribute)attrib;
				min = c.min;
				max = c.max;
				minmax = max - min;
			}
			else
			{
				attrib = opt.GetAttribute<RangeAttribute>();

				if (attrib != null)
				{
					var r = (RangeAttribute)attrib;
					min = r.min;
					max = r.max;
					minmax = max - min;
				}
				else return;
			}

			if (minmax == 0f) return;
			opt.go = NGUITools.AddChild(parent, sliderPrefab);

			UISlider slider = opt.go.GetComponentInChildren<UISlider>();
			opt.uiComponent = slider;

			// Step attribute is optional
			attrib = opt.GetAttribute<StepsAttribute>();
			// Optional step count, which quantises the slider's positions.
			if (attrib != null) slider.numberOfSteps = ((StepsAttribute)attrib).steps;

			Transform t = opt.uiComponent.transform.Find("Info");

			if (t != null)
			{
				var label = t.GetComponent<UILabel>();
				label.text = string.Empty;

				// The Info label format depends on the range. Past -1 or 2 it shows rounded raw
				// values, so 0..100 at 0.25 gives 25. A range starting below 0 shows a percentage,
				// so -1..1 at 0.75 gives 50%. Otherwise the slider's own percent is used.
				if (min < -1f || max > 2f)
				{
					EventDelegate.Add(slider.onChange, delegate ()
					{
						if (opt.target && UIProgressBar.current != null)
							label.text = Mathf.RoundToInt(UIProgressBar.current.value * minmax + min).ToString();
					});
				}
				else if (min < 0f)
				{
					EventDelegate.Add(slider.onChange, delegate ()
					{
						if (opt.target && UIProgressBar.current != null)
							label.text = Mathf.RoundToInt((UIProgressBar.current.value * minmax + min) * 100f) + "%";
					});
				}
				else
				{
					EventDelegate.Add(slider.onChange, label.SetCurrentPercent);
				}
			}

			EventDelegate.Add(slider.onChange, delegate ()
			{
				if (mSetOption && opt.target && !opt.isReadOnly)
				{
					// Maps the normalised slider value into the range, so 10..30 at 0.5 gives 20,
					// then maps the stored value back. If assignment changed the value, the slider
					// moves without notifying and a refresh is flagged.
					float val = min + slider.value * minmax;
					opt.value = val;

					float newVal = ((float)opt.value - min) / minmax;

					if (slider.value != newVal)
					{
						slider.Set(newVal, false);
						mRefresh = true;
					}
				}
			});

			// The initial value is normalised the same way, so 15 in 10..30 gives 0.25.
			float finalVal = ((float)value - min) / minmax;
			slider.value = finalVal;
			slider.Start();

			bool isEnabled = !opt.isReadOnly;
			var buttons = opt.uiComponent.GetComponents<UIButton>();

			mOnUpdate += delegate ()
			{
				// UIProgressBar.current is set so the Info label handlers, which require it, can
				// format the synced value.
				UIProgressBar.current = slider;
				slider.value = ((float)opt.value - min) / minmax;
				UIProgressBar.current = null;
				for (int i = 0; i < buttons.Length; ++i)
					buttons[i].isEnabled = isEnabled;
			};
		}

		/// <summary>
		/// Add a key bind UI option for the specified KeyBinding.
		/// </summary>

		void AddKeyBinding (GameOption opt, GameObject parent, GameObject target, object value)
		{
			opt.go = NGUITools.AddChild(parent, keybindPrefab);

			UIButton button = opt.go.GetComponentInChildren<UIButton>();
			opt.uiComponent = button;

			EventDelegate.Add(button.onClick, delegate ()
			{
				// Starts capture: the localized prompt goes to the status bar, and the option and
				// current frame are stored for Update. Escape stops closing windows so that Update
				// can use it to clear the binding.
				if (opt.target && !opt.isReadOnly)
				{
					UIStatusBar.ShowLocalized("keyBinding Info", 1000);
					mBindOption = opt;
					mStartFrame = Time.frameCount;
					GameWindows.reactToEscape = false;
				}
			});

			bool isEnabled = !opt.isReadOnly;
			var buttons = opt.uiComponent.GetComponents<UIButton>();

			mOnUpdate += delegate ()
			{
				UpdateButtonText(button, (KeyBinding)value);
				for (int i = 0; i < buttons.Length; ++i)
					buttons[i].isEnabled = isEnabled;
			};
		}

		/// <summary>
		/// Update the keybind button's text.
		/// </summary>

		void UpdateButtonText (UIButton button, KeyBinding bind)
		{
			Transform t = button.transform.Find("Text");
			var label = (t != null) ? t.GetComponent<UILabel>() : null;

			if (label != null)
			{
				// A null binding or KeyCode.None shows the localized None. Otherwise UIKeyBinding
				// formats the key together with its modifier.
				label.text = bind == null || bind.key == KeyCode.None ? Localization.Get("None", true) : UIKeyBinding.GetString(bind.key, bind.mod);
			}
		}

		/// <summary>
		/// Add a UI Enum Popup selection option for the specified enum.
		/// </summary>

		void AddEnum (GameOption opt, GameObject parent, GameObject target, object value, bool localized)
		{
			opt.go = NGUITools.AddChild(parent, listPrefab);

			UIPopupList popup = opt.go.GetComponentInChildren<UIPopupList>();
			popup.isLocalized = localized;
			// Items are the enum's names, used as both text and data, so the chosen name is what
			// gets written back as the option value.
			string[] val = System.Enum.GetNames(value.GetType());

			popup.Clear();
			for (int i = 0, imax = val.Length; i < imax; ++i)
			{
				string s = val[i];
				popup.AddItem(s, s);
			}

			// The popup starts on the option's current value read as a string.
			popup.value = opt.Get<string>();
			popup.Start();
			opt.uiComponent = popup;

			EventDelegate.Add(popup.onChange, delegate ()
			{
				if (opt.target && !opt.isReadOnly && mSetOption)
				{
					// After writing the selection, the popup shows the stored value without
					// notifying. Any change also cancels a pending key capture.
					opt.value = popup.data;
					popup.Set(opt.Get<string>(), false);
					mRefresh = true;
					if (mBindOption != null)
					{
						HideBindOption();
					}
				}
			});

			bool isEnabled = !opt.isReadOnly;
			var buttons = opt.uiComponent.GetComponents<UIButton>();

			mOnUpdate += delegate ()
			{
				popup.value = opt.Get<string>();
				for (int i = 0; i < buttons.Length; ++i)
					buttons[i].isEnabled = isEnabled;
			};
		}

		/// <summary>
		/// Add a UI PopUpList selection option for the specified string with string enum attached to it.
		/// </summary>

		void AddList (GameOption opt, GameObject parent, GameObject target, object value)
		{
			// Without a StringEnumAttribute no widget is made, and AddElement falls back to an
			// input field. The choices come from the attribute for the option's target; a null
			// array leaves the list empty.
			StringEnumAttribute attrib = opt.GetAttribute<StringEnumAttribute>();
			if (attrib == null) return;

			opt.go = NGUITools.AddChild(parent, listPrefab);

			UIPopupList popup = opt.go.GetComponentInChildren<UIPopupList>();
			string[] val = attrib.GetValues(opt.target);

			popup.Clear();
			if (val != null)
			{
				for (int i = 0, imax = val.Length; i < imax; ++i)
				{
					string s = val[i];
					popup.AddItem(s);
				}
			}

			popup.value = opt.Get<string>();
			popup.Start();
			opt.uiComponent = popup;

			EventDelegate.Add(popup.onChange, delegate ()
			{
				// Empty selections are not written. The Text label is refreshed on every change
				// and translated when the popup is localized.
				if (opt.target && !opt.isReadOnly && !string.IsNullOrEmpty(popup.value) && mSetOption)
				{
					opt.value = popup.value;
					popup.Set(opt.Get<string>(), false);
					mRefresh = true;
				}

				Transform t = popup.transform.Find("Text");
				var label = (t != null) ? t.GetComponent<UILabel>() : null;
				if (label != null) label.text = popup.isLocalized ? Localization.Get(popup.value, true) : popup.value;
			});

			bool isEnabled = !opt.isReadOnly;
			var buttons = opt.uiComponent.GetComponents<UIButton>();

			mOnUpdate += delegate ()
			{
				popup.value = opt.Get<string>();
				for (int i = 0; i < buttons.Length; ++i)
					buttons[i].isEnabled = isEnabled;
			};
		}

		/// <summary>
		/// Add a UI Input for the specified option.
		/// </summary>

		void AddInput (GameOption opt, GameObject parent, GameObject target, object value, System.Type type)
		{
			opt.go = NGUITools.AddChild(parent, inputPrefab);
			UIInput input = opt.go.GetComponentInChildren<UIInput>();

			// Float and int fields get matching validation, other types accept free text, and a
			// PasswordAttribute masks the input.
			if (type == typeof(float)) input.validation = UIInput.Validation.Float;
			else if (type == typeof(int)) input.validation = UIInput.Validation.Integer;
			input.inputType = opt.HasAttribute<PasswordAttribute>() ? UIInput.InputType.Password : UIInput.InputType.Standard;
			input.value = opt.Get<string>();
			input.Start();
			opt.uiComponent = input;

			// Submit the value when the input loses focus
			UIEventListener.Get(input.gameObject).onSelect = delegate (GameObject go, bool sel)
			{
				if (!sel) input.Submit();
			};

			EventDelegate.Add(input.onSubmit, delegate ()
			{
				// Writes the text to the option, then shows the stored value read back as a
				// string, so the field displays what the option actually holds.
				if (opt.target && !opt.isReadOnly && mSetOption)
				{
					opt.value = input.value;
					input.Set(opt.Get<string>(), false);
					mRefresh = true;
				}

				Transform t = input.transform.Find("Text");
				var label = (t != null) ? t.GetComponent<UILabel>() : null;
				if (label != null) label.text = input.value;
			});

			bool isEnabled = !opt.isReadOnly;
			var buttons = opt.uiComponent.GetComponents<UIButton>();

			mOnUpdate += delegate ()
			{
				input.value = opt.Get<string>();
				for (int i = 0; i < buttons.Length; ++i)
					buttons[i].isEnabled = isEnabled;
			};
		}

		/// <summary>
		/// Add a UI Label for the specified string option.
		/// </summary>

		GameObject AddLabel (GameOption opt, GameObject parent, string value)
		{
			// Labels are tracked in opt.gos, which the ShowOptions validity pass shows and hides,
			// and in opt.uiComponents, rather than in opt.go.
			GameObject go = NGUITools.AddChild(parent, labelPrefab);

			opt.gos.Add(go);
			UILabel lbl = go.GetComponentInChildren<UILabel>();
			lbl.text = value;
			opt.uiComponents.Add(lbl);

			return go;
		}

		/// <summary>
		/// Option waiting for a key press in Update, or null when no capture is active.
		/// </summary>
		GameOption mBindOption;
		/// <summary>
		/// Frame in which capture began. Update ignores key presses from that frame so the click
		/// that started capture is not bound.
		/// </summary>
		int mStartFrame;

		/// <summary>
		/// Hide the currently active binding menu, if any.
		/// </summary>

		void HideBindOption ()
		{
			// Used when another option's value changes during capture. Escape handling is restored
			// with the same delayed Invoke that Update uses.
			mBindOption = null;
			UIStatusBar.Hide(false);
			Invoke("AllowEscape", 0.001f);
		}
	}
}
