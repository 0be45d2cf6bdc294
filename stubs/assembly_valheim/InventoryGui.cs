// Stand-in for the game Valheim (assembly_valheim, not the game): the inventory's crafting panel at
// the station in use, doing the game's crafting, upgrading and repairing steps.
using System.Collections.Generic;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class InventoryGui : MonoBehaviour
{
    public static InventoryGui instance;
    public TMP_Text m_craftingStationName;
    public Image m_craftingStationIcon;
    /// <summary>What the panel lists: a recipe, and the item it upgrades (null: a new one).</summary>
    public List<KeyValuePair<Recipe, ItemDrop.ItemData>> m_availableRecipes = new List<KeyValuePair<Recipe, ItemDrop.ItemData>>();
    public KeyValuePair<Recipe, ItemDrop.ItemData> m_selectedRecipe;
    private Recipe m_craftRecipe;
    private ItemDrop.ItemData m_craftUpgradeItem;
    private bool m_visible;

    private void Awake()
    {
        instance = this;
        Transform header = new GameObject("CraftingHeader", typeof(RectTransform)).transform;
        header.SetParent(transform, false);
        m_craftingStationName = new GameObject("StationName", typeof(TMP_Text)).GetComponent<TMP_Text>();
        m_craftingStationName.transform.SetParent(header, false);
        m_craftingStationIcon = new GameObject("StationIcon", typeof(RectTransform), typeof(Image)).GetComponent<Image>();
        m_craftingStationIcon.transform.SetParent(header, false);
    }

    public static bool IsVisible() => instance && instance.m_visible;

    public void Show(Container container, int activeGroup = 1)
    {
        // The container and activeGroup are ignored: only the crafting panel opens, while the game
        // also shows the given container's contents.
        m_visible = true;
        UpdateCraftingPanel();
    }

    public void Hide() => m_visible = false;

    private void Update()
    {
        if (m_visible && Player.m_localPlayer) UpdateRecipe(Player.m_localPlayer, Time.deltaTime);
    }

    // The station in use offers its recipes up to its level: new items, and upgrades of those in the inventory.
    private void UpdateCraftingPanel(bool focusView = false)
    {
        Player player = Player.m_localPlayer;
        CraftingStation station = player.GetCurrentCraftingStation();
        int level = station ? station.GetLevel() : 1;
        m_availableRecipes.Clear();
        foreach (Recipe recipe in ObjectDB.instance.m_recipes.Where(r => r && r.m_enabled && r.m_item
            && (station ? r.m_craftingStation && r.m_craftingStation.m_name == station.m_name : !r.m_craftingStation)))
        {
            if (level >= recipe.GetRequiredStationLevel(1)) m_availableRecipes.Add(new KeyValuePair<Recipe, ItemDrop.ItemData>(recipe, null));
            foreach (ItemDrop.ItemData item in player.GetInventory().GetAllItems().Where(i => i.m_shared.m_name == recipe.m_item.m_itemData.m_shared.m_name
                && i.m_quality < i.m_shared.m_maxQuality && level >= recipe.GetRequiredStationLevel(i.m_quality + 1)))
                m_availableRecipes.Add(new KeyValuePair<Recipe, ItemDrop.ItemData>(recipe, item));
        }
    }

    public void UpdateRecipe(Player player, float dt)
    {
        CraftingStation station = player.GetCurrentCraftingStation();
        m_craftingStationName.text = Localization.instance.Localize(station ? station.m_name : "$hud_crafting");
        m_craftingStationIcon.gameObject.SetActive(station);
        if (station) m_craftingStationIcon.sprite = station.m_icon;
    }

    public void OnCraftPressed()
    {
        if (!m_selectedRecipe.Key) return;
        m_craftRecipe = m_selectedRecipe.Key;
        m_craftUpgradeItem = m_selectedRecipe.Value;
        // Crafts at once; the game first runs a craft timer with the player's crafting animation
        // before calling DoCrafting.
        DoCrafting(Player.m_localPlayer);
        m_craftRecipe = null;
        m_craftUpgradeItem = null;
        UpdateCraftingPanel();
    }

    public void DoCrafting(Player player)
    {
        int quality = m_craftUpgradeItem != null ? m_craftUpgradeItem.m_quality + 1 : 1;
        if (!m_craftRecipe || quality > m_craftRecipe.m_item.m_itemData.m_shared.m_maxQuality) return;
        Inventory inventory = player.GetInventory();
        if (!player.NoCostCheat() && !player.HaveRequirements(m_craftRecipe, false, quality))
        {
            player.Message(MessageHud.MessageType.Center, "$msg_missingrequirement");
            return;
        }
        if (m_craftUpgradeItem != null ? !inventory.ContainsItem(m_craftUpgradeItem)
            : !inventory.CanAddItem(m_craftRecipe.m_item.gameObject, m_craftRecipe.m_amount))
        {
            player.Message(MessageHud.MessageType.Center, "$inventory_full");
            return;
        }
        if (m_craftUpgradeItem != null)
        {
            player.UnequipItem(m_craftUpgradeItem);
            inventory.RemoveItem(m_craftUpgradeItem);
        }
        ItemDrop.ItemData made = inventory.AddItem(m_craftRecipe.m_item.gameObject.name, m_craftRecipe.m_amount, quality,
            0, player.GetPlayerID(), player.GetPlayerName());
        if (!player.NoCostCheat()) player.ConsumeResources(m_craftRecipe.m_resources, quality);
        player.GetCurrentCraftingStation()?.m_craftItemDoneEffects.Create(player.transform.position, Quaternion.identity);
        player.Message(MessageHud.MessageType.TopLeft, "$msg_crafted " + made?.m_shared.m_name, made?.m_stack ?? 0);
    }

    public void RepairOneItem()
    {
        Player player = Player.m_localPlayer;
        CraftingStation station = player.GetCurrentCraftingStation();
        if (station ? !station.CheckUsable(player, false) : !player.NoCostCheat()) return;
        var worn = new List<ItemDrop.ItemData>();
        player.GetInventory().GetWornItems(worn);
        foreach (ItemDrop.ItemData item in worn.Where(CanRepair))
        {
            item.m_durability = item.GetMaxDurability();
            station?.m_repairItemDoneEffects.Create(player.transform.position, Quaternion.identity);
            player.Message(MessageHud.MessageType.Center, "$msg_repaired " + item.m_shared.m_name);
            return;
        }
        player.Message(MessageHud.MessageType.Center, "$msg_nothingtorepair");
    }

    public bool CanRepair(ItemDrop.ItemData item)
    {
        Player player = Player.m_localPlayer;
        if (!item.m_shared.m_canBeReparied) return false;
        if (player.NoCostCheat()) return true;
        CraftingStation station = player.GetCurrentCraftingStation();
        Recipe recipe = ObjectDB.instance.GetRecipe(item);
        return station && recipe && station.GetLevel() >= recipe.m_minStationLevel
            && ((recipe.m_craftingStation && recipe.m_craftingStation.m_name == station.m_name)
                || (recipe.m_repairStation && recipe.m_repairStation.m_name == station.m_name));
    }
}
