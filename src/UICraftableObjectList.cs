/*
 * Builds and drives a crafting and placement menu. After PrefabManager finishes loading, it
 * creates category tabs from a fixed list. Whenever a tab turns on, it rebuilds the sub-category
 * tabs and the item buttons from PrefabManager.prefabs. The selected category and each category's
 * sub-category live in static fields, so they outlast re-enables and serve static queries such as
 * IsCategorySelected and Highlight. Every frame, Update reads the dragged item through
 * UIGameItemObject statics to fade hint widgets, apply rotation and height input, and tint a
 * helper projector and light by collision state. OnEnable only calls Refresh once Start has set
 * mStarted.
 */
using System.Runtime.CompilerServices;
using UnityEngine;
using System.Collections;
using System.CodeDom.Compiler;
using System.Collections.Generic;
using System;
using System.Linq;
using System.Security.Cryptography;

[System.Serializable]
public class UICraftableObjectList : MonoBehaviour
{
    class ExtraPrefab
    {
        public string name;
        public GameObject prefab;
        public Vector3 position;
        public Vector3 rotation;

        public ExtraPrefab(string prefabName, GameObject prefab, Vector3 pos, Vector3 rot)
        {
            name = prefabName;
            this.prefab = prefab;
            position = pos;
            rotation = rot;
        }
    }

    /// <summary>
    /// Last enabled instance, set in OnEnable; isVisible and Highlight read it, so with several
    /// instances only the most recently enabled one answers.
    /// </summary>
    static UICraftableObjectList mInst;

    public UIPopupList typeList;
    public UIWidget background;
    public UIRect rotateHint;
    public UIRect heightHint;
    public UIRect inventoryTarget;
    [Tooltip("A helper object will be positioned right over the dragged item. Its projector and/or light color will be adjusted as needed.")]
    public Transform helper;

    /// <summary>
    /// True until Refresh has done its full first-time setup (seeding defaults, picking a
    /// category); OnEnable sets it back to true so each re-enable repeats that setup.
    /// </summary>
    [System.NonSerialized] bool mFirst = true;


    /// <summary>
    /// Maps each category name to its chosen sub-category filter; static, so choices persist across
    /// instances and re-enables, and Refresh only seeds keys that are missing.
    /// </summary>
    [System.NonSerialized]
    static Dictionary<string, string> mSelection = new Dictionary<string, string>();
    /// <summary>
    /// Category names in tab order; each also names its tab GameObject and icon sprite, and is the
    /// value ShouldBeVisible compares mCategory against.
    /// </summary>
    static readonly string[] categories = new string[]
	{ "world", "vehicle", "attachment" };
    /// <summary>
    /// Default sub-category per category, paired by index with categories, so both arrays must keep
    /// the same length and order.
    /// </summary>
    static readonly string[] initial = new string[]
	{ "container", "land", "weapon" };

    /// <summary>
    /// Selected category, static; null until the first Refresh replaces any unknown value with
    /// categories[0].
    /// </summary>
    [System.NonSerialized] static string mCategory;

    /// <summary>
    /// Tabs in creation order; SelectCategory and SelectSubCategory search these by GameObject
    /// name.
    /// </summary>
    [System.NonSerialized] List<UIToggle> mCategoryToggles = new List<UIToggle>();
    [System.NonSerialized] List<UIToggle> mSubCategoryToggles = new List<UIToggle>();

    [System.NonSerialized] bool mStarted = false;
    /// <summary>
    /// Track whether each hint is faded in, so a TweenAlpha is started only when the state changes
    /// rather than every frame.
    /// </summary>
    [System.NonSerialized] bool mShowingRotateHint = false;
    [System.NonSerialized] bool mShowingHeightHint = false;
    [System.NonSerialized] bool mShowingInvTarget = false;

    [System.NonSerialized] Projector mProjector;
    [System.NonSerialized] Material mProjMat;
    [System.NonSerialized] Light mLight;
    /// <summary>
    /// Authored light intensity captured in Awake; Update scales it by mAlpha, e.g. 2 × 0.5 = 1
    /// halfway through a fade.
    /// </summary>
    [System.NonSerialized] float mLightIntensity;

