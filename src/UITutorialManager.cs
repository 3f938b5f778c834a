using UnityEngine;
using System.Collections.Generic;
using System;
using TNet;

/// <summary>
/// Tutorial manager class handles individual tutorials.
/// </summary>

public class UITutorialManager : MonoBehaviour, IUpdateable
{
	[Header("References")] public UIPanel rootPanel;
	public UITexture activeImage;
	public AudioClip success;
	public UITexture successImage;
	public UIWidget window;
	public UIWidget content;
	public UISprite minimize;
	public UISprite restore;
	public GameObject newTutorial;
	public UILabel footer;
	[NonSerialized] static int mActive = -1;
	[NonSerialized] int mWindowHeight;
	[NonSerialized] string mLast;
	[NonSerialized] bool mFirstFrameCompleted;
	[NonSerialized] float mCompleteDelay;

	[NonSerialized] static HashSet<string> mCompleted;
	[NonSerialized] static TNet.List<string> mQueue;
	[NonSerialized] public static Action onRedisplay;

	/// <summary>
	/// Whether the tutorial game mode is enabled.
	/// </summary>

	static public bool isEnabled
	{
		get
		{
			// The server must allow tutorials before the player's own setting is consulted; when
			// it doesn't, every page counts as completed.
			if (!TNManager.GetServerData<bool>("tutorial"))
				return false;
			// -1 means the setting hasn't been read yet, so the player data is read only once and
			// then cached as 0 or 1.
			if (mActive == -1)
				mActive = TNManager.GetPlayerData("Tutorial", false) ? 1 : 0;
			return mActive == 1;
		}
		set
		{
			int val = value ? 1 : 0;

			// Only a real change writes player data and redisplays, so setting the same value
			// twice is harmless.
			if (val != mActive)
			{
				mActive = val;
				TNManager.SetPlayerData("Tutorial", value);
				Redisplay();
			}
		}
	}


	/// <summary>
	/// Whether the tutorial is being displayed. The mode must be enabled for this property to work.
	/// </summary>

	static public bool isShowing { get { return mQueue != null && mQueue.size != 0; } }

	/// <summary>
	/// Whether the specified tutorial is being displayed. The mode must be enabled for this property to work.
	/// </summary>

	static public bool IsShowing (string name) { return ((mQueue != null) && mQueue.Contains(name)); }

	/// <summary>
	/// Show the specified tutorial.
	/// </summary>

	static public void Show (string name, bool now = false)
	{
		if (isEnabled && !HasCompleted(name) && !IsShowing(name))
		{
			if (mQueue == null) mQueue = new TNet.List<string>();
			// A page shown "now" goes to the front of the queue and becomes the current tutorial
			// at once.
			if (!now) mQueue.Add(name);
			else mQueue.Insert(0, name);
		}
	}

	/// <summary>
	/// Hide the specified page.
	/// </summary>

	static public void Hide (string name)
	{
		if (mQueue != null)
		{
			mQueue.Remove(name);
		}
	}

	/// <summary>
	/// Whether the specified tutorial has already been completed.
	/// </summary>

	static public bool HasCompleted (string name)
	{
		// With the mode off every page reports completed, which makes Show and Complete do
		// nothing.
		if (!isEnabled) return true;

		// The completed set is filled lazily from the child names under the "Tutorial" player data
		// node.
		if (mCompleted == null)
		{
			mCompleted = new HashSet<string>();
			DataNode node = TNManager.GetPlayerData("Tutorial");
			
			if (node != null)
			{
				foreach (DataNode dn in node.children)
					mCompleted.Add(dn.name);
			}
		}
		return mCompleted.Contains(name);
	}

	/// <summary>
	/// Complete the tutorial page.
	/// </summary>

	static public void Complete (string name)
	{
		if (isEnabled && !HasCompleted(name))
		{
			lock (mCompleted)
			{
				if (mQueue == null) mQueue = new TNet.List<string>();
				mQueue.Remove(name);
				mCompleted.Add(name);
				// Each completed page is stored as a child of "Tutorial" so it can be reloaded by
				// HasCompleted.
				TNManager.SetPlayerData("Tutorial/" + name, true);
			}
		}
	}

	/// <summary>
	/// Reset all tutorial pages as if the player hasn't played them yet.
	/// </summary>

	static public void ResetAll ()
	{
		bool val = isEnabled;
		// Clearing the node drops every completed child; the enabled flag is written back right
		// after so the player's choice survives.
		TNManager.SetPlayerData("Tutorial", null);
		TNManager.SetPlayerData("Tutorial", val);
		// Clearing both caches forces HasCompleted to reload from the emptied player data.
		mCompleted = null;
		mQueue = null;
	}

	/// <summary>
	/// Redisplay the tutorial UI.
	/// </summary>

	static public void Redisplay () { if (onRedisplay != null) onRedisplay(); }

	static Texture2D GetTexture (string name) { return ResourceLoader.LoadTexture("Tutorials/" + name); }

	/// <summary>
	/// Current tutorial being displayed.
	/// </summary>

