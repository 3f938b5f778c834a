using UnityEngine;

/// <summary>
/// Blue Screen of Death
/// </summary>

public class UIBSOD : MonoBehaviour
{
	static UIBSOD mInst;

	public UIPanel panel;
	public UILabel label0;
	public UILabel label1;

	float mFrom, mDuration;
	float mVolume0, mVolume1, mVolume2, mVolume3;

	void OnEnable () { mInst = this; }
	/// <summary>
	/// This clears the instance even if another UIBSOD has taken it over since.
	/// </summary>
	void OnDisable () { if (mInst != null) mInst = null; }

	/// <summary>
	/// Display the BSOD with the specified error.
	/// </summary>

	static public void Show (string errCode, float seconds = 15f)
	{
		if (mInst)
		{
			// Clamped to at least one second so the progress division and the hide timer get a
			// nonzero duration.
			if (seconds < 1f) seconds = 1f;
			mInst.StartCoroutine(mInst.ShowWhenAble(errCode, seconds));
		}
	}

	/// <summary>
	/// Wait for the combat to end, if any, and then show the BSOD.
	/// </summary>

	System.Collections.IEnumerator ShowWhenAble (string errCode, float seconds)
	{
		while (MyPlayer.isInCombat) yield return null;
		bool showing = mInst.IsInvoking("HideAfter");

		// This waits until combat ends, then shows the screen. Each call starts its own coroutine,
		// so several can be pending at once.
		mInst.mFrom = Time.time;
		mInst.mDuration = seconds;
		mInst.label0.text = Localization.Format("BSOD0", 0);
		mInst.label1.text = Localization.Format("BSOD1", errCode.ToUpper());
		UIWindow.Show(mInst.panel, true);
		mInst.InvokeRepeating("UpdateProgress", 0.25f, 0.25f);
		mInst.Invoke("HideAfter", seconds);

		// Reduce the volume
		if (!showing)
		{
			mInst.mVolume0 = GameAudio.baseVolume;
			mInst.mVolume1 = GameAmbience.baseVolume;
			mInst.mVolume2 = GameMusic.baseVolume;
			mInst.mVolume3 = GameVoice.volume;
		}
		GameAudio.baseVolume = 0f;
		GameAmbience.baseVolume = 0f;
		GameMusic.baseVolume = 0f;
		GameVoice.volume = 0f;
	}

	/// <summary>
	/// Update the BSOD progress.
	/// </summary>

	void UpdateProgress ()
	{
		// Fraction of the duration elapsed, e.g. 3.75 s into 15 s gives 0.25, which shows as "25".
		float val = (Time.time - mFrom) / mDuration;
		mInst.label0.text = Localization.Format("BSOD0", (val * 100f).ToString("N0"));
	}

	/// <summary>
	/// Hide the panel after 'seconds' have elapsed.
	/// </summary>

	void HideAfter ()
	{
		UIWindow.Hide(mInst.panel);
		CancelInvoke("UpdateProgress");

		// Restore the volume
		GameAudio.baseVolume = mVolume0;
		GameAmbience.baseVolume = mVolume1;
		GameMusic.baseVolume = mVolume2;
		GameVoice.volume = mVolume3;
	}
}