    /// <summary>
    /// Helper fade level in 0..1, moved by deltaTime × 5 per frame, so a full fade takes about 0.2
    /// s.
    /// </summary>
    [System.NonSerialized] float mAlpha;

    /// <summary>
    /// Collision state last applied to the helper colors; with mAlpha it decides whether Update
    /// needs to recolor.
    /// </summary>
    [System.NonSerialized] bool mCollision;

    public Color projPassColor = Color.green;
    public Color projFailColor = Color.red;
    public Color lightPassColor = Color.green;
    public Color lightFailColor = Color.red;

    /// <summary>
    /// Whether the object manipulation menu is currently visible.
    /// </summary>
    static public bool isVisible { get { return mInst && mInst.gameObject.activeInHierarchy; } }

    /// <summary>
    /// Whether the specified prefab should be displayed in order.
    /// </summary>

    protected bool ShouldBeVisible (PrefabManager.Prefab prefab)
    {
        // Nothing is listed while WorldGenerator.instanceID is non-zero or the entry has no
        // prefab. Otherwise the prefab's components decide by category: vehicle needs a
        // ControllableEntity and a non-kinematic Rigidbody; attachment needs a VehiclePart and a
        // non-null ControllableEntity.mine; world needs a PlaceableObject, no VehiclePart, and
        // must fail the vehicle test. Any other category shows nothing.
        if (WorldGenerator.instanceID != 0) return false;
        if (prefab.prefab == null) return false;

        ControllableEntity entity = prefab.prefab.GetComponent<ControllableEntity>();
        VehiclePart part = prefab.prefab.GetComponent<VehiclePart>();
        PlaceableObject po = prefab.prefab.GetComponent<PlaceableObject>();
        Rigidbody rb = prefab.prefab.GetComponent<Rigidbody>();

        if (mCategory == "vehicle")
        {
            return (entity != null) && (rb != null) && !rb.isKinematic;
        }
        else if (mCategory == "attachment")
        {
            if (part == null) return false;
            ControllableEntity ent = ControllableEntity.mine;
            if (ent == null) return false;
            return true;
        }
        else if (mCategory == "world")
        {
            return ((entity == null || rb == null || rb.isKinematic) &&
                (part == null) &&
                (po != null));
        }
        return false;
    }

    void Awake ()
    {
        // Hints start fully transparent so Update can fade them in only while a matching item is
        // dragged.
        if (background != null) background.rightAnchor.absolute = 216;
        if (rotateHint != null) rotateHint.alpha = 0f;
        if (heightHint != null) heightHint.alpha = 0f;
        if (inventoryTarget != null) inventoryTarget.alpha = 0f;

        if (helper != null)
        {
            mProjector = helper.GetComponentInChildren<Projector>();

            if (mProjector != null)
            {
                mProjMat = mProjector.material;

                if (mProjMat != null)
                {
                    // Works on a copy of the projector's material so recoloring in Update leaves
                    // the shared asset alone; OnDestroy destroys this copy.
                    mProjMat = new Material(mProjMat);
                    mProjector.material = mProjMat;

                    // Fail color at zero alpha keeps the projector invisible until Update fades it
                    // in.
                    Color col = projFailColor;
                    col.a = 0f;
                    mProjMat.color = col;
                }

                mProjector.enabled = false;
            }

            mLight = helper.GetComponentInChildren<Light>();

            if (mLight != null)
            {
                // Intensity is zeroed after being saved; Update restores it in proportion to
                // mAlpha.
                mLightIntensity = mLight.intensity;
                mLight.intensity = 0f;
                mLight.enabled = false;
            }
        }
    }
    void OnEnable ()
    {
        // OnEnable runs before Start on first activation, so Refresh waits for Start there; later
        // re-enables rebuild the tabs with mFirst reset.
        mInst = this;

        if (mStarted)
        {
            mFirst = true;
            Refresh();
        }
    }

    public UILabel loadingLabel;
    public UIGrid grid;
    public UIScrollView view;
    public GameObject prefab;
    public UIPopupList popupList;

    /// <summary>
    /// Coroutine that shows the loading label and waits a frame at a time until PrefabManager
    /// reports it has finished, since every tab and item is built from PrefabManager.prefabs.
    /// </summary>
    IEnumerator Start ()
    {
        if (loadingLabel != null) loadingLabel.enabled = true;

        while (!PrefabManager.finishedLoading)
        {
            yield return null;
        }

        if (loadingLabel != null) loadingLabel.enabled = false;

        if (grid != null)
        {
            grid.cellWidth = 100f;
            grid.cellHeight = 100f;
        }

        mStarted = true;
        Refresh();
    }

