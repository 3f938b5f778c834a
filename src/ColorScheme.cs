using System;
using System.IO;
using TNet;
using UnityEngine;

/// <summary>
/// This class holds a color and specular color scheme used by the Vehicle Creator.
/// </summary>

public class ColorScheme : IDataNodeSerializable
{
	/// <summary>
	/// Numeric values of this enum may be stored, so keep them fixed.
	/// </summary>
	public enum Type
	{
		Structure = 0,
		Vehicle = 1,
	}

	public Color color0, color1, color2, color3;
	public Color spec0, spec1, spec2, spec3;
	public Color metallic, smoothness;

	// Validated colors
	bool mValidated = false;
	Color mValidColor0, mValidColor1, mValidColor2, mValidColor3;
	Color mValidSpec0, mValidSpec1, mValidSpec2, mValidSpec3;

	// Color indices used to access old data format as used by Version 4 by parent index + this
	static string[] mOldColors = new string[] { "color0", "color1", "color2", "color3", "color4", "color5", "color6", "color7" };
	static string[] mOldSpecular = new string[] { "spec0", "spec1", "spec2", "spec3", "spec4", "spec5", "spec6", "spec7" };

	public ColorScheme() { }

	public ColorScheme (Type type)
	{
		if (type == Type.Vehicle)
		{
			color0 = new Color(1f , 1f, 1f, 1f);
			color1 = new Color(0f , 0f, 0f, 1f);
			color2 = new Color(0.859f, 0.098f, 0.000f, 1f);
			color3 = new Color(0.35f, 0.35f, 0.35f, 0.35f);

			spec0 = new Color(1f, 1f, 1f, 0f);
			spec1 = new Color(1f, 1f, 1f, 1f);
			spec2 = new Color(1f, 0.141f, 0f, 1f);
			spec3 = new Color(1f, 1f, 1f, 0f);

			metallic   = new Color(0.25f, 0.9f, 0.9f, 0.0f);
			smoothness = new Color(0.80f, 0.9f, 0.9f, 0.2f);
		}
		else
		{
			color0 = new Color(1.00f, 1.00f, 1.00f, 1f);
			color1 = new Color(1.00f, 0.20f, 0.00f, 1f);  // Highlight color
			color2 = new Color(0.65f, 0.65f, 0.65f, 1f);  // Shading/darker paint color
			color3 = new Color(0.20f, 0.20f, 0.20f, 0.2f);

			spec0 = new Color(0f, 0f, 0f, 0f);
			spec1 = new Color(0f, 0f, 0f, 0f);
			spec2 = new Color(0f, 0f, 0f, 0f);
			spec3 = new Color(0f, 0f, 0f, 0f);

			metallic   = new Color(0.20f, 0.9f, 0.0f, 0.0f);
			smoothness = new Color(0.80f, 0.8f, 0.5f, 0.2f);
		}

		// Defaults with transparent specular alpha are baked into opaque colors here, so later
		// code can assume spec alpha is 1.
		FixSpecular();
	}

	/// <summary>
	/// Get the specified color by index. Legacy.
	/// Note that unlike the other parameters, colors are not saved under their own variable into the Data Node
	/// since they are easier to load that way.
	/// </summary>

	public Color GetColor (int index)
	{
		// Any index outside 0-3 falls back to color0.
		switch (index)
		{
			case 0: return color0;
			case 1: return color1;
			case 2: return color2;
			case 3: return color3;
		}
		return color0;
	}

	/// <summary>
	/// Get the specified specular color by index. Legacy.
	/// </summary>

	public Color GetSpecular (int index)
	{
		switch (index)
		{
			case 0: return spec0;
			case 1: return spec1;
			case 2: return spec2;
			case 3: return spec3;
		}
		return spec0;
	}

	/// <summary>
	/// Get the metallic value by index.
	/// </summary>

