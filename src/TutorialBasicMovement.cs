/*
 * Runs the basic driving tutorial steps for the LandVehicle on the same object. If the tutorial
 * system is off, the component disables itself on enable; otherwise it queues the movement and
 * jump prompts. When the player takes control of this vehicle, the static mRegistered slot points
 * to it. The vehicle's per-frame onUpdate then drives OnUpdate, and PeriodicUpdate runs every
 * second. OnUpdate dispatches to the check for the tutorial currently displayed, and that check
 * calls Complete once its conditions hold. Taking control of another entity, or disabling,
 * unregisters and hides the prompts.
 */
using UnityEngine;
using TNet;

/// <summary>
/// Basic movement tutorial.
/// </summary>

[RequireComponent(typeof(LandVehicle))]
public class TutorialBasicMovement : MonoBehaviour
{
    const string forward = "forward";
    const string backwards = "backwards";
    const string leftTurn = "left turn";
    const string rightTurn = "right turn";

    [System.NonSerialized] protected LandVehicle mVehicle;
    /// <summary>
    /// mCheck1 latches whether the required stick direction was pushed, and mValue1 counts seconds
    /// of continuous motion in the required direction. Every step shares both, and each step resets
    /// them when it has just become current.
    /// </summary>
    bool mCheck1 = false;
    float mValue1 = 0f;
    /// <summary>
    /// Tutorial name seen on the previous OnUpdate call; each step compares it with its own name to
    /// detect that it has just become current.
    /// </summary>
    string mLastShowing;

    /// <summary>
    /// Static, so across all vehicles only one instance holds the onUpdate subscription and the
    /// repeating invoke at a time.
    /// </summary>
    [System.NonSerialized] static LandVehicle mRegistered;

    void OnEnable ()
    {
        if (UITutorialManager.isEnabled)
        {
            mVehicle = GetComponent<LandVehicle>();
            ControllableEntity.onTakeControl += OnTakeControl;
            UITutorialManager.Show(forward, false);
            UITutorialManager.Show(backwards, false);
            UITutorialManager.Show(leftTurn, false);
            UITutorialManager.Show(rightTurn, false);
            UITutorialManager.Show("jump", false);
            UITutorialManager.Show("jumpA", false);
            UITutorialManager.Show("jumpD", false);
        }
        else enabled = false;
    }

    void OnDisable ()
    {
        ControllableEntity.onTakeControl -= OnTakeControl;
        // Only the instance whose vehicle is registered tears down, so disabling another vehicle's
        // component leaves the active prompts alone.
        if (mVehicle == mRegistered) Unregister();
    }

    void OnTakeControl (ControllableEntity entity)
    {
        // Another entity took control, so the registration is dropped if it belonged to this
        // vehicle.
        if (mVehicle != entity)
        {
            if (mVehicle == mRegistered) Unregister();
            return;
        }

        // Clears any existing registration first, including this vehicle's own, so onUpdate is
        // never subscribed twice and the repeating invoke restarts cleanly.
        Unregister();
        mRegistered = mVehicle;
        mRegistered.onUpdate += OnUpdate;
        // First runs after one second, then once per second until Unregister cancels it.
        InvokeRepeating("PeriodicUpdate", 1f, 1f);
    }

    void Unregister ()
    {
        if (mRegistered)
        {
            CancelInvoke("PeriodicUpdate");
            UITutorialManager.Hide(forward);
            UITutorialManager.Hide(backwards);
            UITutorialManager.Hide(leftTurn);
            UITutorialManager.Hide(rightTurn);
            UITutorialManager.Hide("jump");
            UITutorialManager.Hide("jumpA");
            UITutorialManager.Hide("jumpD");
            UITutorialManager.Hide("flip");
            mRegistered.onUpdate -= OnUpdate;
            mRegistered = null;
        }
    }

