/*
 * Scatters instanced trees over rectangular tiles of a mesh terrain and answers density, count and
 * collision queries against the placed trees. Each enabled component registers itself in a static
 * list and moves through repaint stages. Update calls Repaint at stage 0; Repaint computes the
 * tile bounds and starts PlaceTreesThread on a worker; the worker's completion callback calls
 * Finish, which builds GPU instance batches and sets stage 2. Invalidators are circles or
 * rectangles, optionally with a custom test, kept in a static list shared by all tiles, and they
 * suppress trees inside them. Adding or removing one sends affected finished tiles back to stage 0
 * so they regenerate, and a tile at stage 1 vetoes terrain changes through MeshTerrain.canChange.
 */
using UnityEngine;
using Random = System.Random;
using TNet;
using System;
using System.Threading;
using LibNoise;
using Drararix;
using static Drararix.GPU;
using System.IO;


public class PlaceTrees : MonoBehaviour
{
    /// <summary>
    /// Every enabled tile, added in OnEnable and removed in OnDisable; the static queries and
    /// readiness properties walk it in order.
    /// </summary>
    static List<PlaceTrees> mList = new List<PlaceTrees>();

    /// <summary>
    /// Tile extent in world units along X and Z; Repaint does nothing when either component is zero
    /// or negative. The placement grid fits floor(size / (treeRadius * 1.4)) cells per axis.
    /// </summary>
    [Header("Region")]
    [Tooltip("Size of the region where the trees will be placed")]
    public Vector2 size = new Vector2(128f, 128f);
    /// <summary>
    /// Seeds the per-cell random sequence and, offset by 4617, the density noise; the noise is
    /// created only once, so changing the seed after the first Repaint only changes the per-cell
    /// values.
    /// </summary>
    int mSeed = 12345;

    public int seed
    {
        get
        {
            return mSeed;
        }
        set
        {
            mSeed = value;
        }
    }

    [Tooltip("Distance at which trees become visible")]
    public float visibilityDistance = 225f;
    /// <summary>
    /// Multiplied by 1.4 to give the grid cell size used for placement, and halved to give the
    /// capsule radius of the exclusion check in Finish.
    /// </summary>
    [Tooltip("Radius of each tree, used for placement")]
    public float treeRadius = 3f;
    /// <summary>
    /// Scales the random jitter added to each cell's center on both axes.
    /// </summary>
    [Tooltip("Maximum distance that the trees will be offset from the center")]
    public float variation = 1.2f;
    [Range(0, 1f)]
    [Tooltip("0.4 is very sparse, 0.6 is very dense")]
    public float density = 0.5f;
    public TerrainCollider terrain;

    [Header("Customization")]
    public bool colorTint = true;
    public UnityEngine.Rendering.ShadowCastingMode shadowCasting = UnityEngine.Rendering.ShadowCastingMode.On;
    public bool receiveShadows = true;
    public UnityEngine.Rendering.LightProbeUsage lightProbeUsage = UnityEngine.Rendering.LightProbeUsage.BlendProbes;

    [Header("Physics")]
    [Tooltip("Mask to use to create exclusions. Set to the physics layer(s) that need to invalidate trees within them")]
    public LayerMask exclusionMask = 0;
    /// <summary>
    /// Looked up from the "Vehicle" layer on first use by the trunk overlap test.
    /// </summary>
    [System.NonSerialized]
    LayerMask mVehicleMask = 0;

    /// <summary>
    /// Height and normal source for placement; a tile whose patch is null when Repaint runs
    /// destroys itself, and placement stops producing trees if the patch or its data is null.
    /// </summary>
    [System.NonSerialized]
    public Drararix.MeshTerrain.ColliderPatch patch;

    /// <summary>
    /// World-space XZ bounds of the tile, with y holding Z, set from transform position plus the
    /// floating-origin offset; the bound tests in this class treat them as inclusive.
    /// </summary>
    [System.NonSerialized] Vector2D mBottomLeft;
    [System.NonSerialized] Vector2D mTopRight;
    /// <summary>
    /// Trees of the last finished placement; the worker fills mTemp and swaps the two lists at the
    /// end, so readers see a complete list.
    /// </summary>
    [System.NonSerialized] List<Entry> mTrees = new List<Entry>();
    [System.NonSerialized] List<Entry> mTemp = new List<Entry>();
    /// <summary>
    /// 0 means placement is needed, 1 means a placement run is in progress, 2 means trees are
    /// placed and rendered.
    /// </summary>
    [System.NonSerialized] int mRepaintStage = 0;
    [System.NonSerialized] SimplexBillow mNoise;
    /// <summary>
    /// Set to -1 divided by the noise range, so noise values are rescaled and their sign flipped
    /// before comparison with a biome's treeDensity.
    /// </summary>
    [System.NonSerialized] float mNoiseRange;
    /// <summary>
    /// Incremented by each Repaint and by Clear; a worker's callback calls Finish only if its
    /// captured value still matches, so stale results are dropped.
    /// </summary>
    [System.NonSerialized] int mRequest = 0;
    /// <summary>
    /// Instancer batch ID, taken from GPU.GetUniqueID the first time trees are rendered and reused
    /// afterwards.
    /// </summary>
    [System.NonSerialized] int mID = 0;
    /// <summary>
    /// Result buffer for the trunk overlap query; at most five colliders are inspected per tree.
    /// </summary>
    [System.NonSerialized] Collider[] mOverlap = new Collider[5];
    /// <summary>
    /// True while this tile has batches registered with the instancer, so they are removed before
    /// rebuilding or clearing.
    /// </summary>
    [System.NonSerialized] bool mIsVisible = false;