	public float GetMetallic (int index)
	{
		// Index 0-3 maps to the r, g, b, a channels; other indices read as 0.
		switch (index)
		{
		case 0: return metallic.r;
		case 1: return metallic.g;
		case 2: return metallic.b;
		case 3: return metallic.a;
		default: return 0f;
		}
	}

	/// <summary>
	/// Get the smoothness value by index.
	/// </summary>

	public float GetSmoothness (int index)
	{
		switch (index)
		{
		case 0: return smoothness.r;
		case 1: return smoothness.g;
		case 2: return smoothness.b;
		case 3: return smoothness.a;
		default: return 0f;
		}
	}

	/// <summary>
	/// Set the specified color by index.
	/// </summary>

	public void SetColor (int index, Color c)
	{
		// Indices outside 0-3 are silently ignored.
		switch (index)
		{
			case 0: color0 = c; break;
			case 1: color1 = c; break;
			case 2: color2 = c; break;
			case 3: color3 = c; break;
		}
	}

	/// <summary>
	/// Set the specified specular color by index.
	/// </summary>

	public void SetSpecular (int index, Color c)
	{
		switch (index)
		{
			case 0: spec0 = c; break;
			case 1: spec1 = c; break;
			case 2: spec2 = c; break;
			case 3: spec3 = c; break;
		}
	}

	public void SetMetallic (int index, float f)
	{
		switch (index)
		{
		case 0: metallic.r = f; break;
		case 1: metallic.g = f; break;
		case 2: metallic.b = f; break;
		case 3: metallic.a = f; break;
		}
	}

	public void SetSmoothness (int index, float f)
	{
		switch (index)
		{
		case 0: smoothness.r = f; break;
		case 1: smoothness.g = f; break;
		case 2: smoothness.b = f; break;
		case 3: smoothness.a = f; break;
		}
	}

	/// <summary>
	/// Validate all colors so that black is never used.
	/// </summary>

	public void ValidateColors ()
	{
		mValidated = true;
		mValidColor0 = ValidateColor(color0);
		mValidColor1 = ValidateColor(color1);
		mValidColor2 = ValidateColor(color2);
		mValidColor3 = ValidateColor(color3);
		mValidSpec0  = ValidateColor(spec0);
		mValidSpec1  = ValidateColor(spec1);
		mValidSpec2  = ValidateColor(spec2);
		mValidSpec3  = ValidateColor(spec3);
	}

	/// <summary>
	/// Check to see if the specified Data Node has old-style color and specular information.
	/// Version 4 vehicle creator colors. Used only for backwards compatibility.
	/// </summary>

	static public bool HasOldStyleData (DataNode data, Type type = Type.Vehicle)
	{
		// Vehicles stored their colors under indices 0-3 and structures under 4-7, so the presence
		// of the first key tells whether old data exists.
		return (data != null && data.GetChild((type == Type.Vehicle) ? "color0" : "color4", false) != null);
	}

	/// <summary>
	/// Load the specified old style Data Node (version 4). Used only for backwards compatibility.
	/// </summary>

	static public ColorScheme OldStyleLoad (DataNode data, Type type = Type.Vehicle)
	{
		// Structure entries sit four slots after the vehicle ones in the old key tables.
		int offset = (type == Type.Structure) ? 4 : 0;
		ColorScheme s = new ColorScheme();

		// Colors can be loaded in a loop
		for (int i = 0; i < 4; ++i)
		{
			s.SetColor(i, (Color)data.GetChild<Color32>(mOldColors[offset + i]));
			s.SetSpecular(i, (Color)data.GetChild<Color32>(mOldSpecular[offset + i]));
		}

		s.metallic   = (Color)data.GetChild<Color32>(type == Type.Structure ? "metallic1" : "metallic0");
		s.smoothness = (Color)data.GetChild<Color32>(type == Type.Structure ? "smoothness1" : "smoothness0");

		s.FixSpecular();
		return s;
	}

	/// <summary>
	/// Clear the child Data Nodes in the specified data regarding old colors.
	/// </summary>

