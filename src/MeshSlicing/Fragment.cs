/*
 * Builds pooled physics fragments from cut mesh pieces and removes them after a delay, optionally
 * fading them out first. Create(MeshInstance...) takes a fragment from the pool for its collider
 * type, or builds a new one, and places it at the source transform. It then gives it either a
 * supplied material or a shared, reference-counted copy of the source material, plus a convex mesh
 * collider or a box collider with a minimum size. DestroySelf(delay, fadeTime) arms timers that
 * Update counts down. Update then either fades alpha through a render callback or sends the
 * fragment back to its pool.
 */
using UnityEngine;
using System.Collections.Generic;
using TNet;

namespace MeshSlicing
{
	/// <summary>
	/// A fragment of a potentially cut out mesh.
	/// I didn't siphon the object pooling stuff into its own script, but it could easily be done.
	/// Technically, we don't even need these inside the "MeshSlicing" namespace.
	/// </summary>

	public class Fragment : MonoBehaviour
	{
		// Game Objects
		[System.NonSerialized] public MeshInstance mesh;
		[System.NonSerialized] public GameObject go;
		[System.NonSerialized] public Transform trans;
		[System.NonSerialized] public MeshFilter meshFilter;
		[System.NonSerialized] public MeshRenderer meshRenderer;
		[System.NonSerialized] public MeshCollider meshCollider;
		[System.NonSerialized] public BoxCollider boxCollider;
		[System.NonSerialized] public Rigidbody rb;
		[System.NonSerialized] public float delay, fadeTime, alpha = 1f;

		/// <summary>
		/// Pooled fragments that have a MeshCollider go here and those with a BoxCollider go in
		/// mUnused1, since each fragment is built with only one collider type.
		/// </summary>
		static TNet.List<Fragment> mUnused0 = new TNet.List<Fragment>();
		static TNet.List<Fragment> mUnused1 = new TNet.List<Fragment>();
		static GameObject mRoot = null;
		static int mCounter = 0;
		/// <summary>
		/// -1 means the "_FadeOut" property ID has not been looked up yet; Update resolves it the
		/// first time a delay runs out.
		/// </summary>
		static int mFadeOutProp = -1;
        class MaterialEntry {
            public Material material;
            public int counter = 0;
        }

        /// <summary>
        /// Maps a source material to its shared copy and the number of live fragments using that
        /// copy.
        /// </summary>
        private static Dictionary<Material, MaterialEntry> mMats = new Dictionary<Material, MaterialEntry>();
		/// <summary>
		/// Caches the replacement shader for each source shader, so Shader.Find runs once per
		/// shader.
		/// </summary>
		private static Dictionary<Shader, Shader> mShaders = new Dictionary<Shader, Shader>();

		[System.NonSerialized] private MaterialEntry mMatEntry;
		[System.NonSerialized] private bool mFading = false;

		/// <summary>
		/// The search matches either the source key or the copy itself, so passing in a copied
		/// material reuses its entry instead of copying it again.
		/// </summary>
		static MaterialEntry GetMatEntry(Material source, bool createIfMissing = false)
		{
			if (source == null) {
                return null;
			}
			
			foreach (KeyValuePair<Material, MaterialEntry> pair in mMats) {
				if (pair.Key == source || pair.Value.material == source) {
			   		return pair.Value;
				}
			}
			
			if (createIfMissing) {
				var matEntry = new MaterialEntry();
				matEntry.material = new Material(source);
				mMats[source] = matEntry;
				
				Shader shader = source.shader;
				if (shader != null) {
					Shader newShader;
					if (!mShaders.TryGetValue(shader, out newShader)) {
						// Falls back to the source shader when no shader with this suffixed name
						// exists.
						newShader = Shader.Find(shader.name + " (Destroyed)");
						if (newShader == null) newShader = shader;
						mShaders[shader] = newShader;
					}
					
					matEntry.material.shader = newShader;
				}
				
				return matEntry;
			}

		   return null;
		}

		/// <summary>
		/// Create a fragment using the specified cut mesh piece.
		/// </summary>