    /// <summary>
    /// Raised from Finish once every registered tile has reached stage 2.
    /// </summary>
    [System.NonSerialized]
    public static System.Action onChange;

    /// <summary>
    /// Spare list swapped with mRemoved by the worker, so new removals can be queued while the
    /// previous batch is applied.
    /// </summary>
    static List<int> mPrev;

    /// <summary>
    /// A value of 0-1 indicating the progress of the trees generation.
    /// </summary>

    static public float progress
    {
        get
        {
            // With no tiles there is nothing to wait for, so progress reports complete.
            if (mList.size == 0) return 1f;
            // Fraction of tiles at stage 2; for example 3 ready out of 4 gives 0.75.
            return (float)readyCount / mList.size;
        }
    }

    /// <summary>
    /// Total number of tiles containing trees.
    /// </summary>

    static public int tileCount
    {
        get
        {
            return mList.size;
        }
    }

    /// <summary>
    /// Tile count that seems to be ready.
    /// </summary>

    static public int readyCount
    {
        get
        {
            int count = 0;

            for (int i = 0, imax = mList.size; i < imax; ++i)
            {
                PlaceTrees pt = mList.buffer[i];
                if (pt.mRepaintStage == 2) ++count;
            }
            return count;
        }
    }

    /// <summary>
    /// Whether all tiles have their trees generated.
    /// </summary>

    static public bool isReady
    {
        get
        {
            // Any exception while scanning the list counts as not ready.
            try
            {
                for (int i = 0, imax = mList.size; i < imax; ++i)
                {
                    PlaceTrees pt = mList.buffer[i];
                    if (pt.mRepaintStage != 2) return false;
                }
            }
            catch (Exception) { return false; }
            return true;
        }
    }

    /// <summary>
    /// Sample the noise tree density at a specific world position.
    /// </summary>

    public float SampleNoise(double x, double z)
    {
        // Same scaled value that placement compares against each biome's treeDensity; mNoise
        // exists only after Repaint has run.
        return (float)mNoise.GetValue(x, z) * mNoiseRange;
    }

    /// <summary>
    /// Sample the noise tree density at a specific world position.
    /// </summary>

    static public float SampleDensity(double x, double z)
    {
        // Returns the noise of the first tile whose inclusive bounds contain the point, or 0 when
        // no tile covers it.
        for (int i = 0, imax = mList.size; i < imax; ++i)
        {
            PlaceTrees pt = mList.buffer[i];
            if (x < pt.mBottomLeft.x || z < pt.mBottomLeft.y) continue;
            if (x > pt.mTopRight.x || z > pt.mTopRight.y) continue;
            return pt.SampleNoise(x, z);
        }
        return 0f;
    }

    void OnEnable()
    {
        mList.Add(this);
        // Lets this tile block terrain changes while its placement run is in progress.
        MeshTerrain.canChange += CanChange;
    }

    void OnDisable()
    {
        mList.Remove(this);
        MeshTerrain.canChange -= CanChange;
        // Clear also removes any rendered batch and makes an in-flight placement result be
        // ignored.
        Clear();
    }

    void CanChange(ref bool can)
    {
        // Stage 1 means a worker is sampling the collider patch, so terrain changes are refused
        // until Finish runs.
        if (mRepaintStage == 1)
        {
            can = false;
        }
    }

    void Update()
    {
        // Queued invalidator removals are applied only by a placement run, so a finished tile is
        // sent back to stage 0 to start one; every finished tile resets while the queue is
        // non-empty.
        if (mRemoved.size != 0 && mRepaintStage == 2)
        {
            mRepaintStage = 0;
        }

        if (mRepaintStage == 0)
        {
            // Waits while a channel is being joined or the terrain is changing; Repaint is retried
            // on a later frame.
            if (TNManager.isJoiningChannel || MeshTerrain.isChanging) return;
            Repaint();
        }
    }

    [ContextMenu("Repaint")]
    public void Repaint()
    {
        // Noise is built once per component, with fixed frequency and octaves.
        if (mNoise == null)
        {
            mNoise = new SimplexBillow(seed + 4617);
            mNoise.frequency = 0.0234375;
            mNoise.octaves = 3;
            mNoiseRange = -1f / (float)mNoise.range;
        }

        // A run already in progress is not restarted.
        if (mRepaintStage != 1 && size.x > 0f && size.y > 0f)
        {
            mRepaintStage = 1;
            var center = transform.position;

            // Bounds are kept in world coordinates, transform position plus the floating-origin
            // offset, so they stay valid when the origin shifts.
            if (patch != null)
            {
                mBottomLeft.x = FloatingOrigin.positionOffset.x + center.x;
                mBottomLeft.y = FloatingOrigin.positionOffset.z + center.z;
            }
            else
            {
                // Without a collider patch there is no height source, so the component removes
                // itself instead of placing trees.
                Destroy(this);
                return;
            }

            mTopRight.x = mBottomLeft.x + size.x;
            mTopRight.y = mBottomLeft.y + size.y;

            // The captured request number lets Clear or a newer Repaint cancel this run's Finish,
            // and the callback also checks that the component still exists.
            int request = ++mRequest;
            WorkerThread.Create(PlaceTreesThread, delegate ()
            {
                if (this && request == mRequest) Finish();

            }, false);
        }
    }

