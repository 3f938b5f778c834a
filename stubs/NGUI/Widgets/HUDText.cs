// Stand-in for the UI library's HUDText add-on: floating text entries (one label each) that stay a while, fade out over a second and are removed.
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Floating text above an object: each Add shows a label that fades out after its stay time.
/// </summary>

public class HUDText : MonoBehaviour
{
	class Entry
	{
		public float time;
		public float stay;
		public UILabel label;
	}

	[System.NonSerialized] List<Entry> mList = new List<Entry>();

	/// <summary>
	/// Whether any entry is still shown.
	/// </summary>

	public bool isVisible { get { return mList.Count != 0; } }

	/// <summary>
	/// Show the value (numbers get a sign) in the colour for stayDuration seconds, then fade it out over a second.
	/// Newer entries push the older ones up by a line.
	/// </summary>

	public void Add (object obj, Color c, float stayDuration)
	{
		string s;
		if (obj is float || obj is double || obj is int) { float f = System.Convert.ToSingle(obj); s = (f < 0f ? "" : "+") + Mathf.RoundToInt(f); }
		else s = (obj != null) ? obj.ToString() : "";

		for (int i = 0; i < mList.Count; ++i) mList[i].label.cachedTransform.localPosition += new Vector3(0f, mList[i].label.fontSize, 0f);

		Entry e = new Entry();
		e.time = Time.time;
		e.stay = stayDuration;
		e.label = NGUITools.AddChild<UILabel>(gameObject);
		e.label.text = s;
		e.label.color = c;
		mList.Add(e);
	}

	void Update ()
	{
		float time = Time.time;

		for (int i = mList.Count; i > 0; )
		{
			Entry e = mList[--i];
			float fade = time - e.time - e.stay;
			if (fade <= 0f) continue;

			if (fade < 1f) e.label.alpha = 1f - fade;
			else
			{
				NGUITools.Destroy(e.label.gameObject);
				mList.RemoveAt(i);
			}
		}
	}
}