	static public void OldStyleClear (DataNode data)
	{
		// Removes both the vehicle and structure halves of the old format.
		for (int i = 0; i < 8; ++i)
		{
			data.RemoveChild("color" + i);
			data.RemoveChild("spec" + i);
		}
		data.RemoveChild("metallic0");
		data.RemoveChild("metallic1");
		data.RemoveChild("smoothness0");
		data.RemoveChild("smoothness1");
	}

	/// <summary>
	/// Binary serialization.
	/// </summary>

	public void Serialize (BinaryWriter writer)
	{
		// Format version byte; Deserialize only accepts 0, so any layout change needs a new
		// version and a matching read branch.
		writer.Write((byte)0);

		writer.Write((Color32)color0);
		writer.Write((Color32)color1);
		writer.Write((Color32)color2);
		writer.Write((Color32)color3);

		writer.Write((Color32)spec0);
		writer.Write((Color32)spec1);
		writer.Write((Color32)spec2);
		writer.Write((Color32)spec3);

		writer.Write((Color32)metallic);
		writer.Write((Color32)smoothness);
	}

	/// <summary>
	/// Binary deserialization.
	/// </summary>

	public void Deserialize (BinaryReader reader)
	{
		byte ver = reader.ReadByte();

		if (ver == 0)
		{
			color0 = reader.ReadColor32();
			color1 = reader.ReadColor32();
			color2 = reader.ReadColor32();
			color3 = reader.ReadColor32();

			spec0 = reader.ReadColor32();
			spec1 = reader.ReadColor32();
			spec2 = reader.ReadColor32();
			spec3 = reader.ReadColor32();

			metallic = reader.ReadColor32();
			smoothness = reader.ReadColor32();

			FixSpecular();
		}
		else Debug.LogError("Unsupported ColorScheme format: " + ver);
	}

	/// <summary>
	/// TNet serialization function.
	/// </summary>

	public void Serialize (DataNode node)
	{
		node.SetChild("colors", new Color32[] { color0, color1, color2, color3 });
		node.SetChild("spec", new Color32[] { spec0, spec1, spec2, spec3 });
		node.SetChild("metal", (Color32)metallic);
		node.SetChild("smooth", (Color32)smoothness);
	}

	/// <summary>
	/// TNet deserialization function.
	/// </summary>

	public void Deserialize (DataNode node)
	{
		Color32[] colors = node.GetChild<Color32[]>("colors");
		Color32[] specs  = node.GetChild<Color32[]>("spec");

		// Arrays that are missing or shorter than four leave the current colors in place instead
		// of failing.
		if (colors != null && colors.Length >= 4)
		{
			color0 = colors[0];
			color1 = colors[1];
			color2 = colors[2];
			color3 = colors[3];
		}

		if (specs != null && specs.Length >= 4)
		{
			spec0 = specs[0];
			spec1 = specs[1];
			spec2 = specs[2];
			spec3 = specs[3];
		}

		// Unlike the color arrays, metallic and smoothness are always overwritten, whether or not
		// the keys are present.
		metallic   = node.GetChild<Color32>("metal");
		smoothness = node.GetChild<Color32>("smooth");

		FixSpecular();
	}

	/// <summary>
	/// Convert any transparent specular colors into their opaque variety
	/// </summary>

	void FixSpecular ()
	{
		// A specular alpha below 1 blends the spec color toward its base color, then forces it
		// opaque. Example: color0 white, spec0 white with alpha 0 gives pure color0; alpha 0.5
		// gives the midpoint.
		if (spec0.a != 1f) { spec0 = Color.Lerp(color0, spec0, spec0.a); spec0.a = 1f; }
		if (spec1.a != 1f) { spec1 = Color.Lerp(color1, spec1, spec1.a); spec1.a = 1f; }
		if (spec2.a != 1f) { spec2 = Color.Lerp(color2, spec2, spec2.a); spec2.a = 1f; }
		if (spec3.a != 1f) { spec3 = Color.Lerp(color3, spec3, spec3.a); spec3.a = 1f; }
	}

