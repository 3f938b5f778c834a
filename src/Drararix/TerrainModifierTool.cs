/*
 * While the static isActive flag is set in play mode, this tool moves a projector to the last
 * UI-camera world point and hides it beyond 60 units from the floating origin. Holding a press on
 * terrain flattens heightmap patches there, repeated every 0.15 seconds, and any release syncs
 * changed modifiers.
 */
using UnityEngine;
using TNet;

namespace Drararix
{
	[ExecuteInEditMode]
	public class TerrainModifierTool : MonoBehaviour
	{
		[System.NonSerialized]
		public static bool isActive = false;

		public Projector projector;

		[Range(1f, 12f)]
		public float radius = 6f;
		[Range(0f, 1f)]
		public float hardness = 0.5f;

		[System.NonSerialized]
		float mPressed = 0f;

		void OnEnable()
		{
			if (!Application.isPlaying) return;
			UICamera.onPress += OnPress;
		}

		void OnDisable()
		{
			if (!Application.isPlaying) return;
			UICamera.onPress -= OnPress;
		}

		/// <summary>
		/// Keeps the projector's size and the material's _Hardness matching the inspector values,
		/// writing only when they differ.
		/// </summary>
		void OnValidate ()
		{
			if (projector != null)
			{
				if (projector.orthographicSize != radius)
					projector.orthographicSize = radius;

				Material mat = projector.material;

				if (mat != null && mat.GetFloat("_Hardness") != hardness)
					mat.SetFloat("_Hardness", hardness);
			}
		}

		/// <summary>
		/// mPressed holds the press start time and 0 means not held; a release on any object ends
		/// painting.
		/// </summary>
		void OnPress(GameObject go, bool state)
		{
			if (!state)
			{
				TerrainHeightmapModifier.SyncAll();
				mPressed = 0f;
			}
			else if (isActive && go.layer == LayerMask.NameToLayer("Terrain"))
			{
				mPressed = Time.time;
			}
		}

		void Update ()
		{
			if (!Application.isPlaying) return;

			if (isActive)
			{
				Vector3 fpos = UICamera.lastWorldPosition;
				Transform t = projector.transform;
				t.position = fpos;

				if (Vector3.Distance(fpos, FloatingOrigin.localPosition) > 60f)
				{
					projector.enabled = false;
				}
				else
				{
					projector.enabled = true;

					if (mPressed != 0f)
					{
						float delta = Time.time - mPressed;

						// For example, with a press at t=2.0, a frame at 2.1 skips, while a frame
						// at 2.16 paints and moves mPressed to 2.16.
						if (delta < 0.15f) return;

						// mPressed stays unchanged here, so the next frame retries once the
						// terrain settles.
						if (!MeshTerrain.isValid ||
							MeshTerrain.isWorking ||
							MeshTerrain.isChanging) return;

						mPressed = Time.time;

						// fpos is relative to the floating origin, so adding positionOffset gives
						// the absolute position.
						TerrainHeightmapModifier.PaintAll(
							FloatingOrigin.positionOffset + fpos,
							radius, hardness,
							TerrainHeightmapModifier.PaintOperation.Flatten);
					}
				}
			}
			else if (projector.enabled) projector.enabled = false;
		}
	}
}
