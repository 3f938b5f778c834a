/*
 * Displays a single on-screen achievement notification and fades it away. The enabled instance is
 * kept in the static mInst, so Show does nothing unless one exists. Show fills the box, plays its
 * tweens and schedules a fade six seconds later. Hovering cancels a pending or running fade, and
 * leaving schedules one after three seconds. FadeOut lowers the panel alpha, then deactivates the
 * panel.
 */
using UnityEngine;
using TNet;
using System.Collections.Generic;

/// <summary>
/// This script shows/hides the on-screen box saying that the achievement has been achieved.
/// Attach it to the box container (A UIPanel attached to a single-object GameObject).
/// </summary>

public class UIAchievementAlert : MonoBehaviour
{
    [System.NonSerialized] static UIAchievementAlert mInst;

    public UIPanel panel;
    public int tweenGroup;
    public UILabel label;
    public UISprite sprite;
    public GameObject eventGO;
    /// <summary>
    /// True while the FadeOut coroutine runs; it stops StartFadeOut from starting a second one.
    /// </summary>
    bool mFading = false;

    void OnEnable() { mInst = this; }
    void OnDisable() { if (mInst == this) mInst = null; }

    void Start ()
    {
        UIEventListener ev = UIEventListener.Get(eventGO);
        ev.onHover = OnHover;
    }

    void OnHover (GameObject go, bool state)
    {
        if (state)
        {
            if (mFading)
            {
                mFading = false;
                // FadeOut is started by name, which lets it be stopped by name here; alpha jumps
                // back to full at once.
                StopCoroutine("FadeOut");
                panel.alpha = 1f;
            }
            else
            {
                CancelInvoke("StartFadeOut");
            }
        }
        else
        {
            Invoke("StartFadeOut", 3f);
        }
    }

    void StartFadeOut ()
    {
        if (!mFading)
        {
            mFading = true;
            StartCoroutine("FadeOut");
        }
    }

    System.Collections.IEnumerator FadeOut ()
    {
        for (; ; )
        {
            // Alpha drops by 0.25 per second, so a fade from full takes 4 seconds.
            float alpha = panel.alpha - Time.deltaTime * 0.25f;
            if (alpha < 0f)
            {
                mFading = false;
                panel.alpha = 0f;
                // The panel stays hidden until the next Show reactivates it.
                panel.gameObject.SetActive(false);
                break;
            }
            else panel.alpha = alpha;
            yield return null;
        }
    }

    void PlayTweens ()
    {
        var tweens = panel.GetComponentsInChildren<UITweener>();

        for (int i = 0; i < tweens.Length; ++i)
        {
            var tw = tweens[i];

            // Only tweens in the configured group restart from their beginning.
            if (tw.tweenGroup == tweenGroup)
            {
                tw.ResetToBeginning();
                tw.PlayForward();
            }
        }
    }

    static public void Show (string name)
    {
        if (mInst != null)
        {
            mInst.label.text = "[aa][sup]" + Localization.Get("ACH Alert", true) + "[/sup][ff]\n" + Localization.Get(name, true);
            var ach = Game.GetConfig("Achievements", false);
            if (ach != null) mInst.sprite.spriteName = ach.GetChild<string>(name, "g_34");
            mInst.panel.gameObject.SetActive(true);
            // Simulating a hover stops a previous alert's running fade and restores full alpha, or
            // cancels its pending fade, before the new 6-second fade is scheduled.
            mInst.OnHover(mInst.gameObject, true);
            NGUITools.ImmediatelyCreateDrawCalls(mInst.panel.gameObject);
            mInst.PlayTweens();
            mInst.Invoke("StartFadeOut", 6f);
            GameAudio.PlayQuestComplete();
        }
    }
}