	/// <summary>
	/// Copy color scheme from the specified scheme.
	/// </summary>

	public void CopyFrom (ColorScheme from)
	{
		color0 = from.color0;
		color1 = from.color1;
		color2 = from.color2;
		color3 = from.color3;

		spec0 = from.spec0;
		spec1 = from.spec1;
		spec2 = from.spec2;
		spec3 = from.spec3;

		metallic   = from.metallic;
		smoothness = from.smoothness;

		ValidateColors();
	}

	// Color properties used to set colors
	static int[] mColorProps = new int[4];
	static int[] mSpecProps = new int[4];

	// Shader property names of the colors and specular colors
	static string[] mShaderColors = new string[] { "_Color0", "_Color1", "_Color2", "_Color3" };
	static string[] mShaderSpecular = new string[] { "_Spec0", "_Spec1", "_Spec2", "_Spec3" };

	// Metallic and smoothness indices in the shader
	static int mMetallicProp = -1;
	static int mSmoothnessProp = -1;

	static void CacheProps ()
	{
		mMetallicProp = Shader.PropertyToID("_Metallic");
		mSmoothnessProp = Shader.PropertyToID("_Smoothness");

		for (int i = 0; i < 4; ++i)
		{
			mColorProps[i] = Shader.PropertyToID(mShaderColors[i]);
			mSpecProps[i]  = Shader.PropertyToID(mShaderSpecular[i]);
		}
	}

	/// <summary>
	/// Make sure that the color has at least some red/green/blue in it.
	/// </summary>

	static public Color ValidateColor (Color c)
	{
		// The brightest channel decides how far each channel is pulled toward 0.1. Pure black (m =
		// 0) becomes (0.1, 0.1, 0.1); a color whose brightest channel is 1 is unchanged.
		float m = c.r;
		if (c.g > m) m = c.g;
		if (c.b > m) m = c.b;

		c.r = MathD.Lerp(0.1f, c.r, m);
		c.g = MathD.Lerp(0.1f, c.g, m);
		c.b = MathD.Lerp(0.1f, c.b, m);
		return c;
	}

	/// <summary>
	/// Assign the specified property block with colors based on this color scheme.
	/// </summary>

	public void SetColors (MaterialPropertyBlock block, bool noMetal = false)
	{
		// Property IDs are cached lazily on first use; -1 marks that CacheProps has not run yet.
		if (mMetallicProp == -1) CacheProps();
		// The validated copies are computed once and reused; setters do not reset mValidated, so
		// only CopyFrom and ValidateColors refresh them.
		if (!mValidated) ValidateColors();

		block.SetColor(mColorProps[0], mValidColor0);
		block.SetColor(mColorProps[1], mValidColor1);
		block.SetColor(mColorProps[2], mValidColor2);
		block.SetColor(mColorProps[3], mValidColor3);

		if (noMetal)
		{
			// Without metal, specular is cut to a fifth and metallic is zeroed, while smoothness
			// is still applied below.
			block.SetColor(mSpecProps[0], mValidSpec0 * 0.2f);
			block.SetColor(mSpecProps[1], mValidSpec1 * 0.2f);
			block.SetColor(mSpecProps[2], mValidSpec2 * 0.2f);
			block.SetColor(mSpecProps[3], mValidSpec3 * 0.2f);
			block.SetVector(mMetallicProp, Color.black);
		}
		else
		{
			block.SetColor(mSpecProps[0], mValidSpec0);
			block.SetColor(mSpecProps[1], mValidSpec1);
			block.SetColor(mSpecProps[2], mValidSpec2);
			block.SetColor(mSpecProps[3], mValidSpec3);
			block.SetVector(mMetallicProp, metallic);
		}

		block.SetVector(mSmoothnessProp, smoothness);
	}

	public override string ToString ()
	{
		DataNode node = new DataNode("VC", this);
		return node.ToString();
	}
}
