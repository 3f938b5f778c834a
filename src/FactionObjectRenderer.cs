/*
 * Extends LODObject to feed a FactionObject's condition and faction color scheme into each
 * render's MaterialPropertyBlock. OnStart finds the FactionObject on the LOD instance or in the
 * parent chain when none is assigned. needsOnRender keeps render callbacks running while faction
 * colors are on or condition is below 1. OnRender resolves shader property IDs once, writes the
 * condition value and a damage-texture override, then applies the scheme's colors.
 */
using System.IO; using System; using UnityEngine; using TNet; using System.Collections; using System.Collections.Generic;
/// <summary>
/// Faction-aware LOD object that will render replaceable color tint or grunge textures for Condition-aware objects.
/// </summary>

[ExecuteInEditMode]
public class FactionObjectRenderer : LODObject
{
	public FactionObject factionObject;
	public CustomMaterialBlock customBlock;

	[Tooltip("Whether faction colors need to apply to this object")]
	public bool factionColors = true;

	[Tooltip("Whether this object has a damaged state in the shader")]
	public bool conditionState = true;

	[Tooltip("If set to 'true', the damage texture will be kept even at 100% condition. Needed for dissolve effects.")]
	public bool forceDamageTex = false;

	[Tooltip("If 'true', the object will not use the metallic properties and will have a very muted specular component")]
	public bool noMetal = false;

	public override bool needsOnRender
	{
		get
		{
			// With no FactionObject, only the base class decides whether rendering callbacks are
			// needed.
			if (factionObject == null) return base.needsOnRender;
			if (base.needsOnRender) return true;
			if (factionColors) return true;
			if (factionObject.condition < 1f) return true;
			return false;
		}
	}

	/// <summary>
	/// A single shared white texture used in place of the damage texture at full condition.
	/// </summary>
	static Texture2D mDummy;

	[NonSerialized] ColorScheme mCachedScheme;

	[NonSerialized] bool mExplicitType = false;
	[NonSerialized] ColorScheme.Type mType;

	[NonSerialized] float mCachedCond = -1f;

	/// <summary>
	/// Shared shader property IDs; -1 marks them as not yet resolved, and the first OnRender with a
	/// FactionObject fills both.
	/// </summary>
	static int mCondProp = -1;
	static int mDamageTexProp = -1;

	public ColorScheme.Type type
	{
		get
		{
			// Once the setter has run, the explicit type wins over the outpost or vehicle color
			// type.
			if (mExplicitType) return mType;
			OutpostObject outpost = factionObject as OutpostObject;
			if (outpost != null) return outpost.colorType;
			Vehicle veh = factionObject as Vehicle;
			if (veh != null) return veh.colorType;
			return ColorScheme.Type.Vehicle;
		}
		set { mType = value; mExplicitType = true; }
	}

	public override void OnStart ()
	{
		base.OnStart();
		if (factionObject == null)
		{
			if (instance != null) factionObject = instance.GetComponent<FactionObject>();
			if (factionObject == null) factionObject = GetComponentInParent<FactionObject>();
		}
	}

	/// <summary>
	/// Sync above variables every time the object needs rendering.
	/// </summary>

	protected override void OnRender (MaterialPropertyBlock block)
	{
		base.OnRender(block);
		if (factionObject != null)
		{
			if (mCondProp == -1)
			{
				mCondProp = Shader.PropertyToID("_Condition");
				mDamageTexProp = Shader.PropertyToID("_DamageTex");
			}

			mCachedScheme = factionObject.GetColorScheme(type);
			// FactionOutpost objects always render at full condition.
			mCachedCond = factionObject is FactionOutpost ? 1f : factionObject.condition;

			if (conditionState)
			{
				block.SetFloat(mCondProp, mCachedCond);

				// At exactly full condition, the damage texture is replaced with plain white
				// unless forceDamageTex keeps it, for example for dissolve effects.
				if (!forceDamageTex && mCachedCond == 1f)
				{
					if (mDummy == null) mDummy = Texture2D.whiteTexture;
					block.SetTexture(mDamageTexProp, mDummy);
				}
			}

			// Colors are skipped when factionColors is off or the object returns no scheme for
			// this type.
			if (factionColors && mCachedScheme != null) mCachedScheme.SetColors(block, noMetal);
		}
	}
}
