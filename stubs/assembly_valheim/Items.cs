// Stand-in for the game Valheim (assembly_valheim, not the game): items, inventory, recipes, pieces
// and crafting stations, doing the game's own steps that the mod passes through.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public interface Hoverable
{
    string GetHoverText();
    string GetHoverName();
}

public interface Interactable
{
    bool Interact(Humanoid user, bool hold, bool alt);
}

public class ItemDrop : MonoBehaviour, Hoverable
{
    public static readonly List<ItemDrop> s_instances = new List<ItemDrop>();
    public ItemData m_itemData = new ItemData();

    private void Awake()
    {
        s_instances.Add(this);
        m_itemData.m_dropPrefab = ObjectDB.instance ? ObjectDB.instance.GetItemPrefab(name.Replace("(Clone)", "")) : null;
    }

    private void OnDestroy() => s_instances.Remove(this);

    public string GetHoverText() => Localization.instance.Localize(GetHoverName() + "\n[$KEY_Use] $inventory_pickup");
    public string GetHoverName() => m_itemData.m_shared.m_name + (m_itemData.m_stack > 1 ? " x" + m_itemData.m_stack : "");

    public static ItemDrop DropItem(ItemData item, int amount, Vector3 position, Quaternion rotation)
    {
        ItemDrop drop = Instantiate(item.m_dropPrefab, position, rotation).GetComponent<ItemDrop>();
        drop.m_itemData = item.Clone();
        if (amount > 0) drop.m_itemData.m_stack = amount;
        drop.m_itemData.m_equipped = false;
        return drop;
    }

    [Serializable]
    public class ItemData
    {
        public enum ItemType { None, Material, Consumable, Misc = 16, Utility = 18, Tool = 19 }

        public int m_stack = 1;
        public float m_durability = 100f;
        public int m_quality = 1;
        public int m_variant;
        public long m_crafterID;
        public string m_crafterName = "";
        public int m_worldLevel;
        public bool m_equipped;
        public Vector2i m_gridPos;
        public Dictionary<string, string> m_customData = new Dictionary<string, string>();
        public SharedData m_shared = new SharedData();
        [NonSerialized] public GameObject m_dropPrefab;

        public ItemData Clone()
        {
            var copy = (ItemData)MemberwiseClone();
            copy.m_customData = new Dictionary<string, string>(m_customData);
            return copy;
        }

        public float GetNonStackedWeight() =>
            m_shared.m_weight * (1f + Mathf.Max(0, m_quality - 1) * m_shared.m_scaleWeightByQuality);

        public float GetWeight(int stackOverride = -1) => GetNonStackedWeight() * (stackOverride >= 0 ? stackOverride : m_stack);
        public float GetMaxDurability() => GetMaxDurability(m_quality);
        public float GetMaxDurability(int quality) => m_shared.m_maxDurability + Mathf.Max(0, quality - 1) * m_shared.m_durabilityPerLevel;
        public bool IsEquipable() => m_shared.m_itemType == ItemType.Utility || m_shared.m_itemType == ItemType.Tool;
        public Sprite GetIcon() => m_shared.m_icons.Length > 0 ? m_shared.m_icons[Mathf.Clamp(m_variant, 0, m_shared.m_icons.Length - 1)] : null;

        public static string GetTooltip(ItemData item, int qualityLevel, bool crafting, float worldLevel, int stackOverride = -1, bool showRecipe = false)
        {
            string text = item.m_shared.m_description + $"\n$item_weight: <color=orange>{item.GetWeight(stackOverride):0.0}</color>";
            if (item.m_shared.m_maxQuality > 1) text += $"\n$item_quality: <color=orange>{qualityLevel}</color>";
            if (item.m_shared.m_useDurability)
                text += $"\n$item_durability: <color=orange>{item.m_durability:0}/{item.GetMaxDurability(qualityLevel):0}</color>";
            if (item.m_shared.m_movementModifier != 0)
                text += $"\n$item_movement_modifier: <color=orange>{item.m_shared.m_movementModifier * 100:+0;-0}%</color>";
            return text;
        }

