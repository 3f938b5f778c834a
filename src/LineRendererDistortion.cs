/*
 * Draws a LineRenderer from this transform to endPoint as a wavering line: interior points every
 * interval units are pushed sideways by animated simplex noise while both ends stay fixed. The
 * offset ramps in over the first turbulenceLength and out over the last, and shrinks on lines
 * shorter than turbulenceLength.
 */
using UnityEngine;
using TNet;

[RequireComponent(typeof(LineRenderer))]
public class LineRendererDistortion : MonoBehaviour
{
	public Transform endPoint;

	public float interval = 1f;
	public float turbulenceWidth = 0.25f;
	public float turbulenceLength = 4f;
	Transform mTrans;
	LineRenderer mRen;

	[Header("Noise")]
	public int octaves = 1;
	public float frequency = 1f;
	public float lacunarity = 2f;
	public float timeScale = 10f;

	LibNoise.SimplexNoise mNoise;

	List<Vector3> mPoints = new List<Vector3>();

	void OnEnable ()
	{
		if (mTrans == null)
		{
			mTrans = transform;
			mRen = GetComponent<LineRenderer>();
			mRen.useWorldSpace = true;
		}
		Update();
	}

	static float EaseInOut (float val) { return (val - Mathf.Sin(val * Mathf.PI * 2f) / Mathf.PI / 2f); }

	void Update ()
	{
		var v0 = mTrans.position;
		// Without endPoint the previous frame's last point is reused as the end, or the start on
		// the first frame.
		var v1 = (endPoint != null) ? endPoint.position : (mPoints.size > 1 ? mPoints.buffer[mPoints.size - 1] : v0);
		var diff = v1 - v0;
		float dist = diff.magnitude;

		mPoints.Clear();
		mPoints.Add(v0);

		if (dist > interval)
		{
			if (mNoise == null)
			{
				mNoise = new LibNoise.SimplexNoise();
				mNoise.octaves = octaves;
				mNoise.frequency = frequency;
				mNoise.lacunarity = lacunarity;
			}

			var rot = Quaternion.LookRotation(v1 - v0);

			// Turbulent beam
			if (turbulenceWidth > 0f && turbulenceLength > 0 && dist > interval)
			{
				diff /= dist;
				float time = Time.time * timeScale;
				// A 10-unit line with interval 1 gives 11 steps: 9 noisy interior points plus the
				// two ends.
				int steps = Mathf.CeilToInt(dist / interval) + 1;

				for (int i = 1; i < steps - 1; ++i)
				{
					// The noise is rotated into the plane perpendicular to the line, so offsets
					// never move points along it.
					var offset = rot * (Vector3)new Vector3D(mNoise.GetValue(i, 0, time), mNoise.GetValue(0, i, time), 0);

					float amt = i * interval;
					var p = v0 + diff * amt;
					float strength = Mathf.Clamp01(dist / turbulenceLength);

					float factor = 1f;
					if (amt < turbulenceLength) factor *= amt / turbulenceLength;
					if (amt > (dist - turbulenceLength)) factor *= 1f - (amt - (dist - turbulenceLength)) / turbulenceLength;
					// For dist 10, turbulenceLength 4 and amt 2 the ramp gives 0.5, EaseInOut
					// keeps 0.5, and a width of 0.25 scales it to 0.125.
					factor = EaseInOut(factor) * turbulenceWidth;

					mPoints.Add(p + offset * (strength * factor));
				}
			}
		}

		mPoints.Add(v1);

		mRen.positionCount = mPoints.size;

		for (int i = 0; i < mPoints.size; ++i)
			mRen.SetPosition(i, mPoints.buffer[i]);
	}
}
