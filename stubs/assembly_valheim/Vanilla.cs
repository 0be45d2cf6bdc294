// Stand-in for the game Valheim (assembly_valheim, not the game): the vanilla content that the mod
// reads. Prefabs sit under an inactive root, as assets do; a mesh is its bounds, an icon a blank sprite.
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

internal static class Vanilla
{
    public static readonly Dictionary<string, string> Words = new Dictionary<string, string>
    {
        { "piece_workbench", "Workbench" }, { "piece_workbench_ext1", "Chopping block" }, { "piece_workbench_ext2", "Tanning rack" },
        { "piece_workbench_ext3", "Adze" }, { "piece_workbench_ext4", "Tool shelf" }, { "piece_stonecutter", "Stonecutter" },
        { "piece_forge", "Forge" }, { "piece_forge_ext1", "Forge cooler" }, { "piece_forge_ext2", "Forge toolrack" },
        { "piece_forge_ext3", "Smith's anvil" }, { "piece_forge_ext4", "Grinding wheel" }, { "piece_forge_ext5", "Smith's bellows" },
        { "piece_forge_ext6", "Forge hammer" }, { "item_beltstrength", "Megingjord" }, { "item_wood", "Wood" },
        { "item_stone", "Stone" }, { "item_deerhide", "Deer hide" }, { "item_flint", "Flint" }, { "item_leatherscraps", "Leather scraps" },
        { "item_coal", "Coal" }, { "item_copper", "Copper" }, { "item_bronze", "Bronze" }, { "item_iron", "Iron" },
        { "item_finewood", "Fine wood" }, { "item_weight", "Weight" }, { "item_quality", "Quality" }, { "item_durability", "Durability" },
        { "piece_woodwall", "Wood wall" }, { "piece_stonewall1x1", "Stone wall" }, { "KEY_Use", "E" }, { "KEY_AltPlace", "Shift" }, { "piece_use", "Use" }, { "hud_crafting", "Crafting" },
    };

    private static List<GameObject> prefabs;
    private static Transform root;
    private static readonly Material material = new Material(new Shader { name = "Custom/Piece" }) { name = "wood" };

    public static List<GameObject> Prefabs => prefabs ??= Build();

