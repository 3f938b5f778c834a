using UnityEngine;
using TNet;

/// <summary>
/// Places the object on the terrain's surface when it starts, optionally aligning it to the terrain's normal, then removes itself.
/// </summary>

public class PlaceOnTerrain : MonoBehaviour
{
    public bool normalAlign = true;
    public float radiusSample = 0.5f;

    void Start ()
    {
        Vector3 pos = transform.position;
        // The terrain is sampled in true world coordinates, so the floating origin offset is added
        // to local position.
        float h = ProceduralTerrain.SampleHeight(FloatingOrigin.positionOffset.x + pos.x, FloatingOrigin.positionOffset.z + pos.z);
        pos.y = h;
        transform.position = pos;
        
        if (normalAlign)
        {
            Vector3 n = ProceduralTerrain.SampleNormal(pos.x + FloatingOrigin.positionOffset.x, pos.z + FloatingOrigin.positionOffset.z, radiusSample);
            // Two cross products keep the current heading as far as possible while making the
            // terrain normal the up axis.
            Vector3 up = Vector3.Cross(transform.forward, n);
            Vector3 fwd = Vector3.Cross(n, up);
            transform.rotation = Quaternion.LookRotation(fwd, n);
        }

        // Runs once; the component removes itself after placing.
        Destroy(this);
    }
}