    void PlaceTreesThread()
    {
        // Both branches give 1/128, so relX and relZ are the offset from the tile corner as a
        // fraction of 128 units, clamped to 0..1; dx = 64 gives 0.5.
        float scale = MeshTerrain.isValid ? (1f / 128f) : (1f / 128f);

        Vector3D worldPos = new Vector3D();
        // Cells are 1.4 tree radii apart: with treeRadius 3 and size 128 a cell is 4.2 units,
        // floor(128 / 4.2) = 30 cells per axis, starting half a cell (2.1) in from the corner.
        var inflate = 1.4f;
        float radius = treeRadius * inflate;

        int xmax = Mathf.FloorToInt(size.x / radius);
        int zmax = Mathf.FloorToInt(size.y / radius);

        float amount = radius * 0.5f;
        // Seeded per tile, so the same seed and size reproduce the same jitter, rotation, scale
        // and selection values.
        RandomGenerator rand = new RandomGenerator((uint)mSeed);
        var biomeIndex = new List<int>();

        // Applies queued invalidator removals on the worker before the snapshot below: mRemoved is
        // swapped with the spare mPrev so new removals land in an empty list, each matching slot's
        // id is set to 0 to mark it free, and the free count lets AddInvalidator reuse it.
        lock (mLock)
        {
            if (mRemoved.size > 0)
            {
                lock (mInvalidators)
                {
                    List<int> rem = mRemoved;
                    if (mPrev == null)
                    {
                        mPrev = new List<int>();
                    }
                    mRemoved = mPrev;
                    mPrev = rem;

                    foreach (int id in rem)
                    {
                        for (int i = 0; i < mInvalidators.size; ++i)
                        {
                            if (mInvalidators.buffer[i].id == id)
                            {
                                Invalidator invalidator = mInvalidators.buffer[i];
                                invalidator.id = 0;
                                mInvalidators.buffer[i] = invalidator;
                                Interlocked.Increment(ref mFreeInvalidatorCount);
                                break;
                            }
                        }
                    }
                    rem.Clear();
                }
            }
        }

        // The buffer reference and size are read under the lock AddInvalidator takes when the list
        // may need a new array, so the loop below reads one consistent array.
        int ic = mInvalidators.size;
        Invalidator[] invalidators = null;
        if (ic > 0)
        {
            lock (mInvalidators)
            {
                invalidators = mInvalidators.buffer;
                ic = mInvalidators.size;
            }
        }

        // Scales an angle in radians so that 45 degrees (π/4) becomes 1.
        const float norm_to_deg = 4f / Mathf.PI;

        mTemp.Clear();

        // amount is the Z center of the current row and xAmount the X center of the current
        // column; both start half a cell in and advance one cell per step.
        for (int z = 0; z < zmax; ++z, amount += radius)
        {
            float xAmount = radius * 0.5f;

            for (int x = 0; x < xmax; ++x, xAmount += radius)
            {
                float dx = xAmount + variation * rand.GenerateRangeFloat();
                float dz = amount + variation * rand.GenerateRangeFloat();

                worldPos.x = mBottomLeft.x + dx;
                worldPos.z = mBottomLeft.y + dz;

                // All six random values of a cell are drawn before any rejection, so every cell
                // consumes the same part of the sequence and a rejected cell does not shift the
                // values of later cells.
                float angleVar = rand.GenerateFloat();
                float check = rand.GenerateFloat();
                float biome = rand.GenerateFloat();
                float treeChance = rand.GenerateFloat();
                // 0.7 plus 0.6 times a random value, times the 1.4 inflation; a value of 0.5 gives
                // 1.4.
                float randScale = (0.7f + rand.GenerateFloat() * 0.6f) * inflate;
                int randIndex = (int)rand.GenerateUint();
                if (randIndex < 0) randIndex = -randIndex;

                // Cells whose check is above 0.85 are dropped outright; survivors are divided by
                // 0.85 so check can be reused as the roll against slope, for example 0.68 becomes
                // 0.8.
                if (check > 0.85f) continue;
                check /= 0.85f;

                // Get world spot density
                float densityFromNoise = (float)mNoise.GetValue(worldPos.x, worldPos.z) * mNoiseRange;

                float relX = MathD.Clamp01(dx * scale);
                float relZ = MathD.Clamp01(dz * scale);

                // Sample the collider patch's height
                if (patch == null || patch.data == null) break;
                // Height comes from the collider patch; the break above abandons the rest of the
                // row when the patch or its data is null, and each later row stops at its first
                // cell the same way.
                worldPos.y = patch.Sample(worldPos.x, worldPos.z);

                // Check trigger invalidators
                bool remove = true;
                // remove stays true while the spot lies outside every active invalidator; it
                // becomes false, rejecting the cell, inside a circle or rectangle without a custom
                // test, or when a reached custom test returns true. Slots with id 0 are free and
                // skipped.
                for (int i = 0; i < ic; ++i)
                {
                    Invalidator inv = invalidators[i];
                    if (inv.id == 0) continue;

                    // Spots outside the circle move on to the next invalidator; inside it, a
                    // custom test decides if one is present.
                    if (inv.type == GrassInvalidator.Type.Circle)
                    {
                        double dxf = inv.x - worldPos.x;
                        double dzf = inv.z - worldPos.z;

                        if (dxf * dxf + dzf * dzf < inv.radiusSqr)
                        {
                            if (inv.custom == null)
                            {
                                remove = false;
                                break;
                            }
                        }
                        else continue;
                    }
                    else if (inv.type == GrassInvalidator.Type.Rectangle)
                    {
                        // Rectangle bounds are exclusive, with x and z as the minimum corner and
                        // maxX and maxZ as the maximum.
                        if (worldPos.x > inv.x && worldPos.x < inv.maxX &&
                            worldPos.z > inv.z && worldPos.z < inv.maxZ)
                        {
                            if (inv.custom == null)
                            {
                                remove = false;
                                break;
                            }
                        }
                        else continue;
                    }

                    // Reached for a circle or rectangle containing the spot, and for any other
                    // type regardless of position.
                    if (inv.custom != null)
                    {
                        if (inv.custom.ShouldRemoveGrass(worldPos.x, worldPos.y, worldPos.z))
                        {
                            remove = false;
                            break;
                        }
                    }
                }
                if (!remove) continue;

                // Normal for slope check
                Vector3 normal = patch.data.SampleNormal(worldPos.x, worldPos.z);
                // Surfaces steeper than acos(0.85), about 31.8 degrees, never get trees.
                if (normal.y < 0.85f) continue;

                // With t = clamp01(angle * 4/π), slope ends as 1 - t^4: flat ground gives 1 and
                // always passes, while normal.y = 0.85 gives t ≈ 0.706 and slope ≈ 0.751, so only
                // cells with rescaled check at or below 0.751 survive.
                float slope = 1f - Mathf.Clamp01(Mathf.Acos(normal.y) * norm_to_deg);
                slope = 1f - slope;
                slope *= slope;
                slope *= slope;
                slope = 1f - slope;

                // Randomly discard some trees based on slope
                if (check > slope) continue;

                // Sample the biome contribution
                biomeIndex.Clear();
                TerrainBiome biomeToUse = null;
                // Height is scaled by 0.75 before comparison with each tree's minimum and maximum
                // height.
                float adjustedZ = (float)worldPos.y * 0.75f;
                var contributions = Drararix.MeshTerrain.SampleBiomes(worldPos.x, worldPos.z);
                contributions.ApplyThreshold(0.2f, false);

                // Tree placement
                for (int i = 0, cc = contributions.Count; i < cc; ++i)
				{
                    var bc = contributions[i];
                    if (bc.contribution == 0) continue;

					// biome walks the contributions as a cumulative distribution: with 0.6 and 0.4
					// and biome = 0.7, the first is skipped, 0.1 remains and selects the second.
					// If the roll passes the last contribution, no biome is chosen.
					if (biome < bc.contribution)
					{
                        biomeToUse = contributions[i].biome;
                        // The chosen biome can still refuse the spot when treeChance exceeds its
                        // treeChance or the noise density exceeds its treeDensity; the walk stops
                        // either way.
                        if (treeChance > bc.biome.treeChance)
                            biomeToUse = null;
                        else if (densityFromNoise > bc.biome.treeDensity)
                            biomeToUse = null;
                        break;
					}
					biome -= bc.contribution;
				}

                if (ReferenceEquals(biomeToUse, null)) continue;

                // Pick a tree specific to this spot
                for (int k = 0; k < biomeToUse.trees.Length; k++)
                {
                    // Collects trees that have a prefab, whose height band contains adjustedZ with
                    // the upper limit capped at 25, and whose chance is at least treeChance; the
                    // same treeChance roll gates both the biome and each tree.
                    var tree = biomeToUse.trees[k];
                    if (ReferenceEquals(tree.prefab, null)) continue;
                    if (adjustedZ < tree.minHeight) continue;
                    if (adjustedZ > (tree.maxHeight < 25 ? tree.maxHeight : 25)) continue;
                    if (treeChance > tree.chance) continue;
                    biomeIndex.Add(k);
                }

                if (biomeIndex.size == 0) continue;

                // Add new tree location
                Entry entry = new Entry();
                entry.enabled = true;
                entry.worldPos = worldPos;
                entry.randVal0 = angleVar;
                // check here is the value after the division by 0.85.
                entry.randVal1 = check;
                entry.randScale = randScale;
                entry.relativeX = relX;
                entry.relativeZ = relZ;

                // randIndex modulo the candidate count picks one tree; randIndex 7 with 3
                // candidates takes the one at index 1.
                var fin = biomeIndex.buffer[randIndex % biomeIndex.size];
                entry.prefab = biomeToUse.trees[fin].prefab;

                mTemp.Add(entry);
            }
        }

        // Publishes the new list by swapping, then clears the old one for the next run; Finish and
        // the queries read mTrees.
        List<Entry> temp = mTrees;
        mTrees = mTemp;
        mTemp = temp;
        mTemp.Clear();
    }