    /// <summary>
    /// Instantiates a tab under the given parent and names it; that name is later read back as the
    /// category or filter key. Its toggle joins the given radio group (14 for categories, 15 for
    /// sub-categories, so the two rows switch independently) and its icon gets the sprite. Returns
    /// null if the child could not be created.
    /// </summary>
    protected UIToggle AddTab (GameObject grid, GameObject prefab, string name,
        string spriteName, int group)
    {
        GameObject go = NGUITools.AddChild(grid, prefab);

        if (go != null)
        {
            go.name = name;

            UIToggle toggle = go.GetComponent<UIToggle>();
            UITabIcon icon = go.GetComponent<UITabIcon>();

            if (toggle != null)
            {
                toggle.group = group;
            }
            if (icon != null)
            {
                icon.SetIcon(spriteName);
            }
            return toggle;
        }
        return null;
    }

    /// <summary>
    /// Rebuilds the category tabs from scratch. On a first pass it also seeds mSelection, falls
    /// back to categories[0] when mCategory is unknown, and turns on the saved category and
    /// sub-category before attaching change handlers. Later passes attach each handler as its tab
    /// is made, then turn the saved category on again.
    /// </summary>
    void Refresh ()
    {
        if (categoryGrid != null && categoryTabPrefab != null)
        {
            mCategoryToggles.Clear();

            // Old tabs are destroyed and the list cleared first, so mCategoryToggles holds only
            // the tabs created below, in categories order.
            NGUITools.DestroyChildren(categoryGrid.transform);

            if (mFirst)
            {
                mFirst = false;

                bool exists = false;

                for (int i = 0; i < categories.Length; ++i)
                {
                    string type = categories[i];

                    if (type == mCategory)
                        exists = true;

                    UIToggle toggle = AddTab(categoryGrid.gameObject, categoryTabPrefab, categories[i],
                        categories[i], 14);

                    mCategoryToggles.Add(toggle);

                    // Only missing keys are seeded, so a sub-category chosen earlier survives a
                    // rebuild.
                    if (!mSelection.ContainsKey(type))
                        mSelection[type] = initial[i];
                }

                // On the very first run mCategory is null, so it becomes "world", whose seeded
                // selection is "container".
                if (!exists) mCategory = categories.Length > 0 ? categories[0] : string.Empty;
                    
                SelectCategory(mCategory);
                SelectSubCategory(mSelection[mCategory]);

                if (categories != null && categories.Length != 0)
                    for (int i = 0; i < categories.Length; ++i)
                    {
                        UIToggle toggle = mCategoryToggles[i];
                        // toggle is declared inside the loop body, so each delegate captures its
                        // own tab. The handler acts only when its tab turns on: it stores the tab
                        // name as the category, rebuilds the sub-category tabs and the item grid
                        // for that category's saved sub-category, then turns on that
                        // sub-category's tab.
                        EventDelegate.Add(toggle.onChange, delegate()
                        {
                            if (toggle.value)
                            {
                                mCategory = toggle.name;
                                SelectCategory(mCategory);
								FilterCategories();
								FilterItems();
                                SelectSubCategory(mSelection[mCategory]);
                            }
                        });
                    }
            }
            else
            {
                if (categories != null && categories.Length != 0)
                    for (int i = 0; i < categories.Length; ++i)
                    {
                        UIToggle toggle = AddTab(categoryGrid.gameObject, categoryTabPrefab,
                            categories[i], categories[i], 14);

                        EventDelegate.Add(toggle.onChange, delegate()
                        {
                            if (toggle.value)
                            {
                                mCategory = toggle.name;
                                SelectCategory(mCategory);
                                FilterCategories();
                                FilterItems();
                                SelectSubCategory(mSelection[mCategory]);
                            }
                        });

                        mCategoryToggles.Add(toggle);
                    }

                SelectCategory(mCategory);
            }
            categoryGrid.Reposition();
        }
    }

