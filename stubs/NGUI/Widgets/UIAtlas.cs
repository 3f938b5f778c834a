// Stand-in for the UI library's atlases (UIAtlas, UISpriteData) and UISpriteCollection: named sprite rectangles, and a set of sprites that answer clicks and hovers.
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// One sprite of an atlas: its name and size.
/// </summary>

[System.Serializable]
public class UISpriteData
{
	public string name = "Sprite";
	public int width = 0;
	public int height = 0;
}

/// <summary>
/// A texture holding many sprites, looked up by name.
/// </summary>

public class UIAtlas : MonoBehaviour
{
	/// <summary>
	/// The atlas's sprites.
	/// </summary>

	public List<UISpriteData> spriteList = new List<UISpriteData>();

	/// <summary>
	/// The sprite with that name, or null.
	/// </summary>

	public UISpriteData GetSprite (string name)
	{
		for (int i = 0; i < spriteList.Count; ++i) if (spriteList[i].name == name) return spriteList[i];
		return null;
	}
}

/// <summary>
/// Many sprites drawn as one widget, each keyed by an object; events on the collection's object
/// are passed on for the sprite under the last event position.
/// </summary>

public class UISpriteCollection : UIBasicSprite
{
	public delegate void OnHoverCB (object obj, bool isOver);
	public delegate void OnClickCB (object obj);

	/// <summary>
	/// One sprite of the collection: where it is and whether it is shown (what it looks like is not drawn here).
	/// </summary>

	class Sprite
	{
		public Vector2 pos;
		public float width;
		public float height;
		public Vector2 pivot;
		public bool enabled;
	}

	/// <summary>
	/// Atlas the sprites come from.
	/// </summary>

	public UIAtlas atlas;

	[System.NonSerialized] public OnClickCB onClick;
	[System.NonSerialized] public OnHoverCB onHover;
	[System.NonSerialized] public OnHoverCB onTooltip;

	[System.NonSerialized] Dictionary<object, Sprite> mSprites = new Dictionary<object, Sprite>();
	[System.NonSerialized] object mHover;

	/// <summary>
	/// Add (or replace) the sprite kept under the key.
	/// </summary>

	public void AddSprite (object id, string spriteName, Vector2 pos, float width, float height, Color color, Vector2 pivot, float rot, Type type, Flip flip, bool enabled = true)
	{
		Sprite s = new Sprite();
		s.pos = pos;
		s.width = width;
		s.height = height;
		s.pivot = pivot;
		s.enabled = enabled;
		mSprites[id] = s;
	}

	/// <summary>
	/// Move a sprite and show or hide it.
	/// </summary>

	public void SetPosition (object id, Vector2 pos, bool visible)
	{
		Sprite s;
		if (mSprites.TryGetValue(id, out s)) { s.pos = pos; s.enabled = visible; }
	}

	/// <summary>
	/// Remove every sprite.
	/// </summary>

	public void Clear () { mSprites.Clear(); mHover = null; }

	/// <summary>
	/// Key of the topmost visible sprite under the local point, or null.
	/// </summary>

	object GetCurrentSpriteID (Vector2 localPos)
	{
		object found = null;

		foreach (KeyValuePair<object, Sprite> p in mSprites)
		{
			Sprite s = p.Value;
			if (!s.enabled) continue;
			float x0 = s.pos.x - s.pivot.x * s.width, y0 = s.pos.y - s.pivot.y * s.height;
			if (localPos.x >= x0 && localPos.x <= x0 + s.width && localPos.y >= y0 && localPos.y <= y0 + s.height) found = p.Key;
		}
		return found;
	}

	object GetEventSprite () { return GetCurrentSpriteID(cachedTransform.InverseTransformPoint(UICamera.lastWorldPosition)); }

	void OnClick ()
	{
		object id = GetEventSprite();
		if (id != null && onClick != null) onClick(id);
	}

	void OnHover (bool isOver)
	{
		object id = isOver ? GetEventSprite() : null;
		if (id == mHover) return;
		if (mHover != null && onHover != null) onHover(mHover, false);
		mHover = id;
		if (mHover != null && onHover != null) onHover(mHover, true);
	}

	void OnTooltip (bool show)
	{
		object id = show ? GetEventSprite() : mHover;
		if (id != null && onTooltip != null) onTooltip(id, show);
	}
}
