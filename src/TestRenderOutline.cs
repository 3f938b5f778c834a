/*
 * Renders the camera's view to a square PNG file chosen through a save dialog, run from the
 * component's context menu. GetRenderBytes first frames the target with SetupCamera when one is
 * set, then renders once into a temporary render texture, reads it back and encodes it.
 */
using System.IO;
using UnityEngine;

[RequireComponent(typeof(Camera))]
public class TestRenderOutline : MonoBehaviour
{
    public GameObject target;
    public float zoomRange = 0.55f;
    public int size = 256;

    [ContextMenu("Render")]
    void Render ()
    {
        string path = FileDialog.ShowSave("render", "png");
        if (string.IsNullOrEmpty(path)) return;

        byte[] bytes = GetRenderBytes();
        File.WriteAllBytes(path, bytes);
    }
    
    byte[] GetRenderBytes ()
    {
        Camera cam = GetComponent<Camera>();

        if (target != null) SetupCamera(cam);

        RenderTexture rt = new RenderTexture(size, size, 24, RenderTextureFormat.ARGB32);
        cam.targetTexture = rt;
        cam.Render();
        cam.targetTexture = null;
        // ReadPixels copies from the active render texture, so rt is made active before reading
        // and cleared afterwards.
        RenderTexture.active = rt;

        Texture2D tex = new Texture2D(size, size, TextureFormat.ARGB32, false);
        tex.ReadPixels(new Rect(0, 0, size, size), 0, 0);
        RenderTexture.active = null;

        byte[] bytes = tex.EncodeToPNG();
        DestroyImmediate(tex);
        DestroyImmediate(rt);
        return bytes;
    }

    void SetupCamera (Camera cam)
    {
        // Bounds start inverted at the float extremes so the first renderer replaces them; with no
        // renderers the camera is left unchanged.
        Vector3 bMin = new Vector3(float.MaxValue, float.MaxValue, float.MaxValue);
        Vector3 bMax = new Vector3(float.MinValue, float.MinValue, float.MinValue);
        Renderer[] rends = target.GetComponentsInChildren<Renderer>();

        if (rends.Length > 0)
        {
            foreach (var r in rends)
            {
                var b = r.bounds;
                Vector3 min = b.min;
                Vector3 max = b.max;

                bMin.x = Mathf.Min(bMin.x, min.x);
                bMax.x = Mathf.Max(bMax.x, max.x);
                bMin.y = Mathf.Min(bMin.y, min.y);
                bMax.y = Mathf.Max(bMax.y, max.y);
                bMin.z = Mathf.Min(bMin.z, min.z);
                bMax.z = Mathf.Max(bMax.z, max.z);
            }

            // Scaled extent of the target. A 10-unit-wide box at 0.55 gives an orthographic size
            // of 5.5, which is half the view height, so the view spans 11 units.
            Vector3 size = (bMax - bMin) * zoomRange;

            Transform t = cam.transform;
            t.position = Vector3.Lerp(bMin, bMax, 0.5f);
            t.rotation = Quaternion.LookRotation(Vector3.down);
            cam.orthographic = true;
            // The camera looks straight down from the box centre, so the clip range spans both
            // sides of it, and the larger of x and z sets the view size.
            cam.nearClipPlane = -size.magnitude;
            cam.farClipPlane = size.magnitude;
            cam.orthographicSize = Mathf.Max(size.x, size.z);
        }
    }
}