    void OnDestroy ()
    {
        // Destroys the material copy made in Awake, since runtime-created materials are not
        // released along with the GameObject.
        if (mProjMat != null)
        {
            Destroy(mProjMat);
            mProjMat = null;
        }
    }

    void Update ()
    {
        // The inventory drop target shows while any dragged item is a UICraftableObject whose
        // InventoryItem has a VehiclePart or Vehicle, and only if the controlled entity has an
        // inventory.
        bool isInventory = false;
        List<UIDragDropItem> items = UIDragDropItem.draggedItems;

        if (items != null && items.Count > 0)
        {
            for (int i = 0, imax = items.Count; i < imax; ++i)
            {
                UICraftableObject craftable = items[i] as UICraftableObject;
                if (craftable == null) continue;

                InventoryItem item = craftable.item;
                if (item == null) continue;

                if (item.GetComponent<VehiclePart>() || item.GetComponent<Vehicle>())
                {
                    isInventory = true;
                    break;
                }
            }
        }

        if (isInventory)
        {
            if (!mShowingInvTarget)
            {
                ControllableEntity ent = ControllableEntity.controlled;

                if (ent != null && ent.inventory != null)
                {
                    mShowingInvTarget = true;
                    // Fades the target to full opacity over 0.1 s with no delay.
                    TweenAlpha.Begin(inventoryTarget.gameObject, 0.1f, 1f, 0f);
                }
                else if (mShowingInvTarget)
                {
                    mShowingInvTarget = false;
                    TweenAlpha.Begin(inventoryTarget.gameObject, 0.1f, 0f, 0f);
                }
            }
        }
        else if (mShowingInvTarget)
        {
            mShowingInvTarget = false;
            TweenAlpha.Begin(inventoryTarget.gameObject, 0.1f, 0f, 0f);
        }

        PlaceableObject placeable = UIGameItemObject.draggedPlaceable;
        // Holding either Alt moves the scroll wheel from rotation to height control; the Q/E and
        // Z/C keys work either way.
        bool heightAlt = placeable != null && (Input.GetKey(KeyCode.LeftAlt) || Input.GetKey(KeyCode.RightAlt));

        // Rotating is only available for desired angle snap marks
        if (placeable != null && placeable.angleSnap > 0f && placeable.angleSnap <= 180f)
        {
            if (rotateHint != null && !mShowingRotateHint)
            {
                TweenAlpha.Begin(rotateHint.gameObject, 0.1f, 1f, 0f);
                mShowingRotateHint = true;
            }

            float scroll = Input.mouseScrollDelta.y;

            // Scroll up or Q subtracts one snap step, scroll down or E adds one, X resets to zero;
            // only one branch runs per frame.
            if (Input.GetKeyDown(KeyCode.Q) || (scroll > 0f && !heightAlt))
            {
                UIGameItemObject.targetRotation -= placeable.angleSnap;
            }
            else if (Input.GetKeyDown(KeyCode.E) || (scroll < 0f && !heightAlt))
            {
                UIGameItemObject.targetRotation += placeable.angleSnap;
            }
            else if (Input.GetKeyDown(KeyCode.X))
            {
                UIGameItemObject.targetRotation = 0f;
            }

            // Rounds to the nearest multiple so the rotation stays on the snap grid even when set
            // elsewhere, e.g. snap 45 and rotation 100 gives round(2.22) × 45 = 90.
            UIGameItemObject.targetRotation = Mathf.Round(UIGameItemObject.targetRotation / placeable.angleSnap) * placeable.angleSnap;
        }
        else
        {
            // Without a snap angle in (0, 180], the item is held at its angleOffset.
            if (placeable != null) UIGameItemObject.targetRotation = placeable.angleOffset;

            if (rotateHint != null && mShowingRotateHint)
            {
                TweenAlpha.Begin(rotateHint.gameObject, 0.1f, 0f, 0f);
                mShowingRotateHint = false;
            }
        }

        // ...and unlike rotation, height adjustment is not required (in fact it's optional)
        if (placeable != null && placeable.heightAdjustment.x != placeable.heightAdjustment.y && placeable.heightInterval > 0f)
        {
            if (heightHint != null && !mShowingHeightHint)
            {
                TweenAlpha.Begin(heightHint.gameObject, 0.1f, 1f, 0f);
                mShowingHeightHint = true;
            }

            float scroll = Input.mouseScrollDelta.y;

            // Z or Alt+scroll down lowers by heightInterval, C or Alt+scroll up raises it, each
            // clamped to heightAdjustment x..y; e.g. range -1..2, interval 0.5, offset 2, pressing
            // C stays at 2. X resets both height and rotation.
            if (Input.GetKeyDown(KeyCode.Z) || (scroll < 0f && heightAlt))
            {
                UIGameItemObject.targetHeightOffset -= placeable.heightInterval;
                UIGameItemObject.targetHeightOffset = Mathf.Clamp(
                    UIGameItemObject.targetHeightOffset,
                    placeable.heightAdjustment.x,
                    placeable.heightAdjustment.y);
            }
            else if (Input.GetKeyDown(KeyCode.C) || (scroll > 0f && heightAlt))
            {
                UIGameItemObject.targetHeightOffset += placeable.heightInterval;
                UIGameItemObject.targetHeightOffset = Mathf.Clamp(
                    UIGameItemObject.targetHeightOffset,
                    placeable.heightAdjustment.x,
                    placeable.heightAdjustment.y);
            }
            else if (Input.GetKeyDown(KeyCode.X))
            {
                UIGameItemObject.targetHeightOffset = 0f;
            }
        }
        else
        {
            // Placeables with an empty height range or no interval always sit at zero offset.
            if (placeable != null) UIGameItemObject.targetHeightOffset = 0f;

            if (heightHint != null && mShowingHeightHint)
            {
                TweenAlpha.Begin(heightHint.gameObject, 0.1f, 0f, 0f);
                mShowingHeightHint = false;
            }
        }

        if (helper != null)
        {
            float delta = Time.deltaTime * 5f;
            float aa = mAlpha;

            if (placeable != null)
            {
                // The helper follows the dragged placeable; once nothing is dragged it stays where
                // it was while fading out.
                helper.position = placeable.trans.position;
                aa = Mathf.Clamp01(mAlpha + delta);
            }
            else if (mAlpha > 0f)
            {
                aa = Mathf.Clamp01(mAlpha - delta);
            }

            bool coll = false;

            // Collision counts when the dragged object is either forced into the colliding state
            // or actually colliding.
            if (UIGameItemObject.draggedObject)
            {
                coll = UIGameItemObject.draggedObject.forceCollidingState ||
                    UIGameItemObject.draggedObject.isColliding;
            }

            // Colors and intensity are written only when the fade or the collision state changed.
            if (mAlpha != aa || mCollision != coll)
            {
                mAlpha = aa;
                mCollision = coll;

                if (mProjMat != null)
                {
                    Color col = coll ? projFailColor : projPassColor;
                    mProjMat.color = col;

                    // If the dragged item has its own projector, that projector gets the color
                    // with alpha set to the fade and the helper projector stays off. Otherwise the
                    // helper takes the color with alpha scaled by the fade, e.g. 1 × 0.4 = 0.4,
                    // and is enabled only above 0.01.
                    if (UIGameItemObject.draggedProjector != null)
                    {
                        col.a = mAlpha;
                        UIGameItemObject.draggedProjector.SetColor(col);
                        mProjector.enabled = false;
                    }
                    else
                    {
                        col.a *= mAlpha;
                        mProjMat.color = col;
                        mProjector.enabled = mAlpha > 0.01f;
                    }
                }

                if (mLight != null)
                {
                    // Intensity scales with the fade; below 0.01 the light is turned off instead
                    // of left near zero.
                    mLight.color = coll ? lightFailColor : lightPassColor;
                    mLight.intensity = mLightIntensity * mAlpha;
                    mLight.enabled = mAlpha > 0.01f;
                }
            }
        }
    }