        [Serializable]
        public class SharedData
        {
            public string m_name = "", m_description = "", m_setName = "";
            public ItemType m_itemType = ItemType.Material;
            public Sprite[] m_icons = Array.Empty<Sprite>();
            public int m_maxStackSize = 1, m_maxQuality = 1, m_setSize, m_value;
            public float m_weight = 1f, m_maxDurability = 100f, m_durabilityPerLevel = 50f, m_durabilityDrain = 1f;
            public float m_movementModifier, m_scaleWeightByQuality, m_equipDuration = 1f;
            public bool m_useDurability, m_canBeReparied = true, m_destroyBroken = true, m_teleportable = true;
            public StatusEffect m_equipStatusEffect, m_setStatusEffect;
        }
    }
}

public class Inventory
{
    private readonly List<ItemDrop.ItemData> m_inventory = new List<ItemDrop.ItemData>();
    private readonly int m_width, m_height;
    private float m_totalWeight;

    public Inventory(string name, int w, int h)
    {
        m_width = w;
        m_height = h;
    }

    public List<ItemDrop.ItemData> GetAllItems() => m_inventory;
    public bool ContainsItem(ItemDrop.ItemData item) => m_inventory.Contains(item);
    public float GetTotalWeight() => m_totalWeight;
    public int CountItems(string name) => m_inventory.Where(i => i.m_shared.m_name == name).Sum(i => i.m_stack);

    private Vector2i? EmptySlot()
    {
        for (int y = 0; y < m_height; y++)
            for (int x = 0; x < m_width; x++)
                if (!m_inventory.Any(i => i.m_gridPos.x == x && i.m_gridPos.y == y)) return new Vector2i(x, y);
        return null;
    }

    // Room left for this many of an item: free space in its stacks, then empty slots.
    private int Room(ItemDrop.ItemData item) =>
        m_inventory.Where(i => i.m_shared.m_name == item.m_shared.m_name && i.m_quality == item.m_quality)
            .Sum(i => Math.Max(0, i.m_shared.m_maxStackSize - i.m_stack))
        + (m_width * m_height - m_inventory.Count) * item.m_shared.m_maxStackSize;

    public bool CanAddItem(GameObject prefab, int stack = -1)
    {
        ItemDrop.ItemData item = prefab.GetComponent<ItemDrop>().m_itemData;
        return Room(item) >= (stack < 0 ? item.m_stack : stack);
    }

    // As many as fit: onto its stacks first, then into empty slots.
    public bool AddItem(ItemDrop.ItemData item)
    {
        bool all = Room(item) >= item.m_stack;
        foreach (ItemDrop.ItemData stack in m_inventory.Where(i => i != item && i.m_shared.m_name == item.m_shared.m_name && i.m_quality == item.m_quality))
        {
            int moved = Math.Min(item.m_stack, stack.m_shared.m_maxStackSize - stack.m_stack);
            if (moved <= 0) continue;
            stack.m_stack += moved;
            item.m_stack -= moved;
        }
        while (item.m_stack > item.m_shared.m_maxStackSize && EmptySlot() is Vector2i slot)
        {
            ItemDrop.ItemData part = item.Clone();
            part.m_stack = item.m_shared.m_maxStackSize;
            part.m_gridPos = slot;
            m_inventory.Add(part);
            item.m_stack -= part.m_stack;
        }
        if (item.m_stack > 0 && EmptySlot() is Vector2i last)
        {
            item.m_gridPos = last;
            m_inventory.Add(item);
        }
        UpdateTotalWeight();
        return all;
    }

    public ItemDrop.ItemData AddItem(string name, int stack, int quality, int variant, long crafterID, string crafterName,
        Vector2i position = default, bool pickedUp = false, bool ignoreTime = false, bool modifyStack = true)
    {
        GameObject prefab = ObjectDB.instance.GetItemPrefab(name);
        if (!prefab) return null;
        ItemDrop.ItemData item = prefab.GetComponent<ItemDrop>().m_itemData.Clone();
        item.m_dropPrefab = prefab;
        item.m_stack = stack;
        item.m_quality = quality;
        item.m_variant = variant;
        item.m_crafterID = crafterID;
        item.m_crafterName = crafterName;
        item.m_worldLevel = Game.m_worldLevel;
        item.m_durability = item.GetMaxDurability();
        if (!CanAddItem(prefab, stack)) return null;
        AddItem(item);
        return item;
    }

