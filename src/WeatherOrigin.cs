using UnityEngine;

//=================================
// Passes this object's position to the shaders as the world offset.
//=================================

public class WeatherOrigin : MonoBehaviour
{
	int mPropID = -1;

	void LateUpdate()
	{
		if (mPropID == -1) mPropID = Shader.PropertyToID("_WorldOffset");
		// Runs in LateUpdate so shaders get this frame's final position after other scripts have
		// moved the object.
		Shader.SetGlobalVector(mPropID, transform.position);
	}
}
