/*
 * Keeps an achievement box current: its localized name, its icon from the Achievements config, a
 * connector line to its prerequisite box, and its locked or unlocked look. Enabled boxes register
 * in the static mList. UpdateInfo searches that list to find the prerequisite, and Unlock searches
 * it by name. UpdateInfo runs on enable (deferred during play), on inspector edits, and from the
 * context menu.
 */
using UnityEngine;
using TNet;

/// <summary>
/// Attached to achievement boxes, this script should solve updates and coloring.
/// </summary>

[ExecuteInEditMode]
public class UIAchievement : MonoBehaviour
{
    public string nameKey;
    public UISprite sprite;
    public UILabel label;
    public UIWidget[] colorTinted;
    public Color unlockedColor;
    public UIWidget line;
    public Material lockedMat;
    public Material unlockedMat;
    public UIWidget[] affectedByMat;
    /// <summary>
    /// When set, UpdateInfo shows the box as unlocked regardless of Game.HasAchievement.
    /// </summary>
    [System.NonSerialized] public bool forcedState = false;

    /// <summary>
    /// Holds all enabled instances; because of ExecuteInEditMode, boxes also register while
    /// editing.
    /// </summary>
    [System.NonSerialized] static List<UIAchievement> mList = new List<UIAchievement>();

    void OnValidate ()
    {
        // Only registered, enabled boxes refresh on inspector edits.
        if (mList.Contains(this))
            UpdateInfo();
    }

    [ContextMenu("Update Info")]
    public void UpdateInfo ()
    {
        if (label != null) label.text = Localization.Get(nameKey, false);
        var ach = Game.GetConfig("Achievements", false);
    
        if (ach != null)
        {
            var node = ach.GetChild(nameKey, false);

            // A missing node hides the line and leaves the sprite and the unlock look untouched.
            if (node == null)
            {
                if (Application.isPlaying) Debug.LogWarning("Missing achievement node for " + nameKey, this);
                if (line != null) line.enabled = false;
                return;
            }

            if (sprite != null)
                sprite.spriteName = node.Get<string>("g_34");
            
            if (line != null)
            {
                // prev names the prerequisite achievement; an empty value hides the line.
                string previous = node.GetChild<string>("prev");
                if (!string.IsNullOrEmpty(previous))
                {
                    UIAchievement prev = null;
                    
                    // Only the first enabled box with that nameKey is used, and a prerequisite
                    // that is not enabled hides the line.
                    for (int i = 0; i < mList.size; ++i)
                    {
                        var ach2 = mList.buffer[i];

                        if (ach2.nameKey == previous)
                        {
                            prev = ach2;
                            break;
                        }
                    }

                    if (prev != null)
                    {
                        if (!line.enabled)
                        {
                            line.enabled = true;
                            NGUITools.SetDirty(line, "last change");
                        }

                        Vector3 pos = transform.localPosition;
                        Vector3 ppos = prev.transform.localPosition;
                        Vector3 dir = ppos - pos;
                        dir.z = 0f;
                        // Z is dropped so that length and angle are measured in the UI plane; a
                        // zero distance leaves dir as zero.
                        float dist = dir.magnitude;
                        if (dist > 0f)
                            dir /= dist;

                        line.height = Mathf.RoundToInt(dist);

                        // The angle is measured from up and negated when the prerequisite lies to
                        // the right. Example: a prerequisite 100 units to the right gives dir
                        // (1,0), height 100 and angle 90, negated to -90, which turns the line's
                        // up axis toward it.
                        float angle = Vector3.Angle(Vector3.up, dir);
                        if (Vector3.Dot(Vector3.right, dir) > 0f) angle = -angle;

                        Quaternion rot = Quaternion.Euler(0f, 0f, angle);

                        // Writing only when the rotation differs avoids touching the transform on
                        // every refresh.
                        if (line.transform.localRotation != rot)
                            line.transform.localRotation = rot;
                    }
                    else if (line.enabled)
                    {
                        line.enabled = false;
                    }
                }
                else if (line.enabled)
                {
                    line.enabled = false;
                }
            }

            MarkAsUnlocked(forcedState || Game.HasAchievement(nameKey));
        }
    }

    void OnEnable()
    {
        mList.Add(this);
        // The slight delay lets boxes enabled in the same frame all join mList before the
        // prerequisite lookup runs.
        if (Application.isPlaying) Invoke("UpdateInfo", 0.001f);
    }

    void OnDisable() { mList.Remove(this); }

    /// <summary>
    /// Marks only the first enabled box with that name; other boxes pick up the state on their next
    /// UpdateInfo.
    /// </summary>
    static internal void Unlock (string name)
    {
        for (int i = 0; i < mList.size; ++i)
        {
            if (mList.buffer[i].nameKey == name)
            {
                mList.buffer[i].MarkAsUnlocked(true);
                break;
            }
        }
    }

    /// <summary>
    /// Locking swaps the materials back but leaves tinted colours as they are.
    /// </summary>
    void MarkAsUnlocked (bool state)
    {
        if (state)
        {
            foreach (var w in colorTinted) w.SetColorNoAlpha(unlockedColor);
            foreach (var w in affectedByMat) w.material = unlockedMat;
        }
        else
        {
            foreach (var w in affectedByMat) w.material = lockedMat;
        }
    }

    void OnTooltip (bool show)
    {
        if (show)
        {
            // The tooltip body text uses the name key with an "i" suffix.
            UIGameTooltip.Show(Localization.Get(nameKey, true), Localization.Get(nameKey + "i", true));
        }
        else UITooltip.Hide();
    }
}
