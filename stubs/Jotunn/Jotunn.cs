// Stand-in for Jotunn (not JotunnLib): the mod's custom items and recipes, prefab clones, words and the
// two moments it raises, "vanilla prefabs available" and "items registered", which the host reaches.
using System;
using System.Collections.Generic;
using System.Linq;
using Jotunn.Configs;
using Jotunn.Entities;
using UnityEngine;

namespace Jotunn
{
    public static class Main
    {
        public const string ModGuid = "com.jotunn.jotunn";
    }
}

namespace Jotunn.Utils
{
    public enum CompatibilityLevel { NotEnforced, VersionCheckOnly, EveryoneMustHaveMod }
    public enum VersionStrictness { None, Major, Minor, Patch }
    public enum AdminOnlyStrictness { IfOnServer, Always }

    [AttributeUsage(AttributeTargets.Class)]
    public class NetworkCompatibilityAttribute : Attribute
    {
        /// <summary>
        /// Both arguments are dropped in this stub, while Jotunn keeps them on the attribute and
        /// uses them to check versions when a client connects.
        /// </summary>
        public NetworkCompatibilityAttribute(CompatibilityLevel enforceMod, VersionStrictness enforceVersion) { }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public class SynchronizationModeAttribute : Attribute
    {
        public SynchronizationModeAttribute(AdminOnlyStrictness strictness) { }
    }
}

namespace Jotunn.Configs
{
    public class ConfigurationManagerAttributes
    {
        public bool? Browsable;
        public int? Order;
        public bool IsAdminOnly;
    }

    public static class CraftingStations
    {
        public const string Workbench = "piece_workbench";
        public const string Forge = "forge";
    }

    public class RequirementConfig
    {
        public string Item;
        public int Amount, AmountPerLevel;
        public bool Recover;

        public RequirementConfig(string item, int amount, int amountPerLevel = 0, bool recover = false) =>
            (Item, Amount, AmountPerLevel, Recover) = (item, amount, amountPerLevel, recover);
    }

    public class ItemConfig
    {
        public string Name, Description, CraftingStation;
        public int MinStationLevel = 1;
        public float Weight = -1f;
        public Sprite Icon;
        public RequirementConfig[] Requirements = Array.Empty<RequirementConfig>();
    }
}

namespace Jotunn.Entities
{
    public class CustomItem
    {
        public GameObject ItemPrefab { get; }
        public ItemDrop ItemDrop { get; }
        public ItemConfig Config { get; }

        // A clone of the base item under the new name, with the config's name, description, weight and icon.
        public CustomItem(string name, string basePrefabName, ItemConfig itemConfig)
        {
            Config = itemConfig;
            ItemPrefab = Managers.PrefabManager.Instance.CreateClonedPrefab(name, Managers.PrefabManager.Instance.GetPrefab(basePrefabName));
            ItemDrop = ItemPrefab.GetComponent<ItemDrop>();
            ItemDrop.ItemData.SharedData shared = ItemDrop.m_itemData.m_shared;
            shared.m_name = itemConfig.Name ?? shared.m_name;
            shared.m_description = itemConfig.Description ?? shared.m_description;
            if (itemConfig.Weight >= 0f) shared.m_weight = itemConfig.Weight;
            if (itemConfig.Icon) shared.m_icons = new[] { itemConfig.Icon };
        }

        // Its recipe at the named station, the requirements found by item name.
        internal Recipe MakeRecipe() => new Recipe
        {
            name = "Recipe_" + ItemPrefab.name,
            m_item = ItemDrop,
            m_craftingStation = Managers.PrefabManager.Instance.GetPrefab(Config.CraftingStation ?? "")?.GetComponent<CraftingStation>(),
            m_minStationLevel = Config.MinStationLevel,
            m_resources = Config.Requirements.Select(r => new Piece.Requirement
            {
                m_resItem = ObjectDB.instance.GetItemPrefab(r.Item)?.GetComponent<ItemDrop>(),
                m_amount = r.Amount, m_amountPerLevel = r.AmountPerLevel, m_recover = r.Recover,
            }).ToArray(),
        };
    }

    public class CustomLocalization
    {
        /// <summary>
        /// The language argument is ignored, and every word goes straight into the game's single
        /// Localization. Jotunn instead keeps the words per language and applies those of the
        /// player's language.
        /// </summary>
        public void AddTranslation(ref string language, Dictionary<string, string> tokenValues)
        {
            foreach (var word in tokenValues) Localization.instance.AddWord(word.Key, word.Value);
        }
    }
}

namespace Jotunn.Managers
{
    public class PrefabManager
    {
        public static PrefabManager Instance { get; } = new PrefabManager();
        public static event Action OnVanillaPrefabsAvailable;
        private readonly List<GameObject> prefabs = new List<GameObject>();
        private readonly GameObject container = new GameObject("_JotunnPrefabs") { activeSelf = false };

        /// <summary>The host raises it once the game's prefabs are there.</summary>
        public void RaiseVanillaPrefabsAvailable() => OnVanillaPrefabsAvailable?.Invoke();

        public GameObject GetPrefab(string name) => prefabs.FirstOrDefault(p => p && p.name == name)
            ?? (ZNetScene.instance ? ZNetScene.instance.GetPrefab(name) : null)
            ?? (ObjectDB.instance ? ObjectDB.instance.GetItemPrefab(name) : null);

        // Kept under an inactive holder, so the clone never wakes up.
        public GameObject CreateClonedPrefab(string name, GameObject baseObj)
        {
            GameObject clone = UnityEngine.Object.Instantiate(baseObj, container.transform, false);
            clone.name = name;
            return clone;
        }

        public void AddPrefab(GameObject prefab)
        {
            prefabs.Add(prefab);
            if (ZNetScene.instance) ZNetScene.instance.m_prefabs.Add(prefab);
        }
    }

    public class ItemManager
    {
        public static ItemManager Instance { get; } = new ItemManager();
        public static event Action OnItemsRegistered;
        private readonly List<CustomItem> items = new List<CustomItem>();

        public bool AddItem(CustomItem item)
        {
            // This stub accepts every item, even a duplicate, and always returns true. Jotunn's
            // AddItem returns false for an item it cannot register or already holds.
            items.Add(item);
            return true;
        }

        /// <summary>The host calls it where the game fills ObjectDB: the items and their recipes go in.</summary>
        public void RegisterItems()
        {
            foreach (CustomItem item in items)
            {
                ObjectDB.instance.m_items.Add(item.ItemPrefab);
                PrefabManager.Instance.AddPrefab(item.ItemPrefab);
                ObjectDB.instance.m_recipes.Add(item.MakeRecipe());
            }
            OnItemsRegistered?.Invoke();
        }
    }

    public class LocalizationManager
    {
        public static LocalizationManager Instance { get; } = new LocalizationManager();
        private readonly CustomLocalization localization = new CustomLocalization();
        public CustomLocalization GetLocalization() => localization;
    }

    public class SynchronizationManager
    {
        public static SynchronizationManager Instance { get; } = new SynchronizationManager();
        /// <summary>Whether the local player is an admin on this server; the host sets it.</summary>
        public bool PlayerIsAdmin { get; set; }
    }
}
