/*
 * Floats and drives a vehicle on water, adding thrust, steering, anchoring, AI following and
 * engine sound to the Vehicle base. FixedUpdate runs AI input when the vehicle is AI-controlled
 * and then calls the base update. Only when a buoyancy component exists does it go on to apply an
 * anchor pull, a smoothed forward thrust and speed-scaled yaw torque, all scaled by submersion and
 * a capped mass. The owning client controls the anchor state and mirrors it to others through the
 * SetAnchor and RemoveAnchor RFCs, with SetAnchor saved for later joiners. SetRB applies network
 * state after cleaning up invalid values.
 */
using UnityEngine;
using TNet;
using Ceto;

/// <summary>
/// A vehicle that floats and moves on water.
/// </summary>

[RequireComponent(typeof(Rigidbody))]
public class SeaVehicle : Vehicle
{
    public AddFoamThruster thruster;
    public AudioSource engineSound;
    /// <summary>
    /// Cap on the mass used for thrust, torque and anchor pull, so a heavier load gains no extra
    /// force.
    /// </summary>
    public float idealMass = 4.5f;
    public float force = 20f;
    public float torque = 200f;

    /// <summary>
    /// Rate per second at which mThrust moves toward the input; at 0.25, going from zero to full
    /// thrust takes four seconds.
    /// </summary>
    [Tooltip("How quickly the vehicle will respond to thrust input. Less is better for a smoother movement.")]
    public float thrustResponse = 0.25f;

    // Current thrust value
    [System.NonSerialized] float mThrust;
    /// <summary>
    /// Engine loudness from 0 to 1, which rises faster than it falls and drives both volume and
    /// pitch.
    /// </summary>
    [System.NonSerialized] float mEngineAlpha;
    
    /// <summary>
    /// Anchor point in true world x and z (stored as x and y) plus the yaw at anchoring, set by the
    /// owner or by the SetAnchor RFC.
    /// </summary>
    [System.NonSerialized] bool mAnchor;
    [System.NonSerialized] Vector2D mAnchorPos;
    [System.NonSerialized] float mAnchorAngle;
    const float AnchorDistance = 3f;

    public override float maximumVelocity { get { return 10f; } }

    [GameOption]
    [Validator("isInteractable")]
    public bool isAnchored
    {
        // Reading this can drop the anchor. It holds only within 3 units of the anchor point and
        // while the tilt stays under about 45 degrees (dot above 0.707); otherwise the owner
        // clears the saved SetAnchor, tells the others and returns false.
        get
        {
            if (!mAnchor) return false;
            double dist = GetDistanceTo(mAnchorPos.x, mAnchorPos.y);

            if (dist < AnchorDistance && Vector3.Dot(Game.upDirection, trans.up) > 0.707f)
                return true;

            if (isMine && tno.canSend)
            {
                tno.RemoveSavedRFC("SetAnchor");
                tno.Send("RemoveAnchor", Target.Others);
                mAnchor = false;
            }
            return false;
        }
        set
        {
            // Only the owner changes the anchor. Position and yaw are captured on both set and
            // clear, but only a set sends them.
            if (mAnchor != value && isMine)
            {
                mAnchor = value;

                Vector3D pos = truePosition;
                Vector3 ang = trans.eulerAngles;
                mAnchorPos.x = pos.x;
                mAnchorPos.y = pos.z;
                mAnchorAngle = ang.y;
                // Sent as saved so players joining later receive the anchor; clearing removes that
                // saved call before notifying the others.
                if (value) tno.Send("SetAnchor", Target.OthersSaved, mAnchorPos, mAnchorAngle);
                else { tno.RemoveSavedRFC("SetAnchor"); tno.Send("RemoveAnchor", Target.Others); }
            }
        }
    }

    [global::TNet.RFC]
    protected void RemoveAnchor () { mAnchor = false; }

    [global::TNet.RFC]
    protected void SetAnchor (Vector2D pos, float ang)
    {
        mAnchor = true;
        mAnchorPos = pos;
        mAnchorAngle = ang;
    }

    public override bool GetValidSpawnPosition (ref Vector3 pos, float radius = 100f, int attempts = 500)
    {
        // On success the height is flattened to 0 and true is returned; otherwise the method
        // returns false and pos keeps whatever GetSpawnPosition left in it.
        if (GetSpawnPosition(ref pos, float.MinValue, -0.5f, radius, attempts))
        {
            Debug.Log(pos);
            pos.y = 0f;
            return true;
        }
        Debug.Log("Nope");
        return false;
    }

    [GameOption(18, true)]
    [DoNotObfuscate]
    [Clamp(3f, 30f)]
    [Steps(10)]
    [Validator("canStopFollowing")]
    [OnUpdate("ShowDistance")]
    public override float followDistance { get { return base.followDistance; } set { base.followDistance = value; } }
    
    /// <summary>
    /// Used when no follow distance was chosen; the AI still keeps at least 5 units.
    /// </summary>
    protected override float defaultFollowDistance { get { return 12f; } }

