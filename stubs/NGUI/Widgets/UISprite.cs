// Stand-in for the UI library's sprite widgets (UIBasicSprite, UISprite, UI2DSprite, UITexture): sprite name, fill amount, texture and UV rectangle.
using UnityEngine;

/// <summary>
/// Shared state of the sprite-like widgets.
/// </summary>

public abstract class UIBasicSprite : UIWidget
{
	public enum Type { Simple, Sliced, Tiled, Filled, Advanced }
	public enum Flip { Nothing, Horizontally, Vertically, Both }

	[SerializeField] protected Type mType = Type.Simple;
	[SerializeField] protected float mFillAmount = 1f;

	/// <summary>
	/// How the sprite fills its rectangle.
	/// </summary>

	public Type type { get { return mType; } set { mType = value; } }

	/// <summary>
	/// Shown portion of a filled sprite, 0..1.
	/// </summary>

	public float fillAmount { get { return mFillAmount; } set { mFillAmount = Mathf.Clamp01(value); } }
}

/// <summary>
/// A sprite from an atlas.
/// </summary>

public class UISprite : UIBasicSprite
{
	[SerializeField] UIAtlas mAtlas;
	[SerializeField] string mSpriteName;

	/// <summary>
	/// Atlas holding the sprite.
	/// </summary>

	public UIAtlas atlas { get { return mAtlas; } set { mAtlas = value; } }

	/// <summary>
	/// Name of the sprite within the atlas.
	/// </summary>

	public string spriteName { get { return mSpriteName; } set { mSpriteName = value; } }

	/// <summary>
	/// The atlas entry of the sprite, or null.
	/// </summary>

	UISpriteData GetAtlasSprite () { return (mAtlas != null && !string.IsNullOrEmpty(mSpriteName)) ? mAtlas.GetSprite(mSpriteName) : null; }

	/// <summary>
	/// Whether the atlas has the sprite.
	/// </summary>

	public bool isValid { get { return GetAtlasSprite() != null; } }

	/// <summary>
	/// Snap to whole pixels and, for simple and filled sprites, take the sprite's own size.
	/// </summary>

	public override void MakePixelPerfect ()
	{
		base.MakePixelPerfect();
		UISpriteData sd = GetAtlasSprite();

		if (sd != null && (mType == Type.Simple || mType == Type.Filled))
		{
			width = sd.width;
			height = sd.height;
		}
	}
}

/// <summary>
/// A sprite drawn from the engine's own sprite asset (only its enums are used).
/// </summary>

public class UI2DSprite : UIBasicSprite { }

/// <summary>
/// A widget showing a whole texture (or the uvRect part of it).
/// </summary>

public class UITexture : UIBasicSprite
{
	[SerializeField] Texture mTexture;
	[SerializeField] Rect mRect = new Rect(0f, 0f, 1f, 1f);

	/// <summary>
	/// The texture shown.
	/// </summary>

	public override Texture mainTexture { get { return mTexture; } set { mTexture = value; } }

	/// <summary>
	/// Part of the texture shown, in 0..1 texture coordinates.
	/// </summary>

	public Rect uvRect { get { return mRect; } set { mRect = value; } }

	/// <summary>
	/// Snap to whole pixels and take the size of the shown part of the texture.
	/// </summary>

	public override void MakePixelPerfect ()
	{
		base.MakePixelPerfect();

		if (mTexture != null && mType == Type.Simple)
		{
			width = Mathf.RoundToInt(mTexture.width * mRect.width);
			height = Mathf.RoundToInt(mTexture.height * mRect.height);
		}
	}
}