    void OnUpdate()
    {
        if (!UITutorialManager.isEnabled || UILoadingScreen.isVisible) return;

        // The step runs before mLastShowing is updated below, so on the first frame a tutorial is
        // current, the step still sees the old name and resets its counters.
        if      (UITutorialManager.currentTutorial == forward)	   Forward();
        else if (UITutorialManager.currentTutorial == backwards)   Backwards();
        else if (UITutorialManager.currentTutorial == leftTurn)    LeftTurn();
        else if (UITutorialManager.currentTutorial == rightTurn)   RightTurn();

        // This way the variables are always reset when the tutorial changes
        if (mLastShowing != UITutorialManager.currentTutorial)
        {
            mLastShowing = UITutorialManager.currentTutorial;
        }
    }

    void PeriodicUpdate()
    {
        // Returns while a tutorial is already showing, so these prompts are only offered between
        // tutorials.
        if (!UITutorialManager.isEnabled || UITutorialManager.isShowing || UILoadingScreen.isVisible) return;

        var controllables = ControllableEntity.list;
        var mine = ControllableEntity.mine;
        if (mine == null) return;

        for (int i = 0; i < controllables.Count; ++i)
        {
            // Looks for air vehicles that have a pilotComputer and whose followTarget is the
            // player's own entity; each match re-shows the prompts on every tick.
            var entity = controllables.buffer[i] as AirVehicle;
            if (entity && entity.pilotComputer && entity.followTarget == mine)
            {
                UITutorialManager.Show("take control", false);

                if (UITutorialManager.HasCompleted("return to host"))
                {
                    UITutorialManager.Show("scout", false);
                }
            }
        }
    }

    void Forward()
    {
        if (mLastShowing != forward)
        {
            mCheck1 = false;
            mValue1 = 0f;
        }

        // Latched with |=, so a single frame of forward input satisfies this for the rest of the
        // step.
        mCheck1 |= mVehicle.input.y > 0.1f;

        // Any frame at or below the speed threshold restarts the timer, so the forward motion must
        // be continuous.
        if (mVehicle.relativeForwardVelocity > 0.1f)
            mValue1 += Time.deltaTime;
        else if (mValue1 > 0f)
            mValue1 = 0f;

        // Example: at 60 frames per second, about 91 consecutive forward-moving frames push
        // mValue1 past 1.5 seconds, and completion then also needs the latched input.
        if (mValue1 > 1.5f && mCheck1)
            UITutorialManager.Complete(forward);
    }

    void Backwards()
    {
        if (mLastShowing != backwards)
        {
            mCheck1 = false;
            mValue1 = 0f;
        }

        // Same scheme as Forward, with the signs flipped and a shorter 1.25 second window.
        mCheck1 |= mVehicle.input.y < -0.1f;

        if (mVehicle.relativeForwardVelocity < -0.1f)
            mValue1 += Time.deltaTime;
        else if (mValue1 > 0f)
            mValue1 = 0f;

        if (mValue1 > 1.25f && mCheck1)
            UITutorialManager.Complete(backwards);
    }

    void LeftTurn()
    {
        if (mLastShowing != leftTurn)
        {
            mValue1 = 0f;
        }

        // Unlike mCheck1, this is not latched: the stick must be held left and forward on the very
        // frame the timer passes 1.25 seconds.
        bool check2 = mVehicle.input.x < -0.1f && mVehicle.input.y > 0.1f;

        if (mVehicle.relativeForwardVelocity > 0.1f)
            mValue1 += Time.deltaTime;
        else if (mValue1 > 0f)
            mValue1 = 0f;

        if (mValue1 > 1.25f && check2)
            UITutorialManager.Complete(leftTurn);
    }

    void RightTurn()
    {
        if (mLastShowing != rightTurn)
        {
            mValue1 = 0f;
        }

        // Mirror of LeftTurn, with the horizontal input required to be positive.
        bool check2 = mVehicle.input.x > 0.1f && mVehicle.input.y > 0.1f;

        if (mVehicle.relativeForwardVelocity > 0.1f)
            mValue1 += Time.deltaTime;
        else if (mValue1 > 0f)
            mValue1 = 0f;

        if (mValue1 > 1.25f && check2)
            UITutorialManager.Complete(rightTurn);
    }
}