    protected override void UpdateAI ()
    {
        var tgt = followTarget;

        // A follow target more than 80 units away horizontally is dropped.
        if (tgt != null && GetFlatDistanceTo(tgt.truePosition) > 80f)
        {
            followTarget = null;
            tgt = null;
        }

        // Periodically attempt to flip upright if needed
        if (canFlipUpright)
        {
            // Input is cleared before FlipMe so the vehicle does not drive while flipping.
            UpdateNoInput();
            FlipMe();
        }

        base.UpdateAI();
    }

    void UpdateAIMovement ()
    {
        ControllableEntity tgt = followTarget;

        if (tgt != null)
        {
            // Positions and directions are flattened onto the horizontal plane, so only yaw and
            // ground distance matter.
            Vector3 pos = trans.position;
            Vector3 fwd = trans.forward;
            Vector3 right = trans.right;
            Vector3 dest = tgt.trans.position;
            pos.y = 0f;
            fwd.y = 0f;
            dest.y = 0f;
            right.y = 0f;
            fwd.Normalize();
            right.Normalize();

            Vector3 dir = (dest - pos).normalized;
            float angle = Vector3.Angle(fwd, dir);
            // The sign shows which side the target is on: positive to the right, negative to the
            // left.
            if (Vector3.Dot(right, dir) < 0f) angle = -angle;

            Vector2 newInput;

            // Try to face the target
            newInput.x = Mathf.Clamp(angle / 30f, -1f, 1f);

            // We're not facing the target
            if (Mathf.Abs(angle) > 60f)
            {
                // Remain still until we're facing the right direction
                newInput.y = 0f;
            }
            else
            {
                // Example with followDistance 12: the buffer runs from 10 to 14. At 17 units the
                // forward input is (17-14)/3 = 1, at 11 it is 0, and at 8 it is -(10-8)/3, about
                // -0.67.
                float dist = Vector3.Distance(pos, dest);
                float f = Mathf.Max(5f, followDistance);
                float minBuffer = f - 2f;
                float maxBuffer = f + 2f;

                // Try to stay within the buffer
                if (dist > maxBuffer)
                {
                    newInput.y = Mathf.Clamp01((dist - maxBuffer) / 3f);
                }
                else if (dist < minBuffer)
                {
                    newInput.y = -Mathf.Clamp01((minBuffer - dist) / 3f);
                }
                else
                {
                    newInput.y = 0f;
                    // Inside the buffer the current forward input is zeroed at once rather than
                    // eased out.
                    mInput.y = 0f;
                }
            }

            // Input eases toward the new value at 2.5 units per second.
            mInput = Vector2.MoveTowards(mInput, newInput, Time.deltaTime * 2.5f);
        }
        else UpdateNoInput();
    }

    protected override void FixedUpdate ()
    {
        // If the object has been destroyed, do nothing
        if (isDestroyed) return;

        // We can't do anything when the vehicle is dragged by another
        if (mRb.isKinematic) return;

        if (isAIControlled) UpdateAIMovement();
        
        base.FixedUpdate();
        // Without a buoyancy component, none of the water forces apply.
        if (mBuo == null) return;
        float delta = Time.deltaTime;

        // Limit the effective mass
        float minMass = Mathf.Min(idealMass, totalMass);
        // Full effect from half submersion upward; a hull out of the water gets no thrust or
        // torque.
        float factor = Mathf.Clamp01(mBuo.submersionFactor * 2f);

        // Anchored
        if (isAnchored && !UILoadingScreen.isVisible && tno.canSend)
        {
            Vector3D myPos = truePosition;
            // The offset to the anchor has a 0.25 dead zone and is clamped to 3 before scaling;
            // for example, dx 2 with mass 4.5 becomes (2-0.25)*1.125, about 1.97.
            float dx = (float)(mAnchorPos.x - myPos.x);
            float dz = (float)(mAnchorPos.y - myPos.z);

            if (Mathf.Abs(dx) > 0.25f)
            {
                if (dx < 0f) dx += 0.25f;
                else dx -= 0.25f;
                dx = Mathf.Clamp(dx, -3f, 3f);
                dx *= minMass * 0.25f;
            }
            else dx = 0f;

            if (Mathf.Abs(dz) > 0.25f)
            {
                if (dz < 0f) dz += 0.25f;
                else dz -= 0.25f;
                dz = Mathf.Clamp(dz, -3f, 3f);
                dz *= minMass * 0.25f;
            }
            else dz = 0f;
            mRb.AddForce(new Vector3(dx, 0f, dz));
        }

        // Update the thruster
        if (UILoadingScreen.isVisible) mThrust = mInput.y;
        else mThrust = Mathf.MoveTowards(mThrust, mInput.y, delta * thrustResponse);

        float thrustForce = factor * minMass * mThrust;

        if (thrustForce > 0.001f || thrustForce < -0.001f)
        {
            mRb.AddForce(transform.forward * (force * thrustForce), ForceMode.Force);
        }

        if (thruster != null)
        {
            thruster.enableEmission = true;
            thruster.momentum = Mathf.Abs(thruster.momentum);
        }

        // Torque
        float speed = mRb.velocity.magnitude;
        // Steering grows with speed and reaches full strength at about 10 units per second (0.25 +
        // 10*0.075 = 1); at rest it is a quarter.
        float eq = torque * minMass * factor * Mathf.Clamp01(0.25f + speed * 0.075f) * mInput.x;
        // The sign flips while reversing, so steering follows the reversed direction of travel.
        mRb.AddRelativeTorque(0f, (mInput.y < -0.01f) ? -eq : eq, 0f);

        // Engine sound
        if (engineSound != null)
        {
            float target = Mathf.Clamp01(Mathf.Abs(mInput.y) + Mathf.Abs(mInput.x * 0.2f));
            // Rises at 2 per second and fades at 0.15 per second, so the engine winds down over
            // several seconds.
            mEngineAlpha = Mathf.MoveTowards(mEngineAlpha, target, target > mEngineAlpha ? delta * 2f : delta * 0.15f);
            float vol = NGUITools.soundVolume * mEngineAlpha;
            // Silenced in scenic mode when containsMe is true.
            if (Game.scenicMode && containsMe) vol = 0f;

            if (vol > 0.01f)
            {
                engineSound.volume = vol;
                engineSound.pitch = Mathf.Lerp(0.85f, 1.0f, mEngineAlpha);
                if (!engineSound.isPlaying) { engineSound.loop = true; engineSound.Play(); }
            }
            else if (engineSound.isPlaying) engineSound.Stop();
        }
    }