    /// <summary>
    /// Per-prefab mesh, material and local bounding sphere, computed once and cached in mExtraData
    /// for all tiles.
    /// </summary>
    struct ExtraData
    {
        public Mesh mesh;
        public Material mat;
        public Vector3 center;
        public float radius;
    }

    /// <summary>
    /// Create all the trees.
    /// </summary>

    [ContextMenu("Force finish")]
    void Finish()
    {
        // Ignores callbacks for a tile that is not mid-placement, is disabled, or sits in an
        // inactive hierarchy.
        if (mRepaintStage != 1 || !enabled || !gameObject.activeInHierarchy)
        {
            return;
        }

        // The previous batches are dropped before new ones are added under the same ID.
        if (mIsVisible)
        {
            Instancer<Instance>.Remove(mLayer, mID, 0);
            mIsVisible = false;
        }

        Vector3D offset = FloatingOrigin.positionOffset;
        float r = treeRadius * 0.5f;

        // The Trees layer index is static and looked up once for all tiles.
        if (mLayer == -1)
        {
            mLayer = LayerMask.NameToLayer("Trees");
        }

        ExtraData ed = new ExtraData();

        var instances = new TNet.List<Instance>();
        var set = new System.Collections.Generic.HashSet<GameObject>();

        // Each pass renders one prefab: the first entry from startIndex fixes it, other prefabs
        // are skipped, and the first entry with a prefab not yet in set becomes the next pass's
        // start, so each distinct prefab yields one Instancer batch.
        for (int startIndex = 0; ;)
        {
            GameObject prefab = null;
            bool hasTwoToRender = false;

            for (int i = startIndex; i < mTrees.size; ++i)
            {
                Entry ent = mTrees[i];
                if (prefab == null)
                {
                    prefab = ent.prefab;
                    set.Add(ent.prefab);
                }
                else if (prefab != ent.prefab)
                {
                    if (!hasTwoToRender && !set.Contains(ent.prefab))
                    {
                        hasTwoToRender = true;
                        startIndex = i;
                    }
                    continue;
                }

                // Avoid areas covered by triggers
                Vector3 center = new Vector3((float)(ent.worldPos.x - offset.x), (float)ent.worldPos.y, (float)(ent.worldPos.z - offset.z));

                // A capsule of radius treeRadius / 2 rising 6 units from the base looks for
                // exclusion-layer colliders, ignoring triggers; a hit disables the tree so counts
                // and collision queries skip it too.
                if (exclusionMask != 0 && Physics.CheckCapsule(
                    center,
                    center + Vector3.up * 6f,
                    r, exclusionMask, QueryTriggerInteraction.Ignore))
                {
                    mTrees.buffer[i].enabled = false;
                    continue;
                }

                ColorTintedTree ctt;
                // ed ends up holding the current prefab's data, which the Add below uses since a
                // pass contains only one prefab.
                if (!mExtraData.TryGetValue(ent.prefab, out ed))
                {
                    MeshFilter mf = ent.prefab.GetComponent<MeshFilter>();
                    MeshRenderer r1 = ent.prefab.GetComponent<MeshRenderer>();
                    ed.mat = r1.sharedMaterial;
                    ed.mesh = mf.sharedMesh;
                    Bounds b = ed.mesh.bounds;
                    ed.center = b.center;
                    ed.radius = b.extents.magnitude;
                    mExtraData[ent.prefab] = ed;
                }

                // If we made it this far, we can make this tree enabled
                mTrees.buffer[i].enabled = true;

                Instance inst = new Instance();
                // Instance positions are converted back to floating-origin local space.
                inst.pos = (Vector3)(ent.worldPos - FloatingOrigin.positionOffset);
                // randVal0 drives both the rotation and the point sampled on the tint gradient, so
                // a tree's tint follows its angle.
                inst.angle = ent.randVal0 * 360f;
                inst.scale = ent.randScale;

                // Prefabs without ColorTintedTree are cached as null too, so GetComponent runs
                // once per prefab.
                if (!mCachedColor.TryGetValue(ent.prefab, out ctt))
                {
                    ctt = ent.prefab.GetComponent<ColorTintedTree>();
                    mCachedColor[ent.prefab] = ctt;
                }

                // If this is a color-tinted tree, apply the tint
                if (ctt != null)
                {
                    var c = ctt.gradient.Evaluate(ent.randVal0);
                    inst.col.x = c.r;
                    inst.col.y = c.g;
                    inst.col.z = c.b;
                }

                instances.Add(inst);

                // Mark this tile as visible
                mIsVisible = true;
            }

            // A pass whose trees were all excluded adds nothing and continues only if another
            // prefab remains.
            if (instances.size == 0)
            {
                if (!hasTwoToRender) break;
                continue;
            }

            if (mID == 0)
            {
                mID = GPU.GetUniqueID();
            }
            Instancer<Instance>.Add(mLayer, ed.mesh, ed.mat, instances.buffer, instances.size,
                ed.center, ed.radius, UnityEngine.Rendering.ShadowCastingMode.On, true, mID, 0);
            // The list is reused for the next prefab's pass.
            instances.Clear();

            if (!hasTwoToRender)
            {
                break;
            }
        }

        // Stage 2 marks the tile finished for readiness checks and lets invalidations send it back
        // to 0.
        mRepaintStage = 2;
        GlowingLight.CheckAllLights();

        // onChange fires only when this completion leaves every tile ready.
        if (onChange != null && isReady) onChange();
    }