    public bool RemoveItem(ItemDrop.ItemData item)
    {
        bool removed = m_inventory.Remove(item);
        UpdateTotalWeight();
        return removed;
    }

    public void RemoveItem(string name, int amount, int itemQuality = -1)
    {
        foreach (ItemDrop.ItemData item in m_inventory.Where(i => i.m_shared.m_name == name && (itemQuality < 0 || i.m_quality == itemQuality)).ToList())
        {
            int taken = Math.Min(amount, item.m_stack);
            item.m_stack -= taken;
            amount -= taken;
            if (item.m_stack <= 0) m_inventory.Remove(item);
            if (amount <= 0) break;
        }
        UpdateTotalWeight();
    }

    public void GetWornItems(List<ItemDrop.ItemData> worn) =>
        worn.AddRange(m_inventory.Where(i => i.m_shared.m_useDurability && i.m_durability < i.GetMaxDurability()));

    private void UpdateTotalWeight() => m_totalWeight = m_inventory.Sum(i => i.GetWeight());
}

public class ObjectDB : MonoBehaviour
{
    public static ObjectDB instance;
    public List<GameObject> m_items = new List<GameObject>();
    public List<Recipe> m_recipes = new List<Recipe>();

    private void Awake()
    {
        instance = this;
        m_items.AddRange(Vanilla.Prefabs.Where(p => p.GetComponent<ItemDrop>()));
    }

    public GameObject GetItemPrefab(string name) => m_items.FirstOrDefault(i => i && i.name == name);

    public Recipe GetRecipe(ItemDrop.ItemData item) =>
        m_recipes.FirstOrDefault(r => r && r.m_item && r.m_item.m_itemData.m_shared.m_name == item.m_shared.m_name);
}

public class Recipe : UnityEngine.Object
{
    public ItemDrop m_item;
    public int m_amount = 1;
    public bool m_enabled = true;
    public CraftingStation m_craftingStation, m_repairStation;
    public int m_minStationLevel = 1;
    public Piece.Requirement[] m_resources = Array.Empty<Piece.Requirement>();

    public int GetRequiredStationLevel(int quality) => Mathf.Max(1, m_minStationLevel) + quality - 1;
}

public class Piece : MonoBehaviour
{
    public static readonly List<Piece> s_allPieces = new List<Piece>();
    public string m_name = "", m_description = "";
    public Sprite m_icon;
    public Requirement[] m_resources = Array.Empty<Requirement>();
    public CraftingStation m_craftingStation;
    public EffectList m_placeEffect = new EffectList();
    [NonSerialized] public bool m_invalidPlacement;

    [Serializable]
    public class Requirement
    {
        public ItemDrop m_resItem;
        public int m_amount = 1, m_amountPerLevel = 1;
        public bool m_recover = true;

        public int GetAmount(int qualityLevel) => qualityLevel <= 1 ? m_amount : (qualityLevel - 1) * m_amountPerLevel;
    }

    private void Awake() => s_allPieces.Add(this);
    private void OnDestroy() => s_allPieces.Remove(this);

    public void SetCreator(long uid) => GetComponent<ZNetView>().GetZDO()?.Set("creator", uid);
    public long GetCreator() => GetComponent<ZNetView>()?.GetZDO()?.GetLong("creator") ?? 0L;
    public void SetInvalidPlacementHeightlight(bool enabled) => m_invalidPlacement = enabled;

    // What the piece cost comes back where it stood.
    public void DropResources()
    {
        foreach (Requirement r in m_resources.Where(r => r.m_resItem && r.m_recover))
            ItemDrop.DropItem(r.m_resItem.m_itemData, r.m_amount, transform.position + Vector3.up * 0.5f, Quaternion.identity);
    }
}

public class WearNTear : MonoBehaviour
{
    public GameObject m_new, m_worn, m_broken, m_wet;
    public MeshRenderer m_snow, m_snowWorn, m_snowBroken;

    public void Remove()
    {
        GetComponent<Piece>().DropResources();
        ZNetScene.instance.Destroy(gameObject);
    }
}

public class StationExtension : MonoBehaviour
{
    public static readonly List<StationExtension> m_allExtensions = new List<StationExtension>();
    public CraftingStation m_craftingStation;
    public float m_maxStationDistance = 5f;