    [global::TNet.RFC]
    [IgnoredByTNet]
    protected override void SetRB (Vector3D pos, Quaternion rot, Vector3 vel, Vector3 angVel)
    {
        // No state is applied while the vehicle sits in a container hangar.
        if (containerHangar != null) return;

        // A position that is NaN, beyond 75000 units or below -100 is replaced by the floating
        // origin's true position at height 10.
        if (pos.isNanOrInfinity || pos.magnitude > 75000f || pos.y < -100f)
        {
            Debug.LogError("Invalid position: " + pos + ", fixing", this);
            pos = FloatingOrigin.truePosition;
            pos.y = 10f;
        }

        if (MathD.IsNanOrInfinity(vel) || vel.magnitude > 1000f)
        {
            Debug.LogError("Invalid velocity: " + vel + ", fixing", this);
            vel = FloatingOrigin.localVelocity;
        }

        // A kinematic body is moved only when it drifts more than 0.15 units horizontally or its
        // rotation differs. isKinematic is briefly cleared around the velocity assignments.
        if (mRb.isKinematic)
        {
            Vector3D lp = pos - FloatingOrigin.positionOffset;
            
            if (Differs(lp, mTrans.position)) mTrans.position = lp;
            if (Differs(rot, mTrans.rotation)) mTrans.rotation = rot;

            mRb.isKinematic = false;
            mRb.velocity = vel;
            mRb.angularVelocity = angVel;
            mRb.isKinematic = true;
        }
        else
        {
            // Teleport the vehicle to the target location
            if (TNManager.IsJoiningChannel(tno.channelID))
            {
                // While joining the channel, the transform is set directly for an immediate jump;
                // after that, the rigidbody is moved instead.
                mTrans.position = pos - FloatingOrigin.positionOffset;
                mTrans.rotation = rot;
            }
            else
            {
                mRb.position = pos - FloatingOrigin.positionOffset;
                mRb.rotation = rot;
            }

            mRb.velocity = vel;
            mRb.angularVelocity = angVel;
        }
    }

    static bool Differs (Vector3 a, Vector3 b)
    {
        // Only horizontal distance counts; height is ignored.
        a.y = 0f;
        b.y = 0f;
        return Vector3.Distance(a, b) > 0.15f;
    }

    static bool Differs (Quaternion a, Quaternion b)
    {
        // Any turn over 25 degrees counts as different. Otherwise only the heading is compared,
        // and a forward pointing almost straight up or down always counts as different.
        if (Quaternion.Angle(a, b) > 25f) return true;
        var fa = a * Vector3.forward;
        var fb = b * Vector3.forward;
        fa.y = 0f;
        fb.y = 0f;
        if (fa.sqrMagnitude < 0.001f) return true;
        if (fb.sqrMagnitude < 0.001f) return true;
        return Vector3.Angle(fa, fb) > 5f;
    }

    [GameOption(500, true)]
    [DoNotObfuscate]
    [Validator("isControlledByMe")]
    public void ShowColorPicker () { ColorPicker.instance.Show(this); }

    public override void InfrequentUpdate ()
    {
        base.InfrequentUpdate();

        // 22500 is 150 squared: an expired vehicle owned here and not in combat is destroyed once
        // it is more than 150 units from the floating origin.
        if (isExpired && isMine && !isInCombat && GetSqrDistanceTo(FloatingOrigin.localPosition) > 22500f)
            DestroySelf();
    }
}
