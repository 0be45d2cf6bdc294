/*
 * Adds a carryable workbench backpack, its placeable bench piece, an optional stonecutter add-on
 * item and a forge backpack, all built from vanilla prefabs. Init registers the English strings,
 * hooks Build to run when Jotunn reports vanilla prefabs available, and hooks Recipes.Rebuild to
 * item registration. Build copies the visible meshes of the vanilla stations into an inactive
 * holder, clones the station pieces with their model under a scaled child, and creates items whose
 * ground and back models are copies of those meshes. The static models, bounds and offsets it
 * fills are read later by FitModel, AddForgeModel and AddCutterModel, so those need Build to have
 * finished first. The rest reads and writes per-item state (quality as level, durability, the
 * stonecutter flag), computes weight and tooltips, and rebuilds a dropped pack from saved values.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace CysaLia.WorkbenchPack;

/// <summary>
/// Holds only static state, filled once by Build and shared by every placed bench, worn pack and
/// item drop.
/// </summary>
internal static class Content
{
    public const string ItemName = "ShackWorkbenchBackpack";
    public const string PieceName = "piece_shack_workbench_backpack";
    /// <summary>
    /// Both the item's shared name and the bench piece's name are set to this token, and IsOurs
    /// recognises a workbench pack by it; AddWords registers its text under the same key without
    /// the leading $.
    /// </summary>
    public const string Token = "$shack_benchpack";

    public const string CutterItemName = "ShackBenchStonecutter";
    public const string CutterToken = "$shack_benchpack_cutter";

    public const string StonecutterPrefab = "piece_stonecutter";

    /// <summary>
    /// Item quality doubles as bench level: level 1 is the plain bench and each level above it
    /// stands for one of the four entries in Upgrades, so level 5 lists all of them.
    /// </summary>
    public const int MaxLevel = 5;

    public const string ForgeItemName = "ShackForgeBackpack";
    public const string ForgePieceName = "piece_shack_forge_backpack";
    public const string ForgeToken = "$shack_forgepack";

    public const string ForgePrefab = "forge";
    /// <summary>
    /// Seven forge levels match the plain forge plus the six entries in ForgeUpgrades.
    /// </summary>
    public const int ForgeMaxLevel = 7;

    // Item data keys.
    public const string LevelKey = "cysalia.bench.level";
    public const string CrafterIdKey = "cysalia.bench.crafterid";
    public const string CrafterNameKey = "cysalia.bench.craftername";
    public const string PlacerNameKey = "cysalia.bench.placer";
    public const string DurabilityKey = "cysalia.bench.durability";
    public const string CutterKey = "cysalia.bench.stonecutter";    // "1" if the stonecutter is packed in too
    public const string BrokenKey = "cysalia.bench.broken";
    public const string PairKey = "cysalia.bench.pair";
    public const string CutterData = "cysalia.bench.stonecutter";
    /// <summary>
    /// SetState writes "1" under this key on every pack it sets up.
    /// </summary>
    public const string SeenData = "cysalia.bench.v";

    /// <summary>
    /// Scale of the placed bench against the vanilla workbench, narrower in x than in y and z;
    /// ModelBounds is already multiplied by it.
    /// </summary>
    public static readonly Vector3 PlacedScale = new Vector3(0.5f, 0.75f, 0.75f);
    public static readonly Vector3 BackPosition = new Vector3(0f, 0.15f, -0.25f);
    /// <summary>
    /// Replaced by FindBackBone with the first spine bone found on the player prefab; BuildItem
    /// names the worn attachment after it, attach_Spine2 when this default stands.
    /// </summary>
    public static string BackBone = "Spine2";

    /// <summary>
    /// Width in metres the pack's ground model is fitted to when it lies as an item drop, for the
    /// bench and for the forge alike.
    /// </summary>
    private const float GroundWidth = 0.6f;
    /// <summary>
    /// Width in metres the copy worn on a player's back is fitted to.
    /// </summary>
    public const float BackWidth = 0.7f;

    // The stonecutter sits on the right side of the bench, a small gap away.
    private const float CutterWidth = 0.75f;
    /// <summary>
    /// Metres between the bench's right edge and the stonecutter's left edge.
    /// </summary>
    private const float CutterGap = 0.1f;

    // The forge sits on the left of the bench, at its own scale, a small gap away.
    public static readonly Vector3 ForgeScale = new Vector3(0.6f, 0.6f, 0.6f);
    /// <summary>
    /// Metres between the forge's right edge and the bench's left edge, used in ForgeOffset.
    /// </summary>
    private const float ForgeGap = 0.15f;

    /// <summary>
    /// The item prefab built by BuildItem; together with PiecePrefab it decides Ready.
    /// </summary>
    public static GameObject ItemPrefab;
    public static GameObject PiecePrefab;
    public static Piece BenchPiece;
    /// <summary>
    /// The vanilla workbench's CraftingStation, read from piece_workbench at the start of Build.
    /// </summary>
    public static CraftingStation Workbench;

    /// <summary>
    /// Both stay null when the game has no stonecutter prefab, and then CutterModel stays null too.
    /// </summary>
    public static CraftingStation Stonecutter;
    public static Piece StonecutterPiece;

    // Every mesh, with where it sits in the piece, so the placed pack and the one worn
    // on a player's back are the same copies of the workbench model.
    public static GameObject BenchModel;
    public static Bounds ModelBounds;       // in the placed workbench's own units

    public static GameObject CutterModel;
    /// <summary>
    /// The stonecutter copy's mesh bounds in its own unscaled units; AddCutterModel scales them by
    /// its fit factor.
    /// </summary>
    private static Bounds cutterBounds;

    /// <summary>
    /// Inactive and kept across scene loads, so the model templates parented under it never render
    /// yet can be instantiated at any time.
    /// </summary>
    private static GameObject holder;

    public static GameObject ForgeItemPrefab;
    public static GameObject ForgePiecePrefab;
    public static Piece ForgePiece;
    public static CraftingStation Forge;
    public static Piece ForgeBuildPiece;    // the vanilla forge's piece
    public static GameObject ForgeModel;
    /// <summary>
    /// Scales centre and size componentwise by ForgeScale: a forge box 2 m wide becomes 1.2 m wide.
    /// </summary>
    public static Bounds ForgeBoundsPlaced => new Bounds(Vector3.Scale(forgeBounds.center, ForgeScale), Vector3.Scale(forgeBounds.size, ForgeScale));
    private static Bounds forgeBounds;      // the vanilla forge, in its own units
    public static Vector3 ForgeOffset;      // beside the placed bench, in the workbench pack's own units

    /// <summary>
    /// Shader property ids looked up once; Moving sets these three floats on every material copy.
    /// </summary>
    private static readonly int ValueNoise = Shader.PropertyToID("_ValueNoise");
    private static readonly int TriplanarLocalPos = Shader.PropertyToID("_TriplanarLocalPos");
    private static readonly int RippleDistance = Shader.PropertyToID("_RippleDistance");

    /// <summary>
    /// True only once BuildPiece and BuildItem have both run; if Build throws earlier it stays
    /// false.
    /// </summary>
    public static bool Ready => ItemPrefab != null && PiecePrefab != null;
    public static bool ForgeReady => ForgeItemPrefab != null && ForgePiecePrefab != null;

    /// <summary>
    /// Must run before vanilla prefabs are available, since Build only runs from the event hooked
    /// here.
    /// </summary>
    public static void Init()
    {
        AddWords();
        PrefabManager.OnVanillaPrefabsAvailable += Build;
        ItemManager.OnItemsRegistered += Recipes.Rebuild;
    }

    /// <summary>
    /// Matches by shared name, so a forge pack, whose name is ForgeToken, is not counted as ours.
    /// </summary>
    public static bool IsOurs(ItemDrop.ItemData item)
    {
        return item?.m_shared != null && item.m_shared.m_name == Token;
    }

    public static bool IsOurs(ItemDrop.ItemData.SharedData shared)
    {
        return shared != null && shared.m_name == Token;
    }

    public static bool IsForge(ItemDrop.ItemData item)
    {
        return item?.m_shared != null && item.m_shared.m_name == ForgeToken;
    }

    public static int MaxLevelOf(bool forge)
    {
        return forge ? ForgeMaxLevel : MaxLevel;
    }

    /// <summary>
    /// Only the exact value "1" counts; missing custom data, a missing key or any other value give
    /// false.
    /// </summary>
    public static bool HasCutter(ItemDrop.ItemData item)
    {
        return item?.m_customData != null && item.m_customData.TryGetValue(CutterKey, out string value) && value == "1";
    }

    /// <summary>
    /// Expects m_customData to exist; clearing removes the key rather than storing another value,
    /// which HasCutter also reads as false.
    /// </summary>
    public static void SetCutter(ItemDrop.ItemData item, bool cutter)
    {
        if (cutter)
        {
            item.m_customData[CutterKey] = "1";
        }
        else
        {
            item.m_customData.Remove(CutterKey);
        }
    }

    /// <summary>
    /// Level is clamped to 1 through the pack's max level first. With Durability 100 and
    /// DurabilityPerLevel 50, level 3 gives 100 + 2 × 50 = 200, and a bench level of 9 is clamped
    /// to 5 and gives 300.
    /// </summary>
    public static float MaxDurability(int level, bool forge = false)
    {
        return Settings.Durability.Value + (Mathf.Clamp(level, 1, MaxLevelOf(forge)) - 1) * Settings.DurabilityPerLevel.Value;
    }

    /// <summary>
    /// Zero or negative durability counts as broken; a null item is not broken.
    /// </summary>
    public static bool Broken(ItemDrop.ItemData item)
    {
        return item != null && item.m_durability <= 0f;
    }

    /// <summary>
    /// A forge pack always weighs ForgeWeight; a bench pack weighs Weight plus CutterWeight when it
    /// carries a stonecutter.
    /// </summary>
    public static float Weight(ItemDrop.ItemData item)
    {
        return IsForge(item) ? Settings.ForgeWeight.Value : Settings.Weight.Value + (HasCutter(item) ? Settings.CutterWeight.Value : 0f);
    }

    /// <summary>
    /// Base durability and per-level durability are the same two settings MaxDurability uses, and
    /// with no drain the pack loses durability only by other means.
    /// </summary>
    public static void ApplyShared(ItemDrop.ItemData.SharedData shared, bool forge = false)
    {
        shared.m_maxQuality = MaxLevelOf(forge);
        shared.m_useDurability = true;
        shared.m_maxDurability = Settings.Durability.Value;
        shared.m_durabilityPerLevel = Settings.DurabilityPerLevel.Value;
        shared.m_durabilityDrain = 0f;
        shared.m_canBeReparied = true;
        shared.m_destroyBroken = false; // a broken backpack is kept
    }

    /// <summary>
    /// Pushes the current settings onto both item prefabs' shared data, so it may be called again
    /// whenever settings change.
    /// </summary>
    public static void ApplySettings()
    {
        if (ItemPrefab)
        {
            ItemDrop.ItemData.SharedData shared = ItemPrefab.GetComponent<ItemDrop>().m_itemData.m_shared;
            shared.m_weight = Settings.Weight.Value;
            ApplyShared(shared);
        }

        if (ForgeItemPrefab)
        {
            ItemDrop.ItemData.SharedData shared = ForgeItemPrefab.GetComponent<ItemDrop>().m_itemData.m_shared;
            shared.m_weight = Settings.ForgeWeight.Value;
            ApplyShared(shared, forge: true);
        }

        // Recipes are only rebuilt once ObjectDB exists; before that Recipes.Rebuild runs from
        // OnItemsRegistered instead.
        if (ObjectDB.instance)
        {
            Recipes.Rebuild();
        }
    }

    /// <summary>
    /// English only; the keys carry no $, while the game looks them up as $-prefixed tokens such as
    /// Token.
    /// </summary>
    private static void AddWords()
    {
        CustomLocalization loc = LocalizationManager.Instance.GetLocalization();
        string language = "English";
        loc.AddTranslation(ref language, new Dictionary<string, string>
        {
            { "shack_benchpack", "Workbench backpack" },
            { "shack_benchpack_desc", "A workbench you can carry. Wear it and press Tab to work from your back, or set it down from the hotbar. Upgrade it at a workbench with what the workbench's own upgrades cost." },
            { "shack_benchpack_level", "Bench level" },
            { "shack_benchpack_packed", "Packed upgrades" },
            { "shack_benchpack_nothing", "none yet" },
            { "shack_benchpack_slow", "Movement while carried" },
            { "shack_benchpack_radius", "Build radius" },
            { "shack_benchpack_packup", "Pack up" },
            { "shack_benchpack_packing", "Packing up" },
            { "shack_benchpack_notyours", "Only {0} can pack this up" },
            { "shack_benchpack_full", "No room in your inventory: the backpack is at your feet" },
            { "shack_benchpack_placing", "Left-click: set down   Scroll: turn   Right-click: cancel" },
            { "shack_benchpack_badspot", "Can't set it down here" },
            { "shack_benchpack_steep", "Too steep to set it down" },
            { "shack_benchpack_broken", "The Workbench backpack is broken: repair it at a workbench" },
            { "shack_benchpack_brokenplaced", "This bench is broken: pack it up and repair it at a workbench" },
            { "shack_benchpack_brokenword", "broken" },
            { "shack_benchpack_repair", "Repairs at bench level" },
            { "shack_benchpack_orhigher", "or higher, not at itself" },
            { "shack_benchpack_cutter", "Backpack stonecutter" },
            { "shack_benchpack_cutter_desc", "Packs a stonecutter into a Workbench backpack in your inventory, so stone pieces can be built around it, worn or set down. It makes the backpack heavier." },
            { "shack_benchpack_cutteradded", "Stonecutter packed into the Workbench backpack" },
            { "shack_benchpack_cutterneed", "You need a Workbench backpack without a stonecutter in your inventory" },
            { "shack_forgepack", "Forge backpack" },
            { "shack_forgepack_desc", "A forge you can carry. It goes down beside your Workbench backpack when you set that down, and packs up with it. Upgrade it at a forge with what the forge's own upgrades cost." },
            { "shack_forgepack_level", "Forge level" },
            { "shack_forgepack_brokenplaced", "This forge is broken: pack it up and repair it at a forge" },
            { "shack_forgepack_brokenleft", "The Forge backpack is broken, so it stays in your bag: repair it at a forge" },
            { "shack_forgepack_needbench", "The Forge backpack goes down with a Workbench backpack: set that down" },
            { "shack_forgepack_noroom", "No room for the forge beside the bench" },
            { "shack_forgepack_repair", "Repairs at forge level" }
        });
    }

    /// <summary>
    /// Unhooks itself first so it runs once however often the event fires.
    /// </summary>
    private static void Build()
    {
        PrefabManager.OnVanillaPrefabsAvailable -= Build;
        try
        {
            GameObject workbench = PrefabManager.Instance.GetPrefab("piece_workbench");
            Workbench = workbench.GetComponent<CraftingStation>();

            // The holder must exist before BuildModel, since CopyMeshes parents each model
            // template under it.
            holder = new GameObject(ItemName + "_models");
            holder.SetActive(false);
            UnityEngine.Object.DontDestroyOnLoad(holder);
            // Runs before BuildItem, which names the worn attachment after BackBone.
            FindBackBone();

            // BuildModel must run before BuildItem and BuildForge, which read BenchModel and
            // ModelBounds.
            BuildModel(workbench);
            BuildPiece(workbench);
            BuildItem(workbench.GetComponent<Piece>());

            Plugin.Log.LogInfo($"Workbench backpack added (back bone {BackBone}, " +
                $"model {ModelBounds.size.x:0.00} x {ModelBounds.size.y:0.00} x {ModelBounds.size.z:0.00} m set down).");

            // The stonecutter and forge are built after the bench is logged; each returns early on
            // its own when its vanilla prefab is missing.
            BuildCutter();
            BuildForge();
        }
        catch (Exception e)
        {
            Plugin.Log.LogError("Could not make the workbench backpack: " + e);
        }
    }

    /// <summary>
    /// Searches the player prefab's transforms, inactive ones included, preferring Spine2, then
    /// Spine1, then Spine.
    /// </summary>
    private static void FindBackBone()
    {
        GameObject player = PrefabManager.Instance.GetPrefab("Player");
        Transform[] transforms = player ? player.GetComponentsInChildren<Transform>(true) : Array.Empty<Transform>();
        foreach (string name in new[] { "Spine2", "Spine1", "Spine" })
        {
            if (transforms.Any(t => t.name == name))
            {
                BackBone = name;
                return;
            }
        }

        // BackBone then keeps its earlier value.
        Plugin.Log.LogWarning("No spine bone found on the player; the backpack won't show on players' backs.");
    }

    // The workbench's meshes, copied out of its piece prefab once, and a bounding box of
    // them in the placed scale, used to fit the copy to your back.
    private static void BuildModel(GameObject workbench)
    {
        // The template is built once here; placed benches and item copies instantiate it rather
        // than copying meshes again.
        BenchModel = CopyMeshes(workbench, "BenchModel");

        // Moving copies of its materials.
        foreach (MeshRenderer renderer in BenchModel.GetComponentsInChildren<MeshRenderer>(true))
        {
            // Each original material maps to one shared moving copy, so every renderer in the
            // model reuses the same copies.
            renderer.sharedMaterials = MovingMaterials(renderer.sharedMaterials);
        }

        // MeshBounds measures in the model's own units, then both centre and size are scaled by
        // PlacedScale: a box 2 m wide, 1 m tall and 1 m deep becomes 1 × 0.75 × 0.75 m.
        Bounds box = MeshBounds(BenchModel.transform);
        ModelBounds = new Bounds(Vector3.Scale(box.center, PlacedScale), Vector3.Scale(box.size, PlacedScale));
    }

    // The mesh filters and renderers of a prefab, flattened to its own root, with the named
    // parts left out: other levels of detail, worn or broken variants, snow.
    private static GameObject CopyMeshes(GameObject prefab, string name)
    {
        // Parented without keeping world position, under the inactive holder, so the template
        // never shows.
        GameObject model = new GameObject(name);
        model.transform.SetParent(holder.transform, false);

        Transform root = prefab.transform;

        // current holds the renderers of the first LOD level of any LODGroup, inGroup every
        // renderer of any level; a renderer outside every group is kept as it is.
        HashSet<Renderer> current = new HashSet<Renderer>();
        HashSet<Renderer> inGroup = new HashSet<Renderer>();
        foreach (LODGroup group in prefab.GetComponentsInChildren<LODGroup>(true))
        {
            LOD[] lods = group.GetLODs();
            for (int lod = 0; lod < lods.Length; lod++)
            {
                foreach (Renderer renderer in lods[lod].renderers)
                {
                    if (renderer)
                    {
                        inGroup.Add(renderer);
                        if (lod == 0)
                        {
                            current.Add(renderer);
                        }
                    }
                }
            }
        }

        // What shows when the piece is new, read from its WearNTear.
        HashSet<Transform> hidden = HiddenLooks(prefab);

        // left counts renderers skipped as hidden or as a lower level of detail; renderers without
        // a mesh are skipped without being counted.
        int copied = 0;
        int left = 0;
        HashSet<string> materials = new HashSet<string>();
        foreach (MeshRenderer renderer in prefab.GetComponentsInChildren<MeshRenderer>(true))
        {
            // Skipped if any transform between it and the root is switched off or is a worn,
            // broken, wet or snow look, or if it belongs to a level of detail other than the
            // first.
            if (!ShownWhenNew(renderer.transform, root, hidden) || (inGroup.Contains(renderer) && !current.Contains(renderer)))
            {
                ++left;
                continue;
            }

            MeshFilter filter = renderer.GetComponent<MeshFilter>();
            if (!filter || !filter.sharedMesh)
            {
                continue;
            }

            // Maps the renderer's local space into the prefab root's space, however deep it sits,
            // so each copy becomes a direct child of model with that position, rotation and scale.
            Matrix4x4 m = root.worldToLocalMatrix * renderer.transform.localToWorldMatrix;
            GameObject part = new GameObject(renderer.name);
            part.transform.SetParent(model.transform, false);
            part.transform.localPosition = m.GetColumn(3);
            part.transform.localRotation = m.rotation;
            part.transform.localScale = m.lossyScale;

            // Mesh and materials are shared, not copied. CutterModel and ForgeModel keep these
            // originals; only the bench model and the forge item's ground copy swap in moving
            // copies.
            part.AddComponent<MeshFilter>().sharedMesh = filter.sharedMesh;
            part.AddComponent<MeshRenderer>().sharedMaterials = renderer.sharedMaterials;
            ++copied;
            // Shader names are collected only for the log line below.
            foreach (Material material in renderer.sharedMaterials)
            {
                if (material && material.shader)
                {
                    materials.Add(material.shader.name);
                }
            }
        }

        Plugin.Log.LogInfo($"{name}: {copied} meshes from {prefab.name} ({string.Join(", ", materials)}), " +
            $"{left} left out (other levels of detail, worn, broken, snow, wet).");
        return model;
    }

    // A copy of each material with the value noise off, triplanar in local position and no ripple.
    // Remembered, so each original is copied once and a copy is never copied again.
    private static readonly Dictionary<Material, Material> movingMaterials = new Dictionary<Material, Material>();

    /// <summary>
    /// Returns a new array of the same length; a null entry stays null, because Moving returns a
    /// missing material unchanged.
    /// </summary>
    public static Material[] MovingMaterials(Material[] materials)
    {
        Material[] copies = new Material[materials.Length];
        for (int i = 0; i < materials.Length; ++i)
        {
            copies[i] = Moving(materials[i]);
        }

        return copies;
    }

    /// <summary>
    /// Looks up the cache first; a cached copy that has since been destroyed fails the check and is
    /// made again.
    /// </summary>
    private static Material Moving(Material source)
    {
        if (!source)
        {
            return source;
        }

        if (movingMaterials.TryGetValue(source, out Material copy) && copy)
        {
            return copy;
        }

        // A material that is already one of the copies comes back unchanged, so passing an already
        // converted array a second time makes no copies of copies.
        if (movingMaterials.ContainsValue(source))
        {
            return source;
        }

        // The new material takes the source's shader and property values, and then only the three
        // floats below are changed.
        copy = new Material(source) { name = source.name + " (moving)" };

        // before records each old value, or "-" when the shader lacks the property, for the log
        // line only.
        string before = "";
        Dictionary<int, float> defaults = new Dictionary<int, float>
        {
            { ValueNoise, 0f },
            { TriplanarLocalPos, 1f },
            { RippleDistance, 0f },
        };
        foreach (KeyValuePair<int, float> property in defaults)
        {
            before += copy.HasProperty(property.Key) ? $" {copy.GetFloat(property.Key):0.##}" : " -";
            copy.SetFloat(property.Key, property.Value);
        }

        movingMaterials[source] = copy;
        Plugin.Log.LogInfo($"Moving copy of material {source.name} ({source.shader?.name}): noise, triplanar, ripple were{before}.");
        return copy;
    }

    // The children that are the model worn, broken or snowed over rather than when it is new.
    public static HashSet<Transform> HiddenLooks(GameObject piece)
    {
        // A piece without a WearNTear gives an empty set, so nothing is hidden.
        HashSet<Transform> hidden = new HashSet<Transform>();
        WearNTear look = piece.GetComponent<WearNTear>();
        if (!look)
        {
            return hidden;
        }

        foreach (GameObject variant in new[] { look.m_worn, look.m_broken, look.m_wet })
        {
            // A variant that is also the new look is not hidden, so the model shown when new is
            // still copied.
            if (variant && variant != look.m_new)
            {
                hidden.Add(variant.transform);
            }
        }

        foreach (MeshRenderer snow in new[] { look.m_snow, look.m_snowWorn, look.m_snowBroken })
        {
            if (snow)
            {
                hidden.Add(snow.transform);
            }
        }

        return hidden;
    }

    // Shown when the piece is new: on, and not held off by the WearNTear above.
    private static bool ShownWhenNew(Transform t, Transform root, HashSet<Transform> hidden)
    {
        // Walks from the transform up to the root but not the root itself, so the root's own
        // active flag is never checked; any switched-off or hidden transform on the way hides it.
        for (; t != null && t != root; t = t.parent)
        {
            if (!t.gameObject.activeSelf || hidden.Contains(t))
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// Returns a box enclosing every mesh under the model, in the model's own local units. With no
    /// mesh filter it returns a zero-size box at the origin.
    /// </summary>
    private static Bounds MeshBounds(Transform model)
    {
        bool any = false;
        Bounds box = default;
        foreach (MeshFilter filter in model.GetComponentsInChildren<MeshFilter>(true))
        {
            Bounds bounds = filter.sharedMesh.bounds;
            Matrix4x4 m = model.worldToLocalMatrix * filter.transform.localToWorldMatrix;
            // The three low bits of i pick the sign of each axis, giving the eight corners: i = 5
            // is binary 101, so (+x, −y, +z).
            for (int i = 0; i < 8; ++i)
            {
                Vector3 corner = bounds.center + Vector3.Scale(bounds.extents,
                    new Vector3((i & 1) == 0 ? -1 : 1, (i & 2) == 0 ? -1 : 1, (i & 4) == 0 ? -1 : 1));
                // Each corner is carried from the mesh's local space into the model's, so rotated
                // or scaled parts widen the box correctly.
                Vector3 point = m.MultiplyPoint3x4(corner);
                if (!any)
                {
                    // The first point starts the box with zero size, so the origin is not pulled
                    // in as it would be by growing a default box.
                    box = new Bounds(point, Vector3.zero);
                    any = true;
                }
                else
                {
                    box.Encapsulate(point);
                }
            }
        }

        return box;
    }

    // A copy of the bench model, fitted to a width, with no scripts, pickables or colliders.
    public static Transform NewModel(Transform parent, float width)
    {
        GameObject go = UnityEngine.Object.Instantiate(BenchModel, parent, false);
        go.name = "bench";
        FitModel(go.transform, width, Vector3.zero, Quaternion.identity);
        foreach (Transform t in go.GetComponentsInChildren<Transform>(true))
        {
            t.gameObject.layer = parent.gameObject.layer;
        }

        return go.transform;
    }

    // Fits the copy of the model to a width: scales it, turns it and positions it so the centre of the box lands at that position in the parent.
    public static void FitModel(Transform model, float width, Vector3 position, Quaternion rotation)
    {
        // Only the parent's x scale is read, and the 0.0001 floor keeps the division below finite.
        float parentScale = model.parent ? Mathf.Max(0.0001f, model.parent.lossyScale.x) : 1f;
        // ModelBounds already includes PlacedScale, so fit is the extra factor reaching the wanted
        // width: a 1.4 m wide bench box and a width of 0.7 give 0.5.
        float fit = width / Mathf.Max(0.01f, ModelBounds.size.x);
        // With fit 0.5 and a parent at scale 1 the model's scale is (0.25, 0.375, 0.375).
        model.localScale = PlacedScale * (fit / parentScale);
        model.localRotation = rotation;
        // Subtracting the rotated, fitted box centre puts the centre at position, and dividing by
        // the parent's scale turns that into the parent's local units.
        model.localPosition = (position - rotation * (ModelBounds.center * fit)) / parentScale;
    }

    private static void BuildPiece(GameObject workbench)
    {
        // The bench piece keeps the vanilla workbench's station data under Token, with its model
        // shrunk to PlacedScale.
        PiecePrefab = BuildStationPiece(workbench, PieceName, Token, PlacedScale);
        BenchPiece = PiecePrefab.GetComponent<Piece>();
    }

    // A clone of a station piece under our name, its model moved under a scaled child, while the
    // parts that mark the station's area stay at the root unscaled.
    private static GameObject BuildStationPiece(GameObject source, string name, string token, Vector3 scale)
    {
        // Jotunn clones the source under the new name; the clone keeps the source's
        // CraftingStation and Piece, which are then renamed.
        GameObject prefab = PrefabManager.Instance.CreateClonedPrefab(name, source);
        CraftingStation station = prefab.GetComponent<CraftingStation>();
        Piece piece = prefab.GetComponent<Piece>();
        piece.m_name = token;
        // Gives shack_benchpack_desc and shack_forgepack_desc, both registered in AddWords.
        piece.m_description = token + "_desc";

        Transform root = prefab.transform;
        HashSet<Transform> stationParts = new HashSet<Transform>();
        // The area marker and effect collider may sit deep in the hierarchy, so the direct child
        // of the root that holds each is kept at the root instead.
        if (station.m_areaMarker)
        {
            stationParts.Add(TopChild(root, station.m_areaMarker.transform));
        }

        if (station.m_effectAreaCollider)
        {
            stationParts.Add(TopChild(root, station.m_effectAreaCollider.transform));
        }

        GameObject scaled = new GameObject("scaled") { layer = prefab.layer };
        scaled.transform.SetParent(root, false);
        // The children are copied to a list first, because moving them while enumerating the root
        // would change the enumeration.
        foreach (Transform t in root.Cast<Transform>().ToList())
        {
            if (t != scaled.transform && !stationParts.Contains(t))
            {
                t.SetParent(scaled.transform, false);
            }
        }
        
        // Set after the children are moved: they keep their local transforms, so only the scaled
        // child changes their size.
        scaled.transform.localScale = scale;

        // Both the bench piece and the forge piece get a PlacedBench component here.
        prefab.AddComponent<PlacedBench>();
        PrefabManager.Instance.AddPrefab(prefab);
        return prefab;
    }

    // The direct child of a root above a transform.
    private static Transform TopChild(Transform root, Transform t)
    {
        // Returns null when the transform is not under the root at all.
        while (t != null && t.parent != root)
        {
            t = t.parent;
        }

        return t;
    }

    /// <summary>
    /// Builds the pack as a clone of BeltStrength, crafted at a workbench of level 1, and replaces
    /// the belt's model with the bench copy.
    /// </summary>
    private static void BuildItem(Piece workbenchPiece)
    {
        ItemConfig itemConfig = new ItemConfig
        {
            Name = Token,
            Description = "$shack_benchpack_desc",
            CraftingStation = CraftingStations.Workbench,
            MinStationLevel = 1,
            Weight = Settings.Weight.Value,
            Icon = workbenchPiece.m_icon,
            Requirements = new RequirementConfig[]
            {
                new RequirementConfig("Wood", 10, 0, true),
                new RequirementConfig("DeerHide", 2, 0, true),
            }
        };
        CustomItem item = new CustomItem(ItemName, "BeltStrength", itemConfig);
        ItemPrefab = item.ItemPrefab;

        ItemDrop.ItemData.SharedData shared = item.ItemDrop.m_itemData.m_shared;
        shared.m_maxQuality = MaxLevel;
        // One pack per slot, since each pack keeps its own level, durability and stonecutter flag.
        shared.m_maxStackSize = 1;
        // The belt's status effect, set bonus, movement penalty and weight scaling are all cleared
        // from the clone.
        shared.m_equipStatusEffect = null;
        shared.m_setStatusEffect = null;
        shared.m_setName = "";
        shared.m_setSize = 0;
        shared.m_movementModifier = 0f;
        shared.m_scaleWeightByQuality = 0f;
        shared.m_teleportable = true;
        shared.m_value = 0;
        ApplyShared(shared);

        // BeltStrength's own model goes.
        foreach (Transform child in ItemPrefab.transform.Cast<Transform>().ToList())
        {
            // Removed immediately, so the belt's children are gone before the new models are added
            // below.
            UnityEngine.Object.DestroyImmediate(child.gameObject);
        }

        LODGroup group = ItemPrefab.GetComponent<LODGroup>();
        if (group)
        {
            // The LODGroup would refer to renderers that were just destroyed.
            UnityEngine.Object.DestroyImmediate(group);
        }

        // The ground model is 0.6 m wide, and its box collider is sized to its meshes in the
        // ground model's own local units, where the collider sits.
        Transform ground = NewModel(ItemPrefab.transform, GroundWidth);
        BoxCollider collider = ground.gameObject.AddComponent<BoxCollider>();
        Bounds bounds = MeshBounds(ground);
        collider.center = bounds.center;
        collider.size = bounds.size;

        // An inactive child named after the back bone holds the 0.7 m wide copy for wearing.
        GameObject attachment = new GameObject("attach_" + BackBone);
        attachment.transform.SetParent(ItemPrefab.transform, false);
        attachment.SetActive(false);
        NewModel(attachment.transform, BackWidth);

        ItemManager.Instance.AddItem(item);
    }

    /// <summary>
    /// Without a vanilla stonecutter it only warns, leaving CutterModel null so AddCutterModel does
    /// nothing.
    /// </summary>
    private static void BuildCutter()
    {
        GameObject source = PrefabManager.Instance.GetPrefab(StonecutterPrefab);
        Stonecutter = source ? source.GetComponent<CraftingStation>() : null;
        StonecutterPiece = source ? source.GetComponent<Piece>() : null;
        if (!Stonecutter || !StonecutterPiece)
        {
            Plugin.Log.LogWarning("No stonecutter in this game version; backpacks can't get one.");
            return;
        }

        CutterModel = CopyMeshes(source, "CutterModel");
        cutterBounds = MeshBounds(CutterModel.transform);

        ItemConfig cutterConfig = new ItemConfig
        {
            Name = CutterToken,
            Description = "$shack_benchpack_cutter_desc",
            CraftingStation = StonecutterPrefab,
            MinStationLevel = 1,
            Icon = StonecutterPiece.m_icon,
            Requirements = new RequirementConfig[] { new RequirementConfig("Wood", 10, 0, true) }
        };
        // The add-on item is cloned from Wood and crafted at a stonecutter; its weight is zero
        // because Weight adds CutterWeight to the backpack that carries it.
        CustomItem item = new CustomItem(CutterItemName, "Wood", cutterConfig);
        ItemDrop.ItemData.SharedData shared = item.ItemDrop.m_itemData.m_shared;
        shared.m_maxStackSize = 1;
        shared.m_weight = 0f;
        shared.m_value = 0;
        shared.m_teleportable = true;
        ItemManager.Instance.AddItem(item);

        // Logs the vanilla stonecutter's cost, build radius, craft tab flag and model width.
        Plugin.Log.LogInfo("Backpack stonecutter added (cost " + string.Join(", ", StonecutterPiece.m_resources.Select(r => $"{(r.m_resItem ? r.m_resItem.name : "?")} {r.m_amount}")) +
            $", vanilla build radius {Stonecutter.m_rangeBuild:0} m, craft tab {Stonecutter.m_hasCraftTab}, " +
            $"model {cutterBounds.size.x:0.00} m wide).");
    }

    // The forge the same way as the stonecutter, with its own piece and item.
    private static void BuildForge()
    {
        // Without a vanilla forge it only warns, leaving ForgeModel and ForgeReady unset.
        GameObject source = PrefabManager.Instance.GetPrefab(ForgePrefab);
        Forge = source ? source.GetComponent<CraftingStation>() : null;
        ForgeBuildPiece = source ? source.GetComponent<Piece>() : null;
        if (!Forge || !ForgeBuildPiece)
        {
            Plugin.Log.LogWarning("No forge in this game version; there is no forge backpack.");
            return;
        }

        ForgeModel = CopyMeshes(source, "ForgeModel");
        forgeBounds = MeshBounds(ForgeModel.transform);

        // Left of the bench with a gap between them, centred on the bench's depth.
        ForgeOffset = new Vector3(ModelBounds.min.x - ForgeGap - forgeBounds.max.x * ForgeScale.x, 0f,
            ModelBounds.center.z - forgeBounds.center.z * ForgeScale.z);

        // Needs ForgeOffset and ModelBounds set above, and BuildForgeItem needs forgeBounds.
        ForgePiecePrefab = BuildStationPiece(source, ForgePieceName, ForgeToken, ForgeScale);
        ForgePiece = ForgePiecePrefab.GetComponent<Piece>();
        BuildForgeItem();

        Plugin.Log.LogInfo("Forge backpack added (cost " + string.Join(", ", ForgeBuildPiece.m_resources.Select(r => $"{(r.m_resItem ? r.m_resItem.name : "?")} {r.m_amount}")) +
            $", vanilla build radius {Forge.m_rangeBuild:0} m (+{Forge.m_extraRangePerLevel:0.#} per level), model {forgeBounds.size.x * ForgeScale.x:0.00} m wide set down, " +
            $"{ForgeOffset.x:0.00} m beside the bench).");
    }

    // The forge backpack item, with the forge's own model fitted to the ground width.
    private static void BuildForgeItem()
    {
        ItemConfig itemConfig = new ItemConfig
        {
            Name = ForgeToken,
            Description = "$shack_forgepack_desc",
            CraftingStation = CraftingStations.Forge,
            MinStationLevel = 1,
            Weight = Settings.ForgeWeight.Value,
            Icon = ForgeBuildPiece.m_icon,
            Requirements = new RequirementConfig[] { new RequirementConfig("Wood", 10, 0, true) }
        };
        CustomItem item = new CustomItem(ForgeItemName, "BeltStrength", itemConfig);
        ForgeItemPrefab = item.ItemPrefab;

        ItemDrop.ItemData.SharedData shared = item.ItemDrop.m_itemData.m_shared;
        // The bench pack keeps the belt's item type, while this one is made Misc.
        shared.m_itemType = ItemDrop.ItemData.ItemType.Misc;
        shared.m_maxStackSize = 1;
        shared.m_equipStatusEffect = null;
        shared.m_setStatusEffect = null;
        shared.m_setName = "";
        shared.m_setSize = 0;
        shared.m_movementModifier = 0f;
        shared.m_scaleWeightByQuality = 0f;
        shared.m_teleportable = true;
        shared.m_value = 0;
        // Sets the forge's seven-level max quality along with its durability rules.
        ApplyShared(shared, forge: true);

        foreach (Transform child in ForgeItemPrefab.transform.Cast<Transform>().ToList())
        {
            UnityEngine.Object.DestroyImmediate(child.gameObject);
        }

        LODGroup group = ForgeItemPrefab.GetComponent<LODGroup>();
        if (group)
        {
            UnityEngine.Object.DestroyImmediate(group);
        }

        Transform ground = UnityEngine.Object.Instantiate(ForgeModel, ForgeItemPrefab.transform, false).transform;
        ground.name = ForgePrefab;
        // The forge is scaled uniformly to 0.6 m wide: a 2 m wide forge gives fit 0.3.
        float fit = GroundWidth / Mathf.Max(0.01f, forgeBounds.size.x);
        ground.localScale = Vector3.one * fit;
        // Moving by the negated, fitted centre puts the box centre on the item's origin: a centre
        // of (0, 0.8, 0) with fit 0.3 gives (0, −0.24, 0).
        ground.localPosition = -forgeBounds.center * fit;

        // Moving copies of its materials, as for the bench.
        foreach (MeshRenderer renderer in ground.GetComponentsInChildren<MeshRenderer>(true))
        {
            renderer.sharedMaterials = MovingMaterials(renderer.sharedMaterials);
        }

        foreach (Transform t in ground.GetComponentsInChildren<Transform>(true))
        {
            // Every part takes the item prefab's layer.
            t.gameObject.layer = ForgeItemPrefab.layer;
        }

        // The collider sits on the item root, centred at the origin where the model's box centre
        // was placed, with the same fitted size.
        BoxCollider collider = ForgeItemPrefab.AddComponent<BoxCollider>();
        collider.center = Vector3.zero;
        collider.size = forgeBounds.size * fit;

        ItemManager.Instance.AddItem(item);
    }

    // The forge model beside a placed bench, once per station whichever order the pieces land in.
    public static void AddForgeModel(Transform bench)
    {
        // A direct child named forgepack marks the model as present, so calling again adds
        // nothing; without a forge model it does nothing.
        if (!ForgeModel || bench.Find("forgepack"))
        {
            return;
        }

        GameObject model = UnityEngine.Object.Instantiate(ForgeModel, bench, false);
        model.name = "forgepack";
        model.transform.localScale = ForgeScale;
        model.transform.localRotation = Quaternion.identity;
        // Uses ForgeScale and ForgeOffset, in the bench's own units, so the model lands left of
        // the bench.
        model.transform.localPosition = ForgeOffset;
        foreach (Transform t in model.GetComponentsInChildren<Transform>(true))
        {
            t.gameObject.layer = bench.gameObject.layer;
        }
    }

    // The stonecutter model on the bench's right side, once per station whichever order the pieces land in.
    public static void AddCutterModel(Transform bench)
    {
        // A direct child named stonecutter marks the model as present, so calling again adds
        // nothing.
        if (!CutterModel || bench.Find("stonecutter"))
        {
            return;
        }

        GameObject model = UnityEngine.Object.Instantiate(CutterModel, bench, false);
        model.name = "stonecutter";
        // The stonecutter is scaled uniformly to 0.75 m wide.
        float fit = CutterWidth / Mathf.Max(0.01f, cutterBounds.size.x);
        model.transform.localScale = Vector3.one * fit;
        model.transform.localRotation = Quaternion.identity;
        Vector3 low = cutterBounds.min * fit;
        Vector3 center = cutterBounds.center * fit;
        // Its left edge goes CutterGap right of the bench's right edge, its bottom on the bench's
        // bottom, with depth centres aligned: bench max x 0.5 and a fitted min x of −0.3 give 0.5
        // + 0.1 + 0.3 = 0.9.
        model.transform.localPosition = new Vector3(ModelBounds.max.x + CutterGap - low.x, ModelBounds.min.y - low.y, ModelBounds.center.z - center.z);
        foreach (Transform t in model.GetComponentsInChildren<Transform>(true))
        {
            t.gameObject.layer = bench.gameObject.layer;
        }
    }

    /// <summary>
    /// Rebuilds a pack as an item drop from saved values; with no ObjectDB or no registered prefab
    /// it silently does nothing.
    /// </summary>
    public static void DropBackpack(Vector3 position, Quaternion rotation, int level, long crafterId, string crafterName, float durability, bool cutter, bool forge = false)
    {
        GameObject prefab = ObjectDB.instance ? ObjectDB.instance.GetItemPrefab(forge ? ForgeItemName : ItemName) : null;
        if (!prefab)
        {
            return;
        }

        // Starts from a clone of the prefab's item data, so the prefab itself is not changed.
        ItemDrop.ItemData item = prefab.GetComponent<ItemDrop>().m_itemData.Clone();
        item.m_dropPrefab = prefab;
        item.m_stack = 1;
        // Level is clamped to the pack's range before SetState, which reads m_quality for the
        // durability cap.
        item.m_quality = Mathf.Clamp(level, 1, MaxLevelOf(forge));
        item.m_crafterID = crafterId;
        item.m_crafterName = crafterName ?? "";
        item.m_worldLevel = (byte)Game.m_worldLevel;
        SetState(item, durability, cutter);
        ItemDrop.DropItem(item, 1, position, rotation);
    }

    /// <summary>
    /// Needs m_quality set first, because the durability cap depends on it. With a cap of 150,
    /// durability 500 becomes 150 and −5 becomes 0, which counts as broken.
    /// </summary>
    public static void SetState(ItemDrop.ItemData item, float durability, bool cutter)
    {
        bool forge = IsForge(item);
        item.m_durability = Mathf.Clamp(durability, 0f, MaxDurability(item.m_quality, forge));
        // A forge pack never keeps the stonecutter flag, whatever is passed.
        SetCutter(item, cutter && !forge);
        item.m_customData[SeenData] = "1";
    }

    // The tooltip lines of a pack: its level, what it is packed with, the movement cost, the build radius of a bench and the repair rule.
    public static readonly string[] Upgrades = new[] { "piece_workbench_ext1", "piece_workbench_ext2", "piece_workbench_ext3", "piece_workbench_ext4" };
    /// <summary>
    /// Six forge upgrades, one for each forge level above 1.
    /// </summary>
    public static readonly string[] ForgeUpgrades = new[] { "forge_ext1", "forge_ext2", "forge_ext3", "forge_ext4", "forge_ext5", "forge_ext6" };

    /// <summary>
    /// Lists the first level − 1 forge upgrades: level 3 lists forge_ext1 and forge_ext2, level 1
    /// none. An upgrade whose prefab is not found is skipped, and there is no radius line, unlike
    /// the bench tooltip.
    /// </summary>
    public static string ForgeTooltip(int level)
    {
        Localization loc = Localization.instance;
        List<string> packed = new List<string>();
        for (int i = 0; i < ForgeUpgrades.Length && i < level - 1; ++i)
        {
            Piece piece = PrefabManager.Instance.GetPrefab(ForgeUpgrades[i])?.GetComponent<Piece>();
            if (piece)
            {
                packed.Add(loc.Localize(piece.m_name));
            }
        }

        StringBuilder tooltip = new StringBuilder();
        tooltip.Append($"\n{loc.Localize("$shack_forgepack_level")}: <color=orange>{level}</color>");
        tooltip.Append("\n" + loc.Localize("$shack_benchpack_packed") + ": <color=orange>" +
            (packed.Count > 0 ? string.Join(", ", packed) : loc.Localize("$shack_benchpack_nothing")) + "</color>");
        // The movement line shows only when the forge slowdown setting is above zero.
        if (Settings.ForgeSlowPercent.Value > 0)
        {
            tooltip.Append($"\n{loc.Localize("$shack_benchpack_slow")}: <color=orange>-{Settings.ForgeSlowPercent.Value}%</color>");
        }

        if (Settings.RepairNeedsLevel.Value)
        {
            tooltip.Append($"\n{loc.Localize("$shack_forgepack_repair")}: <color=orange>{level}</color> " + loc.Localize("$shack_benchpack_orhigher"));
        }

        return tooltip.ToString();
    }

    /// <summary>
    /// Lists the first level − 1 bench upgrades, plus the stonecutter when the pack carries one and
    /// the game has it, so level 1 without one shows none yet.
    /// </summary>
    public static string Tooltip(int level, bool cutter)
    {
        Localization loc = Localization.instance;
        List<string> packed = new List<string>();
        for (int i = 0; i < Upgrades.Length && i < level - 1; ++i)
        {
            Piece piece = PrefabManager.Instance.GetPrefab(Upgrades[i])?.GetComponent<Piece>();
            if (piece)
            {
                packed.Add(loc.Localize(piece.m_name));
            }
        }

        if (cutter && StonecutterPiece)
        {
            packed.Add(loc.Localize(StonecutterPiece.m_name));
        }

        // Stations.Radius gives the build radius for this level, printed in whole metres.
        float radius = Stations.Radius(level);
        StringBuilder tooltip = new StringBuilder();
        tooltip.Append($"\n{loc.Localize("$shack_benchpack_level")}: <color=orange>{level}</color>");
        tooltip.Append("\n" + loc.Localize("$shack_benchpack_packed") + ": <color=orange>" +
            (packed.Count > 0 ? string.Join(", ", packed) : loc.Localize("$shack_benchpack_nothing")) + "</color>");
        if (Settings.SlowPercent.Value > 0)
        {
            tooltip.Append($"\n{loc.Localize("$shack_benchpack_slow")}: <color=orange>-{Settings.SlowPercent.Value}%</color>");
        }

        tooltip.Append($"\n{loc.Localize("$shack_benchpack_radius")}: <color=orange>{radius:0} m</color>");
        // The repair line shows only when repairs need a station of at least the pack's level.
        if (Settings.RepairNeedsLevel.Value)
        {
            tooltip.Append($"\n{loc.Localize("$shack_benchpack_repair")}: <color=orange>{level}</color> " + loc.Localize("$shack_benchpack_orhigher"));
        }

        return tooltip.ToString();
    }
}