    private static List<GameObject> Build()
    {
        var root = new GameObject("_Vanilla") { activeSelf = false };
        Vanilla.root = root.transform;
        foreach (string n in new[] { "_ValueNoise", "_TriplanarLocalPos", "_RippleDistance" }) material.SetFloat(Shader.PropertyToID(n), 1f);
        var list = new List<GameObject>();
        var items = new Dictionary<string, ItemDrop>();
        foreach (string name in new[] { "Wood", "Stone", "DeerHide", "Flint", "LeatherScraps", "Coal", "Copper", "Bronze", "Iron", "FineWood", "BeltStrength" })
        {
            GameObject go = New(name, "item", new Vector3(0.5f, 0.3f, 0.5f));
            ItemDrop.ItemData.SharedData shared = (items[name] = go.AddComponent<ItemDrop>()).m_itemData.m_shared;
            shared.m_name = "$item_" + name.ToLowerInvariant();
            shared.m_icons = new[] { new Sprite { name = name } };
            if (name == "BeltStrength") (shared.m_itemType, shared.m_maxStackSize, shared.m_weight) = (ItemDrop.ItemData.ItemType.Utility, 1, 1f);
            else (shared.m_maxStackSize, shared.m_weight) = (50, name == "Wood" ? 2f : 1f);
            list.Add(go);
        }

        Piece Add(string name, string token, string cost, CraftingStation needs = null, Vector3? size = null)
        {
            GameObject go = New(name, "piece", size ?? new Vector3(2f, 1f, 1f));
            var piece = go.AddComponent<Piece>();
            piece.m_name = token;
            piece.m_description = token + "_description";
            piece.m_icon = new Sprite { name = name };
            piece.m_craftingStation = needs;
            piece.m_resources = cost.Split(',').Select(c => c.Split(':'))
                .Select(c => new Piece.Requirement { m_resItem = items[c[0]], m_amount = int.Parse(c[1]) }).ToArray();
            go.AddComponent<WearNTear>().m_new = go.transform.Find("new").gameObject;
            list.Add(go);
            return piece;
        }

        CraftingStation Station(string name, string token, string cost, float extraPerLevel)
        {
            // Every station built here crafts without a roof, unlike the game's workbench and
            // forge, which need one.
            var station = Add(name, token, cost).gameObject.AddComponent<CraftingStation>();
            (station.m_name, station.m_icon, station.m_rangeBuild, station.m_extraRangePerLevel) = (token, new Sprite { name = name }, 20f, extraPerLevel);
            (station.m_craftRequireRoof, station.m_showBasicRecipies, station.m_hasCraftTab) = (false, name == "piece_workbench", true);
            station.m_areaMarker = Child(station.transform, "AreaMarker", "Default");
            station.m_areaMarker.AddComponent<CircleProjector>().m_radius = 20f;
            GameObject area = Child(station.transform, "PlayerBase", "UI");
            area.AddComponent<EffectArea>();
            (station.m_effectAreaCollider = area.AddComponent<SphereCollider>()).enabled = false;
            return station;
        }

        void Extensions(CraftingStation station, string prefix, string token, params string[] costs)
        {
            for (int i = 0; i < costs.Length; i++)
            {
                var ext = Add($"{prefix}{i + 1}", $"{token}{i + 1}", costs[i], size: new Vector3(0.5f, 1f, 0.5f)).gameObject.AddComponent<StationExtension>();
                ext.m_craftingStation = station;
            }
        }

        CraftingStation workbench = Station("piece_workbench", "$piece_workbench", "Wood:10", 4f);
        Extensions(workbench, "piece_workbench_ext", "$piece_workbench_ext", "Wood:5,Flint:10", "Wood:10,Flint:10,LeatherScraps:10,DeerHide:2",
            "FineWood:10,Bronze:2", "FineWood:10,Iron:4");
        CraftingStation stonecutter = Station("piece_stonecutter", "$piece_stonecutter", "Wood:10,Iron:2", 0f);
        CraftingStation forge = Station("forge", "$piece_forge", "Stone:4,Coal:4,Wood:10,Copper:6", 4f);
        Extensions(forge, "forge_ext", "$piece_forge_ext", "FineWood:10,Copper:10", "Wood:15,Copper:5", "Wood:5,Bronze:5",
            "Wood:15,Bronze:2,Flint:10", "Wood:5,Bronze:5,DeerHide:5", "Wood:10,Iron:10");
        Add("wood_wall", "$piece_woodwall", "Wood:2", workbench, new Vector3(2f, 2f, 0.2f));
        Add("stone_wall_1x1", "$piece_stonewall1x1", "Stone:6", stonecutter, new Vector3(1f, 1f, 1f));

        // The player has only a straight chain of bones from Visual down to Spine2, which puts
        // Spine2 1.45 m up. The game's character has a full skeleton, so a lookup for any other
        // bone finds nothing here.
        GameObject player = New("Player", "character", null);
        player.AddComponent<ZSyncAnimation>();
        player.AddComponent<VisEquipment>();
        player.AddComponent<Player>();
        (player.AddComponent<CapsuleCollider>().center, player.GetComponent<CapsuleCollider>().radius) = (new Vector3(0, 0.9f, 0), 0.4f);
        Transform bone = player.transform;
        foreach (string name in new[] { "Visual", "Armature", "Hips", "Spine", "Spine1", "Spine2" })
        {
            bone = Child(bone, name, "character").transform;
            bone.localPosition = new Vector3(0, name == "Hips" ? 1f : name.StartsWith("Spine") ? 0.15f : 0f, 0);
        }
        list.Add(player);
        return list;
    }

    // A prefab with a ZNetView, and (given a size) a model "new" and a box "collider" of that size standing on the ground.
    private static GameObject New(string name, string layer, Vector3? size)
    {
        GameObject go = Child(root, name, layer);
        go.AddComponent<ZNetView>();
        if (size is not Vector3 s) return go;
        GameObject model = Child(go.transform, "new", layer);
        model.AddComponent<MeshFilter>().sharedMesh = new Mesh { name = name, bounds = new Bounds(new Vector3(0, s.y / 2, 0), s) };
        model.AddComponent<MeshRenderer>().sharedMaterials = new[] { material };
        var box = Child(go.transform, "collider", layer).AddComponent<BoxCollider>();
        (box.center, box.size) = (new Vector3(0, s.y / 2, 0), s);
        return go;
    }

    private static GameObject Child(Transform parent, string name, string layer)
    {
        var go = new GameObject(name) { layer = LayerMask.NameToLayer(layer) };
        go.transform.SetParent(parent, false);
        return go;
    }
}