		static public Fragment Create (MeshInstance cut, bool meshCollider = true, Material mat = null)
		{
			if (!cut.original) return null;

			// Don't use a mesh collider the mesh isn't big enough
			if (meshCollider && (!cut.canHaveMeshCollider || cut.size < 0.05)) meshCollider = false;

			// Fragments within 20 units of the floating origin get interpolation: a distance of 15
			// gives Interpolate and 25 gives None. A fragment taken from the pool keeps the
			// setting it was built with.
			float dist = Vector3.Distance(FloatingOrigin.localPosition, cut.original.position);
			Fragment f = Create(meshCollider, dist < 20f);

			f.trans.position = cut.original.position;
			f.trans.rotation = cut.original.rotation;
			f.trans.localScale = cut.original.lossyScale;
			f.rb.drag = 0.1f;
			f.rb.angularDrag = 0.1f;
			f.rb.isKinematic = false;

			f.mesh = cut;
			f.meshFilter.sharedMesh = cut.mesh;

			if (mat == null)
			{
				f.mMatEntry = GetMatEntry(cut.material, true);
				if (f.mMatEntry != null) {
					f.meshRenderer.sharedMaterial = f.mMatEntry.material;
					// Each fragment adds one use; Clear subtracts it and destroys the copy when
					// the count reaches zero.
					f.mMatEntry.counter++;
				}
			}
			else
			{
				// A supplied material has no entry, so Clear never destroys it.
				f.mMatEntry = null;
				f.meshRenderer.sharedMaterial = mat;
			}

			if (meshCollider)
			{
				f.meshCollider.convex = true;
				f.meshCollider.sharedMesh = cut.mesh;
				f.meshCollider.enabled = true;
			}
			else
			{
				Bounds b = cut.mesh.bounds;
				Vector3 size = b.size;
				// Each axis is clamped so flat pieces still get a solid box: a size of (1, 0, 0.3)
				// becomes (1, 0.05, 0.3).
				if (size.x < 0.05f) size.x = 0.05f;
				if (size.y < 0.05f) size.y = 0.05f;
				if (size.z < 0.05f) size.z = 0.05f;
				f.boxCollider.center = b.center;
				f.boxCollider.size = size;
				f.boxCollider.enabled = true;
			}

			// The fragment is returned inactive, so the caller has to activate it.
			f.go.SetActive(true);
			f.go.SetActive(false);
			return f;
		}

		/// <summary>
		/// Create a new fragment.
		/// </summary>

		static Fragment Create (bool meshCollider, bool smoothPhysics)
		{
			Fragment f = null;
			f = meshCollider ? mUnused0.Pop() : mUnused1.Pop();
			// A pooled fragment skips all the setup below, which is why Create(MeshInstance...)
			// resets the transform, drag and kinematic state on every use.
			if (f != null) { return f; }

			if (!mRoot) mRoot = new GameObject("Fragments");

			GameObject go = TNet.UnityTools.AddChild(mRoot);
			go.SetActive(false);
			go.AddComponent<AffectedByFloatingOrigin>();
			go.name = "Fragment " + (mCounter++);
            f = go.AddComponent<Fragment>();

			f.go = go;
			f.trans = go.transform;
			f.meshFilter = go.AddComponent<MeshFilter>();
			f.meshRenderer = go.AddComponent<MeshRenderer>();

			if (meshCollider) f.meshCollider = go.AddComponent<MeshCollider>();
			else f.boxCollider = go.AddComponent<BoxCollider>();
			f.rb = go.AddComponent<Rigidbody>();
			f.rb.interpolation = smoothPhysics ? RigidbodyInterpolation.Interpolate : RigidbodyInterpolation.None;

			AdvancedDrag ad = go.AddComponent<AdvancedDrag>();
			ad.overrideCenter = false;
			ad.simplified = true;

			var sdC = new AdvancedDrag.DragCoefficients();
			sdC.forward =
			sdC.reverse =
			sdC.left =
			sdC.right =
			sdC.up =
			sdC.down = 0.1f;
			sdC.angular = 0.01f;
			ad.coefficients = sdC;

			return f;
		}

		/// <summary>
		/// Clear out the fragment.
		/// </summary>