	static public string currentTutorial
	{
		get
		{
			if (!isEnabled) return null;
			if (mQueue == null || mQueue.Count == 0) return null;
			return mQueue.buffer[0];
		}
	}

	/// <summary>
	/// Register for redisplay events and reset.
	/// </summary>

	void OnEnable ()
	{
		rootPanel.alpha = 0f;
		onRedisplay += OnRedisplay;
		OnReset();
	}

	/// <summary>
	/// Unregister this instance.
	/// </summary>

	void OnDisable ()
	{
		onRedisplay -= OnRedisplay;
		TNUpdater.RemoveUpdate(this);
	}

	/// <summary>
	/// Remember the window's height and hide the new tutorial notification.
	/// </summary>

	void Start ()
	{
		// Forces isEnabled to re-read the player setting, since the static cache may hold a value
		// from an earlier instance.
		mActive = -1;
		mWindowHeight = window.height;
		newTutorial.SetActive(false);
	}

	/// <summary>
	/// Forget the last shown tutorial and redisplay.
	/// </summary>

	void OnReset ()
	{
		mLast = string.Empty;
		OnRedisplay();
	}

	/// <summary>
	/// Show or hide the tutorial UI depending on whether the mode is enabled.
	/// </summary>

	void OnRedisplay ()
	{
		if (isEnabled)
		{
			// Removing first keeps this instance from being registered for updates twice.
			TNUpdater.RemoveUpdate(this);
			rootPanel.gameObject.SetActive(true);
			TNUpdater.AddUpdate(this);
			successImage.alpha = 0f;
		}
		else
		{
			rootPanel.gameObject.SetActive(false);
		}
	}

	public void OnUpdate ()
	{
		if (UILoadingScreen.isVisible) return;
		string current = currentTutorial;
		
		if (current != mLast)
		{
			if (!string.IsNullOrEmpty(mLast))
			{
				// The success image and sound play once for the page that was just completed, then
				// the panel holds for one second before fading out.
				if (mCompleted != null && mCompleted.Contains(mLast) && !mFirstFrameCompleted)
				{
					successImage.alpha = 1f;
					NGUITools.PlaySound(success);
					mFirstFrameCompleted = true;
					mCompleteDelay = Time.time + 1f;
				}

				if (mCompleteDelay > Time.time) return;
				// The next page is not swapped in until the fade-out has finished, so the old
				// picture never changes while still visible.
				if (!FadeOut()) return;
			}

			mLast = current;
			mFirstFrameCompleted = false;
			Texture2D tex = GetTexture(mLast);
			activeImage.mainTexture = tex;

			if (footer != null)
			{
				footer.text = Localization.Get(Localization.Has(current) ? current : "TutorialFooter");
			}

			// A new page arriving while the window is minimized lights the notification instead of
			// opening the window.
			if (window.height != mWindowHeight)
			{
				newTutorial.SetActive(true);
			}
		}

		if (current != null) FadeIn();
		else FadeOut();
	}

	bool FadeOut ()
	{
		if (rootPanel.alpha != 0f)
		{
			// At a rate of 6 per second a full fade takes about 0.17 seconds.
			rootPanel.alpha = Mathf.MoveTowards(rootPanel.alpha, 0f, Time.deltaTime * 6f);

			if (rootPanel.alpha == 0f)
			{
				rootPanel.gameObject.SetActive(false);
				successImage.alpha = 0f;
				return true;
			}
			return false;
		}
		return true;
	}

	bool FadeIn ()
	{
		if (rootPanel.alpha != 1f)
		{
			rootPanel.alpha = Mathf.MoveTowards(rootPanel.alpha, 1f, Time.deltaTime * 6f);
			if (rootPanel.alpha != 0f) rootPanel.gameObject.SetActive(true);
		}
		return rootPanel.alpha == 1f;
	}

	public void Minimize ()
	{
		if (window.height == mWindowHeight)
		{
			// 34 is the minimized height; any other height counts as not minimized in Restore.
			window.height = 34;
			window.BroadcastMessage("UpdateAnchors", SendMessageOptions.DontRequireReceiver);
			restore.gameObject.SetActive(true);
			minimize.gameObject.SetActive(false);
			content.gameObject.SetActive(false);
			UICamera.selectedObject = null;
		}
	}

	public void Restore ()
	{
		if (window.height != mWindowHeight)
		{
			window.height = mWindowHeight;
			restore.gameObject.SetActive(false);
			minimize.gameObject.SetActive(true);
			content.gameObject.SetActive(true);
			newTutorial.SetActive(false);
			window.BroadcastMessage("UpdateAnchors", SendMessageOptions.DontRequireReceiver);
			UICamera.selectedObject = null;
		}
	}

	public void Close ()
	{
		isEnabled = false;
		isEnabled = false; // Yeah... twice.
		UICamera.selectedObject = null;
		UIDialogWindow.Show(Localization.Get("CloseTutorialTitle"), Localization.Get("CloseTutorial"), null);
	}

	public void Skip ()
	{
		if (currentTutorial != null) Complete(currentTutorial);
		UICamera.selectedObject = null;
	}
}