    /// <summary>
    /// Clear the trees.
    /// </summary>

    [ContextMenu("Clear")]
    public void Clear()
    {
        if (mIsVisible)
        {
            Instancer<Instance>.Remove(mLayer, mID, 0);
            mIsVisible = false;
        }
        mRepaintStage = 0;
        mTrees.Clear();
        mTemp.Clear();
        // Incrementing the request makes any pending worker callback skip Finish.
        mRequest++;
    }

    /// <summary>
    /// Custom equivalent of Contains test.
    /// </summary>

    bool Contains(ref Vector3D pos)
    {
        // Inclusive XZ test against the tile bounds, where the bounds' y holds Z.
        if (pos.x < mBottomLeft.x) return false;
        if (pos.z < mBottomLeft.y) return false;
        if (pos.x > mTopRight.x) return false;
        if (pos.z > mTopRight.y) return false;
        return true;
    }

    /// <summary>
    /// Invalidate all filled cells intersecting the specified collider.
    /// </summary>

    void InvalidateCollider(Collider col)
    {
        Vector3D pos = FloatingOrigin.positionOffset;
        // The collider's world position is its transform position plus the floating-origin offset.
        Vector3D worldPtA = pos + col.transform.position;

        // Does the world point intersect the trees radius?
        if (!Contains(ref worldPtA))
        {
            // No... does the closest collider point intersect?
            Vector2D center = (mBottomLeft + mTopRight) * 0.5f;
            // The tile center is converted to local space to find the nearest point on the
            // collider's bounds; that point, taken back to world space, decides the overlap. The
            // query point's Y comes from the offset.
            Vector3D worldPtB = new Vector3D(center.x - pos.x, pos.y, center.y - pos.z);
            worldPtA = pos + col.ClosestPointOnBounds((Vector3)worldPtB);
            if (!Contains(ref worldPtA)) return;
        }
        // Only finished tiles are reset; a tile with a run in progress keeps it.
        if (mRepaintStage == 2) mRepaintStage = 0;
    }