		void Clear ()
		{
			if (mMatEntry != null) {
				if (--mMatEntry.counter == 0) {
					Destroy(mMatEntry.material);
					// Stops right after Remove, so the loop never continues over a dictionary that
					// has just changed.
					foreach (KeyValuePair<Material, MaterialEntry> pair in mMats) {
						if (pair.Value == mMatEntry) {
							mMats.Remove(pair.Key);
							break;
						}
					}
				}

				mMatEntry = null;
			}

			alpha = 1f;
			delay = 0f;
			fadeTime = 0f;
			mFading = false;

			if (mesh != null)
			{
				// The pooled original mesh can be passed onto the next fragment
				mesh.Clear();
				mesh = null;
			}

			// Clear out the new mesh
			if (meshCollider != null) meshCollider.sharedMesh = null;
			meshRenderer.sharedMaterial = null;
			// Drops the fade callback so a reused fragment does not render with a stale alpha.
			meshRenderer.RemoveOnRender(OnRender);
			meshFilter.sharedMesh = null;
		}

		/// <summary>
		/// Destroy this fragment, adding it into the 'unused' list.
		/// </summary>

		public void DestroySelf ()
		{
			go.SetActive(false);
			Clear();
			if (meshCollider != null) mUnused0.Add(this);
			else mUnused1.Add(this);
		}

		/// <summary>
		/// Destroy this fragment after the specified number of seconds, optionally fading out first.
		/// </summary>

		public void DestroySelf (float delay, float fadeTime = 0f)
		{
			// Keeps the earlier deadline when one is pending: a pending 3 with a new 5 stays 3,
			// and a pending 0 takes the new 5. fadeTime is always replaced.
			this.delay = (this.delay > 0f) ? Mathf.Min(this.delay, delay) : delay;
			this.fadeTime = fadeTime;
		}

		void OnRender (MaterialPropertyBlock block)
		{
			block.SetFloat(mFadeOutProp, alpha);
		}

		void Update ()
		{
			// Fragment fell off the map: Explanation for collisions messed up somewhere
			if (trans.position.y < -50f) { DestroySelf(); return; }
			if (delay == 0f && fadeTime == 0f) return;

			float delta = Time.deltaTime;

			if (delay > 0f)
			{
				delay -= Time.deltaTime;

				if (delay > 0f) return;

				// Adjust the alpha by the delta time so it doesn't pop into existence suddenly
				delta = -delay;
				delay = 0f;
			}

			if (!mFading)
			{
				if (mFadeOutProp == -1) mFadeOutProp = Shader.PropertyToID("_FadeOut");

				// When fading isn't possible (no fade time, a supplied material, or a shader
				// without _FadeOut), the fragment is pooled as soon as the delay ends.
				if (fadeTime > 0f && mMatEntry != null && mMatEntry.material != null) {
					if (mMatEntry.material.HasProperty(mFadeOutProp)) {
						mFading = true;
						meshRenderer.AddOnRender(OnRender, true);
					} else {
						DestroySelf();
						return;
					}
				} else {
					DestroySelf();
					return;
				}
			}

			if (mFading)
			{
				if (fadeTime > 0f)
				{
					// Records whether this frame crosses alpha 0.5. With fadeTime 5 and alpha
					// 0.52, a delta of 0.1 drops alpha to 0.5, so physics is changed exactly once:
					// colliders are turned off and drag goes up.
					bool removePhysics = (alpha > 0.5f);

					alpha -= delta / fadeTime;
					if (alpha < 0f) { DestroySelf(); return; }

					if (alpha <= 0.5f)
					{
						if (removePhysics)
						{
							rb.drag = 5f;
							rb.angularDrag = 0.25f;
							rb.isKinematic = false;
							if (meshCollider != null) meshCollider.enabled = false;
							else if (boxCollider != null) boxCollider.enabled = false;
						}

						// Waking the body every frame stops it from sleeping while it sinks
						// without colliders.
						rb.WakeUp();
					}
				}
				else DestroySelf();
			}
		}

		void OnDestroy ()
		{
			// Runs when Unity destroys the object; it releases the material use and removes the
			// fragment from both pools so it can't be popped again.
			Clear();
			mUnused0.Remove(this);
			mUnused1.Remove(this);
		}
	}
}