    /// <summary>
    /// Whether the specified filter should be excluded from the menu.
    /// </summary>

    bool IsExcluded (string filter)
    {
        // The literal filter "hidden" is always excluded; other names only when listed in
        // excludeCategories.
        if (filter == "hidden") return true;
        return excludeCategories != null && excludeCategories.Contains(filter);
    }

    /// <summary>
    /// Whether the specified filter array contains a filter that's supposed to be excluded.
    /// </summary>

    bool IsExcluded (string[] filters)
    {
        // Checks each name with the single-string overload, but returns false outright when
        // excludeCategories is null, so "hidden" is not checked in that case.
        if (excludeCategories != null && filters != null)
        {
            for (int i = 0, imax = filters.Length; i < imax; ++i)
                if (IsExcluded(filters[i])) return true;
        }

        return false;
    }

    /// <summary>
    /// Whether the prefab using the specified filter should be excluded from the menu.
    /// </summary>

    bool IsExcluded (PrefabFilter filter)
    {
        // Deprecated or hidden filters are excluded first; then each filter name goes through the
        // string overload, only when excludeCategories is set. A null filter is never excluded.
        if (filter != null)
        {
            if (filter.isDeprecated || filter.isHidden)
                return true;
        }

        if (excludeCategories != null && filter != null)
        {
            for (int i = 0, imax = filter.filters.Length; i < imax; ++i)
                if (IsExcluded(filter.filters[i])) return true;
        }

        return false;
    }

