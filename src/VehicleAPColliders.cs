/*
 * Holds references to a collider object, a trigger object and a VehicleAimTarget.
 */
using UnityEngine;

public class VehicleAPColliders : MonoBehaviour
{
    public GameObject colliderObject;
    public GameObject triggerObject;
    public VehicleAimTarget aimTarget;
}