    private void Awake()
    {
        if (GetComponent<ZNetView>().IsValid()) m_allExtensions.Add(this);
    }

    private void OnDestroy() => m_allExtensions.Remove(this);
}

public class CraftingStation : MonoBehaviour, Hoverable, Interactable
{
    public static readonly List<CraftingStation> m_allStations = new List<CraftingStation>();
    public string m_name = "";
    public Sprite m_icon;
    public float m_discoverRange = 4f, m_rangeBuild = 10f, m_extraRangePerLevel, m_useDistance = 2f;
    public bool m_craftRequireRoof = true, m_craftRequireFire, m_showBasicRecipies, m_hasCraftTab, m_canRepair = true, m_upgrader;
    public Transform m_roofCheckPoint, m_connectionPoint;
    public int m_useAnimation;
    public Skills.SkillType m_craftingSkill = Skills.SkillType.Crafting;
    public GameObject m_areaMarker;
    public Collider m_effectAreaCollider;
    public EffectList m_craftItemEffects = new EffectList(), m_craftItemDoneEffects = new EffectList(),
        m_repairItemDoneEffects = new EffectList(), m_craftItemDoneFailEffects = new EffectList();
    private CircleProjector m_areaMarkerCircle;
    private List<StationExtension> m_attachedExtensions = new List<StationExtension>();
    private float m_buildRange;

    private void Awake()
    {
        m_areaMarkerCircle = m_areaMarker ? m_areaMarker.GetComponent<CircleProjector>() : null;
        ZNetView nview = GetComponentInParent<ZNetView>();
        if (!nview || nview.IsValid()) m_allStations.Add(this);
    }

    private void OnDestroy() => m_allStations.Remove(this);

    // The extensions within reach, one of each kind; they set the level and the build range.
    public List<StationExtension> GetExtensions()
    {
        m_attachedExtensions.Clear();
        foreach (StationExtension e in StationExtension.m_allExtensions)
            if (e && e.m_craftingStation && e.m_craftingStation.m_name == m_name
                && Vector3.Distance(e.transform.position, transform.position) < e.m_maxStationDistance
                && !m_attachedExtensions.Any(a => a.name == e.name))
                m_attachedExtensions.Add(e);
        m_buildRange = m_rangeBuild + m_attachedExtensions.Count * m_extraRangePerLevel;
        if (m_areaMarkerCircle) m_areaMarkerCircle.m_radius = m_buildRange;
        return m_attachedExtensions;
    }

    public int GetLevel() => 1 + GetExtensions().Count;

    public float GetStationBuildRange()
    {
        GetExtensions();
        return m_buildRange;
    }

    public static CraftingStation HaveBuildStationInRange(string name, Vector3 point) =>
        m_allStations.FirstOrDefault(s => s && s.m_name == name && Vector3.Distance(s.transform.position, point) < s.GetStationBuildRange());

    public bool InUseDistance(Humanoid human) => Vector3.Distance(human.transform.position, transform.position) < m_useDistance;

    public bool CheckUsable(Player player, bool showMessage)
    {
        Vector3 from = (m_roofCheckPoint ? m_roofCheckPoint : transform).position + Vector3.up * 2f;
        // Only the roof is tested in this stub, and m_craftRequireFire is never read, so a station
        // that needs a fire counts as usable without one; the game also turns such a station away
        // when no fire is burning.
        if (m_craftRequireRoof && !Physics.Raycast(from, Vector3.up, out _, 30f, LayerMask.GetMask("piece", "Default", "static_solid")))
        {
            if (showMessage) player.Message(MessageHud.MessageType.Center, "$msg_stationneedroof");
            return false;
        }
        return true;
    }

    public string GetHoverName() => m_name;

    public string GetHoverText() => Localization.instance.Localize(m_name + "\n[<color=yellow><b>$KEY_Use</b></color>] $piece_use");

    public bool Interact(Humanoid user, bool repeat, bool alt)
    {
        if (repeat || user != Player.m_localPlayer || !InUseDistance(user)) return false;
        Player player = (Player)user;
        if (CheckUsable(player, true))
        {
            player.SetCraftingStation(this);
            InventoryGui.instance.Show(null);
        }
        return false;
    }
}