    /// <summary>
    /// List sorting comparison function -- order objects alphabetically by their prefab.
    /// </summary>

    static int Compare (string a, string b)
    {
        // Culture-sensitive string comparison; a null a throws, while a null b sorts before any
        // string.
        return a.CompareTo(b);
    }

    /// <summary>
    /// Filter names whose prefabs and sub-category tabs are both left out of the menu.
    /// </summary>
    public List<string> excludeCategories;
    /// <summary>
    /// Filter names never shown as sub-category tabs; unlike excludeCategories, FilterItems does
    /// not check them.
    /// </summary>
    public List<string> hiddenCategories;

    public GameObject categoryTabPrefab;
    public GameObject subCategoryPrefab;
    public UIGrid categoryGrid;
    public UIGrid subCategoryGrid;

    /// <summary>
    /// Whether the specified category is currently selected
    /// </summary>

    static public bool IsCategorySelected (string name) { return mCategory == name; }

    /// <summary>
    /// Whether the specified sub-category item is currently selected
    /// </summary>

    static public bool IsSubcategorySelected (string name) { return mSelection.ContainsKey(mCategory) && mSelection[mCategory] == name; }

    /// <summary>
    /// Highlight the specified group.
    /// </summary>

    static public void Highlight (string category, string subCategory, string prefab)
    {
        // Points the player one step closer to a prefab: the category tab if that category is not
        // selected, else the sub-category tab if that is not selected, else the item button named
        // after the prefab. Only the first child with a matching name is marked, with an offset
        // and angle per level. Does nothing while mInst is null or destroyed.
        if (mInst)
        {
            if (IsCategorySelected(category))
            {
                if (IsSubcategorySelected(subCategory))
                {
                    // Find the prefab
                    Transform trans = mInst.grid.transform;

                    for (int i = 0; i < trans.childCount; ++i)
                    {
                        Transform child = trans.GetChild(i);

                        if (child.name == prefab)
                        {
                            UIPointOfInterest.Add(child.transform, new Vector3(80f, -50f), -90f);
                            break;
                        }
                    }
                }
                else
                {
                    // Find the sub category
                    Transform trans = mInst.subCategoryGrid.transform;

                    for (int i = 0; i < trans.childCount; ++i)
                    {
                        Transform child = trans.GetChild(i);

                        if (child.name == subCategory)
                        {
                            UIPointOfInterest.Add(child.transform, new Vector3(25f, -25f), -90f);
                            break;
                        }
                    }
                }
            }
            else
            {
                // Find the category
                Transform trans = mInst.categoryGrid.transform;

                for (int i = 0; i < trans.childCount; ++i)
                {
                    Transform child = trans.GetChild(i);

                    if (child.name == category)
                    {
                        UIPointOfInterest.Add(child.transform, new Vector3(25f, -50f), 180f);
                        break;
                    }
                }
            }
        }
    }

    /// <summary>
    /// User has selected the specified category tab.
    /// </summary>

    protected void SelectCategory (string name)
    {
        // Turns on the first tab whose GameObject name matches; an unknown name changes nothing.
        for (int i = 0; i < mCategoryToggles.Count; ++i)
        {
            UIToggle toggle = mCategoryToggles[i];

            if (toggle.name == name)
            {
                toggle.value = true;
                break;
            }
        }
    }