    /// <summary>
    /// Invalidate all filled cells within the specified radius.
    /// </summary>

    void InvalidateRadius(double x, double z, double radius)
    {
        // Uses the circle's bounding square, so tiles touching only its corner regions are
        // invalidated as well.
        double left = x - radius;
        double right = x + radius;
        double bottom = z - radius;
        double top = z + radius;

        // If the circle does not intersect the bounds, do nothing
        if (right < mBottomLeft.x) return;
        if (left > mTopRight.x) return;
        if (top < mBottomLeft.y) return;
        if (bottom > mTopRight.y) return;

        // Mark this area as dirty
        if (mRepaintStage == 2) mRepaintStage = 0;
    }

    /// <summary>
    /// Invalidate all filled cells within the specified invalidator's radius.
    /// </summary>

    void InvalidateRadius(ref Invalidator inv, double radius)
    {
        InvalidateRadius(inv.x, inv.z, radius);
    }

    /// <summary>
    /// Count by square radius.
    /// </summary>

    int CountImpl(double x, double z, double radius)
    {
        // Counts enabled trees whose XZ distance is within radius, with per-axis rejects before
        // the squared test; height is ignored.
        int val = 0;
        double r2 = radius * radius;

        for (int i = 0; i < mTrees.size; ++i)
        {
            if (!mTrees.buffer[i].enabled) continue;

            Vector3D pos = mTrees.buffer[i].worldPos;
            double dx = (pos.x < x) ? x - pos.x : pos.x - x;
            if (dx > radius) continue;

            double dz = (pos.z < z) ? z - pos.z : pos.z - z;
            if (dz > radius) continue;

            double dist = dx * dx + dz * dz;
            if (dist > r2) continue;
            ++val;
        }
        return val;
    }

    /// <summary>
    /// Count by square radius.
    /// </summary>

    static public int Count(double x, double z, double radius)
    {
        // Sums over all tiles, each testing only its own trees.
        int val = 0;
        for (int i = 0; i < mList.size; ++i)
        {
            val += mList.buffer[i].CountImpl(x, z, radius);
        }
        return val;
    }

    /// <summary>
    /// Whether any tree lies within the specified radius of the position.
    /// </summary>

