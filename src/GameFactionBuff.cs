/*
 * Defines a vehicle modification subtype whose OnEnable hook does nothing.
 */
using UnityEngine;
using TNet;

public class GameFactionBuff : VehicleModification
{
    protected void OnEnable()
    {
    }
}