    /// <summary>
    /// User has selected the specified sub-category tab.
    /// </summary>

    protected void SelectSubCategory (string name)
    {
        // Same lookup over the sub-category tabs, which are empty until FilterCategories has run.
        for (int i = 0; i < mSubCategoryToggles.Count; ++i)
        {
            UIToggle toggle = mSubCategoryToggles[i];

            if (toggle.name == name)
            {
                toggle.value = true;
                break;
            }
        }
    }

    /// <summary>
    /// Filter the sub categories.
    /// </summary>

    protected void FilterCategories ()
    {
        // Rebuilds the sub-category tabs for the current category. Each prefab that passes
        // ShouldBeVisible and IsExcluded, and outside creative mode is at least partially unlocked
        // for GameFaction.mine, contributes its filter names in prefab order, minus excluded and
        // hidden ones.
        if (subCategoryGrid != null && subCategoryPrefab != null)
        {
            GameFaction faction = GameFaction.mine;
            TNet.List<string> list = new TNet.List<string>();
            mSubCategoryToggles.Clear();

            NGUITools.DestroyChildren(subCategoryGrid.transform);

            for (int i = 0; i < PrefabManager.prefabs.size; ++i)
            {
                PrefabManager.Prefab p = PrefabManager.prefabs.buffer[i];
                if (!ShouldBeVisible(p)) continue;
                if (IsExcluded(p.filter)) continue;
                if (!GameOptions.creativeMode && !p.IsPartiallyUnlockedBy(faction)) continue;

                string[] filters = (p.filter != null) ? p.filter.filters : null;

                if (filters != null)
                {
                    for (int b = 0, bmax = filters.Length; b < bmax; ++b)
                    {
                        string filter = filters[b];
                        if (IsExcluded(filter)) continue;
                        if (hiddenCategories != null && hiddenCategories.Contains(filter)) continue;

                        list.Add(filter, true);
                    }
                }
            }

            string name = string.Empty;

            for (int l = 0; l < list.size; ++l)
            {
                string type = list.buffer[l];
                // The tab name is the raw filter, stored in mSelection when picked; the icon
                // sprite is category and filter joined by a space, e.g. "world container".
                UIToggle toggle = AddTab(subCategoryGrid.gameObject, subCategoryPrefab, type, mCategory + " " + type, 15);
                mSubCategoryToggles.Add(toggle);
                name += toggle.name;

                // type and toggle are per-iteration locals, so each handler records its own filter
                // as the category's selection and then rebuilds the items.
                EventDelegate.Add(toggle.onChange, delegate()
                {
                    if (toggle.value)
                    {
                        mSelection[mCategory] = type;
                        FilterItems();
                    }
                });
            }

            subCategoryGrid.Reposition();
        }
    }

    /// <summary>
    /// Filter the items.
    /// </summary>

    protected void FilterItems ()
    {
        // Clears the item grid, then adds one button per visible, unlocked, non-excluded prefab
        // whose filters contain the current category's selected sub-category. Buttons are named
        // after the prefab, which Highlight matches. mSelection must already hold mCategory, which
        // Refresh seeds.
        List<Transform> children = grid.GetChildList();

        for (int i = 0; i < children.Count; ++i)
        {
            Transform t = children[i];
            NGUITools.Destroy(t.gameObject);
        }

        GameFaction faction = GameFaction.mine;
        string cat = mSelection[mCategory];

        for (int i = 0; i < PrefabManager.prefabs.size; ++i)
        {
            PrefabManager.Prefab p = PrefabManager.prefabs.buffer[i];
            if (!ShouldBeVisible(p)) continue;
            if (!GameOptions.creativeMode && !p.IsPartiallyUnlockedBy(faction)) continue;

            if (!IsExcluded(p.filter) && p.ContainsFilter(cat))
            {
                GameObject go = NGUITools.AddChild(grid.gameObject, prefab);
                go.name = p.name;
                // Each button prefab carries a UIPrefabListItem, whose InventoryItem is built from
                // the prefab name.
                UIPrefabListItem item = go.GetComponent<UIPrefabListItem>();
                item.item = new InventoryItem(p.name);
            }
        }

        // The scroll view is reset both before and after the grid repositions its new children.
        view.ResetPosition();
        grid.Reposition();
        view.ResetPosition();
    }
}