    static public bool IntersectsWithTree(Vector3D pos, double radius, bool threaded = true)
    {
        // The radius is inflated by the 1.4 factor used for the placement grid; radius 2 is tested
        // as 2.8.
        var inflate = 1.4f;
        radius = radius * inflate;

        double r2 = radius * radius;

        // threaded takes mLock, the lock the worker holds while applying invalidator removals.
        if (threaded)
        {
            lock (mLock)
            {
                for (int i = 0; i < mList.size; ++i)
                {
                    if (mList.buffer[i].CheckCollision(ref pos, radius, r2))
                    {
                        return true;
                    }
                }
            }
        }
        else
        {
            for (int i = 0; i < mList.size; ++i)
            {
                if (mList.buffer[i].CheckCollision(ref pos, radius, r2))
                {
                    return true;
                }
            }
        }
        return false;
    }

    /// <summary>
    /// Rejects tiles whose bounds miss the query square, then trees outside the square, then
    /// compares full 3D distance, including height, against r2.
    /// </summary>
    bool CheckCollision(ref Vector3D pos, double r, double r2)
    {
        double left = pos.x - r;
        double right = pos.x + r;
        double bottom = pos.z - r;
        double top = pos.z + r;

        if (right < mBottomLeft.x || top < mBottomLeft.y) return false;
        if (left > mTopRight.x || bottom > mTopRight.y) return false;

        for (int i = 0; i < mTrees.size; ++i)
        {
            if (!mTrees.buffer[i].enabled) continue;

            Vector3D treePos = mTrees.buffer[i].worldPos;

            if (treePos.x < left || treePos.z < bottom) continue;
            if (treePos.x > right || treePos.z > top) continue;

            double dx = treePos.x - pos.x;
            double dy = treePos.y - pos.y;
            double dz = treePos.z - pos.z;

            if (dx * dx + dy * dy + dz * dz > r2) continue;
            return true;
        }
        return false;
    }

    /// <summary>
    /// Determine if any trees lie in the PV's path
    /// </summary>
    public static bool IntersectsWithTree(ControllableEntity pv)
    {
        // Entities with a zero bounds radius never report a hit.
        if (pv.boundsRadius == 0f)
        {
            return false;
        }

        // The bounds radius is padded by 0.2 and inflated by 1.4: a radius of 2 gives 3.08.
        double r = (pv.boundsRadius + 0.2) * 1.4f;

        double r2 = r * r;

        var pos = pv.truePosition;
        var rb = pv.rb;
        for (int i = 0; i < mList.size; ++i)
        {
            if (mList.buffer[i].CheckVehicleCollision(rb, ref pos, r, r2))
            {
                return true;
            }
        }
        return false;
    }


    /// <summary>
    /// Narrows trees with the same distance tests as CheckCollision, then confirms each one with a
    /// physics query against the entity's own rigidbody.
    /// </summary>
    bool CheckVehicleCollision(Rigidbody rb, ref Vector3D pos, double r, double r2)
    {
        double left = pos.x - r;
        double right = pos.x + r;
        double bottom = pos.z - r;
        double top = pos.z + r;

        if (right < mBottomLeft.x || top < mBottomLeft.y)
        {
            return false;
        }

        if (left > mTopRight.x || bottom > mTopRight.y)
        {
            return false;
        }

        for (int i = 0; i < mTrees.size; ++i)
        {
            if (!mTrees.buffer[i].enabled)
            {
                continue;
            }

            Vector3D treePos = mTrees.buffer[i].worldPos;

            if (treePos.x < left || treePos.z < bottom)
            {
                continue;
            }

            if (treePos.x > right || treePos.z > top)
            {
                continue;
            }

            double dx = treePos.x - pos.x;
            double dy = treePos.y - pos.y;
            double dz = treePos.z - pos.z;

            if (dx * dx + dy * dy + dz * dz > r2)
            {
                continue;
            }

            if (CheckVehicleCollision(rb, ref treePos))
            {
                return true;
            }
        }
        return false;
    }


