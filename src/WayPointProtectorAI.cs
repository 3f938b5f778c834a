/*
 * Keeps a loot-guarding AI wandering near where it spawned. OnStart records its absolute position,
 * and Wander heads to the first loot item lying more than 20 units from the current target yet
 * within mRadius of that start, or else to a random terrain point within mRadius.
 */
using System;
using UnityEngine;
using TNet;

[RequireComponent(typeof(ControllableEntity))]
public class WaypointProtectorAI : LootProtectorAI
{
    Vector3D mStartingPoint = Vector3D.zero;

    float mRadius = 30.0f;

    public override void OnStart()
    {
        base.OnStart();
        // Adding the floating-origin offset stores an absolute position that stays valid when the
        // origin shifts.
        mStartingPoint = FloatingOrigin.positionOffset + gameObject.transform.position;
    }

    protected override void Wander()
    {
        if (mScanner != null)
        {
            mScanner.TurnOff();
        }

        Vector3 pos = mTrans.position;
        // Without a stored target, the current position is used.
        Vector3 offsetTarget = (Vector3)(Get<Vector3D>("target", FloatingOrigin.positionOffset + pos) - FloatingOrigin.positionOffset);

        float maxDistance = 20.0f * 20.0f;

        for (int i = 0; i < LootItem.list.size; i++)
        {
            LootItem item = LootItem.list.buffer[i];

            if (!item || !item.trans)
                continue;

            Vector3 lootPos = item.trans.position;
            
            // Distances are compared squared, so 400 means 20 units; loot already near the target
            // is passed over.
            if (Vector3.SqrMagnitude(offsetTarget - lootPos) < maxDistance)
            {
                continue;
            }

            // Skip loot that lies farther than the radius from the starting point
            if ((Vector3.Distance((Vector3)mStartingPoint, (Vector3)(FloatingOrigin.positionOffset + lootPos))) > mRadius)
            {
                Debug.Log("Point too far skip.");
                continue;
            }

            WanderTo(FloatingOrigin.positionOffset + lootPos);
            return;
        }

        Vector3D position = mStartingPoint + (Quaternion.Euler(0f, UnityEngine.Random.Range(0f, 360f), 0f) * Vector3.forward * UnityEngine.Random.Range(0f, mRadius));

        position.y = ProceduralTerrain.SampleHeight(position.x, position.z, false);

        WanderTo(position);
    }
}
