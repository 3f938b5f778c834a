/*
 * Shows a single panel with an error code and a seconds countdown, and mutes all game audio until
 * the panel closes. Show starts a coroutine on the enabled instance that waits until the player
 * leaves combat. It then fills the label, opens the panel, refreshes the countdown every quarter
 * second and schedules HideAfter, which closes the panel and restores the saved volumes.
 */
using System.Collections;
using UnityEngine;

public class UIRansomware : MonoBehaviour
{
    private static UIRansomware mInst;
    public UIPanel panel;
    public UILabel label0, label1;
    
    private float  mFrom;
    private float  mDuration;
    private float  mVolume0;
    private float  mVolume1;
    private float  mVolume2;
    private float  mVolume3;
    private string mSRC;

    void OnEnable()
    {
        mInst = this;
    }

    void OnDisable() { if (mInst != null) mInst = null; }

    /// <summary>
    /// Does nothing when no instance is enabled. Durations under one second are raised to one.
    /// </summary>
    public static void Show(string errCode, float seconds = 15f)
    {
        if (mInst)
        {
            if (seconds < 1f) seconds = 1f;
            mInst.StartCoroutine(mInst.ShowWhenAble(errCode, seconds));
        }
        
    }

    IEnumerator ShowWhenAble(string errCode, float seconds)
    {
        while(MyPlayer.isInCombat)
		{
			yield return null;
		}

        mSRC = errCode.ToUpper();
        mInst.mFrom = Time.time;
        mInst.mDuration = seconds;

        mInst.label1.text = Localization.Format("RANSOM1", mSRC, seconds.ToString("N0"));
        UIWindow.Show(mInst.panel, true);
        // A repeat call while the panel is open only restarts the timers. Volumes are saved only
        // on the first call, so the muted zeros never become the levels to restore.
        bool wasShowing = mInst.IsInvoking("HideAfter");
        mInst.CancelInvoke("HideAfter");
        mInst.CancelInvoke("UpdateProgress");
        mInst.InvokeRepeating("UpdateProgress", 0.25f, 0.25f);
        mInst.Invoke("HideAfter", seconds);
        if (!wasShowing)
        {
            mInst.mVolume0 = GameAudio.baseVolume;
            mInst.mVolume1 = GameAmbience.baseVolume;
            mInst.mVolume2 = GameMusic.baseVolume;
            mInst.mVolume3 = GameVoice.volume;
        }
        GameAudio.baseVolume = 0;
        GameAmbience.baseVolume = 0;
        GameMusic.baseVolume = 0;
        GameVoice.volume = 0;
    }


    void UpdateProgress()
    {
        float countdown = mDuration - (Time.time - mFrom);
        mInst.label1.text = Localization.Format("RANSOM1", mSRC, countdown.ToString("N0"));
    }

    void HideAfter()
    {
        UIWindow.Hide(mInst.panel);
        CancelInvoke("UpdateProgress");
        GameAudio.baseVolume = mVolume0;
        GameAmbience.baseVolume = mVolume1;
        GameMusic.baseVolume = mVolume2;
        GameVoice.volume = mVolume3;
    }
}