    bool CheckVehicleCollision(Rigidbody rb, ref Vector3D treePos)
    {
        if (mVehicleMask == 0)
        {
            mVehicleMask = LayerMask.GetMask("Vehicle");
        }

        // A capsule of radius 0.2 and 3 units tall at the trunk base, in local space, is
        // overlapped with Vehicle-layer colliders; a hit counts only if the collider belongs to
        // rb.
        float r = 0.2f;
        Vector3 trunk = (Vector3)(treePos - FloatingOrigin.positionOffset);
        int count = Physics.OverlapCapsuleNonAlloc(trunk, trunk + Vector3.up * 3, r, mOverlap, mVehicleMask, QueryTriggerInteraction.Ignore);

        if (count == 0)
        {
            return false;
        }

        for (int i = 0; i < count; ++i)
        {
            if (mOverlap[i].attachedRigidbody == rb)
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Invalidate all filled cells intersecting the specified collider.
    /// </summary>

    static public void Invalidate(Collider col)
    {
        // Each tile decides for itself whether the collider reaches it.
        for (int i = 0; i < mList.size; ++i) mList.buffer[i].InvalidateCollider(col);
    }

    /// <summary>
    /// Invalidate all filled cells within the specified radius.
    /// </summary>

    static public void Invalidate(double x, double z, float radius)
    {
        // Each tile decides for itself whether the circle's bounding square reaches it.
        for (int i = 0; i < mList.size; ++i) mList.buffer[i].InvalidateRadius(x, z, (double)radius);
    }

    /// <summary>
    /// Per-tree data used for instanced rendering.
    /// </summary>

    public struct Instance : GPU.Instance
    {
        /// <summary>
        /// Position in floating-origin local space, exposed through position for GPU.Instance.
        /// </summary>
        public Vector3 pos;
        public float angle;
        public float scale;
        /// <summary>
        /// Tint RGB from the prefab's gradient; left at zero when the prefab has no
        /// ColorTintedTree.
        /// </summary>
        public Vector3 col;
        public Vector3 position { get => pos; set => pos = value; }
    }

    /// <summary>
    /// Cached prefab colors.
    /// </summary>

    [NonSerialized] static System.Collections.Generic.Dictionary<GameObject, ColorTintedTree> mCachedColor = new System.Collections.Generic.Dictionary<GameObject, ColorTintedTree>();

    /// <summary>
    /// Extra prefab data.
    /// </summary>

    [NonSerialized] static System.Collections.Generic.Dictionary<GameObject, ExtraData> mExtraData = new System.Collections.Generic.Dictionary<GameObject, ExtraData>();

    /// <summary>
    /// Entry data for placed trees.
    /// </summary>

    struct Entry
    {
        /// <summary>
        /// World position, with the patch height as y.
        /// </summary>
        public Vector3D worldPos;
        /// <summary>
        /// Drives rotation and gradient tint in Finish.
        /// </summary>
        public float randVal0;
        /// <summary>
        /// The check value after the 0.85 rescale.
        /// </summary>
        public float randVal1;
        public float randScale;
        public float relativeX;
        public float relativeZ;
        public GameObject prefab;
        /// <summary>
        /// Set by Finish; trees inside exclusion volumes are disabled and skipped by Count and the
        /// collision queries.
        /// </summary>
        public bool enabled;
    }

    /// <summary>
    /// Area within which no trees are placed -- either a radius or a rectangle, optionally with a custom test.
    /// </summary>

    public struct Invalidator
    {
        /// <summary>
        /// Circle center, or minimum corner of a rectangle.
        /// </summary>
        public double x;
        public double z;
        /// <summary>
        /// Squared circle radius; AddInvalidator invalidates tiles within its square root.
        /// </summary>
        public double radiusSqr;
        public double maxX;
        public double maxZ;
        /// <summary>
        /// Zero marks a free slot that AddInvalidator may reuse and the placement loop skips.
        /// </summary>
        public int id;
        public GrassInvalidator.Type type;
        public Drararix.Grass.CustomInvalidator custom;
    }

    /// <summary>
    /// Shared by all tiles; the worker reads its buffer directly, and slots are freed by id rather
    /// than removed, so indices stay stable.
    /// </summary>
    static List<Invalidator> mInvalidators = new List<Invalidator>();
    static object mLock = new object();
    /// <summary>
    /// IDs queued by RemoveInvalidator and applied on the next placement run.
    /// </summary>
    static List<int> mRemoved = new List<int>();
    [NonSerialized] static int mLayer = -1;
    /// <summary>
    /// Number of slots with id 0, incremented by the worker and decremented by AddInvalidator.
    /// </summary>
    static int mFreeInvalidatorCount = 0;

    /// <summary>
    /// Add a new invalidator or find a previously cleared slot.
    /// </summary>
    /// <param name="inv">The invalidator we wish to add.</param>
    /// <param name="id">ID to associate with this invalidator. To remove it you will need to call RemoveInvalidator using this ID.</param>

    static public void AddInvalidator(int id, ref Invalidator inv)
    {
        // In preview mode invalidators are ignored.
        if (PrefabManager.isPreview)
            return;
        inv.id = id;

        // A freed slot is reused before the list grows.
        if (mFreeInvalidatorCount > 0)
        {
            Interlocked.Decrement(ref mFreeInvalidatorCount);
            for (int i = 0; i < mInvalidators.size; ++i)
            {
                if (mInvalidators.buffer[i].id == 0)
                {
                    mInvalidators.buffer[i] = inv;
                    break;
                }
            }
        }
        else if (mInvalidators.size == 0 || mInvalidators.size == mInvalidators.buffer.Length)
        {
            // When the list is empty or its buffer is full, Add has to provide a new array, so
            // this path takes the lock the worker uses to read buffer and size.
            lock (mInvalidators)
            {
                mInvalidators.Add(inv);
            }
        }
        else
        {
            mInvalidators.Add(inv);
        }

        // Each finished tile whose bounds come within sqrt(radiusSqr) of the invalidator's x and z
        // goes back to stage 0.
        double rad = MathD.Sqrt(inv.radiusSqr);
        for (int i = 0; i < mList.size; ++i)
        {
            mList.buffer[i].InvalidateRadius(ref inv, rad);
        }
    }

    /// <summary>
    /// Remove the specified invalidator.
    /// </summary>
    /// <param name="id">The ID of the invalidator you wish to remove.</param>

    static public void RemoveInvalidator(int id)
    {
        // Zero is the free-slot marker, so it is ignored.
        if (id == 0) return;
        lock (mInvalidators)
        {
            // Only queued here; Update resets finished tiles while the queue is non-empty, and the
            // next placement run frees the slot.
            mRemoved.Add(id);
        }
    }
}
