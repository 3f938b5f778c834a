using TNet;
using UnityEngine;
using System;

/// <summary>
/// An outpost power transfer relay object. Use it to modify the calculation, and possibly even to construct an alternative model to this.
/// </summary>

public class PowerTransferObject : OutpostObject
{
    [NonSerialized]
    static public TNet.List<PowerTransferObject> list = new TNet.List<PowerTransferObject>();

    protected override void OnEnable ()
    {
        base.OnEnable();
        list.Add(this);
    }

    protected override void OnDisable ()
    {
        base.OnDisable();
        list.Remove(this);
    }

    /// <summary>
    /// Calculates the required amount of power to send at the specified distance to achieve the requested received power value.
    /// </summary>
    static public double CalculateRequiredPower(double receivedPower, double distance)
    {
        // A lower value gives the illusion of being more efficient, but isn't able to go as far.
        const double falloff = 5000.0;

        // The loss grows with the square of distance. At 5000 units the multiplier is (1+1)^2=4,
        // so receiving 10 requires sending 40.
        double mult = 1f + distance / falloff;
        mult *= mult;
        return receivedPower * mult;
    }

    /// <summary>
    /// Calculates the received power at the specified distance given the specified emitted power.
    /// </summary>
    static public double CalculateReceivedPower(double sentPower, double distance)
    {
        // A lower value gives the illusion of being more efficient, but isn't able to go as far.
        const double falloff = 5000.0;

        // This is the inverse of CalculateRequiredPower. For example, sending 40 at 5000 units
        // delivers 10.
        double mult = 1f + distance / falloff;
        mult *= mult;
        return sentPower / mult;
    }
}
