/*
 * Shows or hides this object's renderer on each update tick, based on where the observer sits
 * relative to the assigned QuadSphere. It registers with TNUpdater while enabled. OnUpdate
 * evaluates the chosen condition and touches the renderer only when the result changes.
 */
using TNet;
using UnityEngine;

/// <summary>
/// Attaching this script to a quad sphere's child game objects will allow you to hide them once the conditions are met.
/// </summary>

[RequireComponent(typeof(Renderer))]
public class QuadSphereOptimization : MonoBehaviour, IUpdateable
{
	public enum VisState
	{
		Always,
		Near,
		Far,
		InAtmosphere,
		OutsideAtmosphere,
		CloseToSurface,
		FarAboveSurface,
	}

	public VisState visibleWhen = VisState.Always;
	public QuadSphere quadSphere;

	Renderer mRen;
	bool mVisible = true;

	/// <summary>
	/// mVisible is seeded from the renderer's current state, so the first OnUpdate writes to it
	/// only if the condition disagrees.
	/// </summary>
	void OnEnable () { TNUpdater.AddUpdate(this); mRen = GetComponent<Renderer>(); mVisible = mRen.enabled; }
	void OnDisable () { TNUpdater.RemoveUpdate(this); }

	public void OnUpdate ()
	{
		bool vis = false;

		if (visibleWhen == VisState.Always)
		{
			vis = true;
		}
		else if (quadSphere)
		{
			// With no quadSphere assigned, every state except Always leaves vis false, which hides
			// the renderer.
			switch (visibleWhen)
			{
				case VisState.Near: vis = (quadSphere.localObserverHeight < quadSphere.radius); break;
				case VisState.Far: vis = (quadSphere.localObserverHeight >= quadSphere.radius); break;
				case VisState.InAtmosphere: vis = (quadSphere.observerRelativeHeight < 1f); break;
				// observerRelativeHeight is clamped to 1. For a nonzero radius, equality holds
				// once the observer's distance reaches 1.025 times the radius.
				case VisState.OutsideAtmosphere: vis = (quadSphere.observerRelativeHeight == 1f); break;
				case VisState.CloseToSurface: vis = (quadSphere.observerRelativeHeight < 0.15); break;
				case VisState.FarAboveSurface: vis = (quadSphere.observerRelativeHeight >= 0.15); break;
			}
		}

		if (mVisible != vis)
		{
			mVisible = vis;
			mRen.enabled = vis;
		}
	}
}
