/*
 * Shows a faction flag texture on a renderer and lets a player who can manage the outpost pick it
 * from the flag list or type a custom name. The chosen name is stored through Set("texture") and
 * read back in OnSetData, and each change loads the texture from the Flags folder. While connected
 * but unable to send yet, loading waits in a coroutine until it can. OnRender supplies a white
 * texture until one is loaded.
 */
using UnityEngine;
using System.Collections;
using TNet;

/// <summary>
/// Faction flag.
/// </summary>

public class FlagObject : OutpostObject
{
	public Renderer renderer;

	[System.NonSerialized] static int mMainTex = -1;
	[System.NonSerialized] string mTextureName;
	[System.NonSerialized] Texture2D mTexture;

	public override void OnStart ()
	{
		base.OnStart();
		if (renderer != null) renderer.AddOnRender(OnRender, true);
	}

	void OnRender (MaterialPropertyBlock block)
	{
		// The shader property ID is resolved lazily on first render and shared by every flag
		// through the static field.
		if (mMainTex == -1) mMainTex = Shader.PropertyToID("_MainTex");
		block.SetTexture(mMainTex, mTexture != null ? mTexture : Texture2D.whiteTexture);
	}

	[GameOption(null, 0, true)]
	[FlagList]
	[Validator("canEdit")]
	[DoNotObfuscate]
	protected string texture
	{
		get { return string.IsNullOrEmpty(mTextureName) ? string.Empty : mTextureName; }
		set
		{
			if (mTextureName != value)
			{
				// "..." opens a text prompt instead of becoming the name; the typed value is
				// applied later by OnCustomFlag.
				if (value == "...")
				{
					UIInputWindow.Show(Localization.Get("flagTitle"), Localization.Get("flagDescription"), mTextureName, OnCustomFlag);
				}
				else
				{
					mTextureName = value;
					LoadTexture();
					Set("texture", value);
				}
			}
		}
	}

	void OnCustomFlag (string value, object parameter)
	{
		mTextureName = value;
		LoadTexture();
		Set("texture", value);
	}

	[DoNotObfuscate] protected bool canEdit
	{
		get
		{
			return isInteractable && outpost != null && outpost.canBeManagedByPlayer;
		}
	}

	protected override void OnSetData (DataNode data)
	{
		base.OnSetData(data);

		if (data != null)
		{
			string texName = Get("texture", mTextureName);

			// Reloads only when the synced name differs, so repeated data updates don't reload the
			// same texture.
			if (texName != mTextureName)
			{
				mTextureName = texName;
				LoadTexture();
			}
		}
	}

	void LoadTexture ()
	{
		if (string.IsNullOrEmpty(mTextureName))
		{
			mTexture = null;
		}
		else if (!TNManager.isConnected || tno.canSend)
		{
			mTexture = ResourceLoader.LoadTexture("Flags/" + mTextureName, true, TextureWrapMode.Clamp);
		}
		else
		{
			StartCoroutine("DelayedLoadTexture");
		}
	}

	IEnumerator DelayedLoadTexture ()
	{
		while (TNManager.isConnected && !tno.canSend) yield return null;
		mTexture = ResourceLoader.LoadTexture("Flags/" + mTextureName, true, TextureWrapMode.Clamp);
	}
}
