using UnityEngine;

/// <summary>
/// Control of a single scanning beam transform.
/// </summary>

public class ScanningBeam : MonoBehaviour
{
	public Renderer beamRenderer;
	public Projector beamProjector;
	public Light beamLight;

	VehicleTurret mTurret;
	Transform mTrans;
	Material mProjMat;
	float mAlpha = 0f;
	bool mFadeIn = false;
	Color mProjColor;
	Color mBeamColor;
	float mBeamIntensity;
	bool mIsOn = false;

	void Start ()
	{
		if (mTrans == null)
		{
			mTrans = transform;
			// The projector material is copied so fading one beam never changes other projectors
			// that share the asset.
			mProjMat = new Material(beamProjector.material);
			beamProjector.material = mProjMat;
			mProjColor = mProjMat.color;
			mProjMat.color = new Color(0f, 0f, 0f, 0f);
			mTurret = GetComponentInParent<VehicleTurret>();

			// Scanning beam uses a render block to set its custom alpha.
			mBeamColor = beamRenderer.sharedMaterial.color;

			// The beam alpha is applied per renderer through a property block, which leaves the
			// shared material unchanged.
			beamRenderer.AddOnRender(OnRender, true);

			mBeamIntensity = beamLight.intensity;
			beamLight.intensity = 0f;
		}
	}

	/// <summary>
	/// Scanning beam uses a render block to set its custom alpha.
	/// </summary>

	void OnRender (MaterialPropertyBlock block)
	{
		block.SetColor("_Color", new Color(mBeamColor.r, mBeamColor.g, mBeamColor.b, mBeamColor.a * mAlpha));
	}

	void Update ()
	{
		Vector3 dir = mTurret.aimTarget - mTrans.position;
		float dist = dir.magnitude;
		if (dist > 0f) dir /= dist;

		// The beam fades in only while its target is within 20 units and within 25 degrees of
		// the beam's forward direction.
		if (mFadeIn && dist < 20f && Vector3.Angle(mTrans.forward, dir) < 25f)
		{
			// Renderer scale, projector clip and light range all follow the distance. A target 10
			// units away gives 17.
			float s = dist * 1.7f;
			mAlpha = Mathf.MoveTowards(mAlpha, 1f, Time.deltaTime * 4f);
			beamRenderer.transform.localScale = new Vector3(s, s, s);
			mProjMat.color = mProjColor * mAlpha;
			beamProjector.farClipPlane = s;
			// Brightness is raised up to 50 percent by the sun colour's alpha.
			beamLight.intensity = mBeamIntensity * mAlpha * (1f + 0.5f * Mathf.Clamp01(PlanetaryCycle.currentSunColor.a));
			beamLight.range = s;
		}
		else if(mAlpha > 0f)
		{
			mAlpha = Mathf.MoveTowards(mAlpha, 0f, Time.deltaTime * 4f);
			mProjMat.color = mProjColor * mAlpha;
			beamLight.intensity = mBeamIntensity * mAlpha;
		}
		else
		{
			mIsOn = false;
			// Once fully faded, the object turns itself off and Update stops until TurnOn runs
			// again.
			gameObject.SetActive(false);
		}
	}

	public void TurnOn (TNet.Vector3D pos)
	{
		if (!mIsOn)
		{
			mIsOn = true;

			// TurnOn can run before Start on an inactive object, so initialisation is forced here.
			if (mTrans == null) Start();
			mTurret.autoClearTarget = false;
			mTurret.SetTarget(pos);
			mFadeIn = true;
			gameObject.SetActive(true);
		}
	}

	public void TurnOff ()
	{
		if (mIsOn)
		{
			mIsOn = false;
			mFadeIn = false;
			// The beam keeps the turret's target pinned while on and releases it once TurnOff is
			// called.
			if (mTurret != null) mTurret.autoClearTarget = true;
		}
	}
}
