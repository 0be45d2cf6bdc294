// Stand-in for the game Valheim (assembly_valheim, not the game): the player, the utility slot and
// what it shows, and the player's own steps: aiming, using, building, removing, crafting costs.
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public class Character : MonoBehaviour
{
    public float m_walkSpeed = 1.6f, m_runSpeed = 7f, m_swimSpeed = 2f, m_health = 100f;
    protected ZNetView m_nview;
    protected ZSyncAnimation m_zanim;

    protected virtual void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_zanim = GetComponent<ZSyncAnimation>();
    }

    public bool IsDead() => m_health <= 0f;
    public ZDOID GetZDOID() => m_nview.IsValid() ? m_nview.GetZDO().m_uid : default;
    public virtual void Message(MessageHud.MessageType type, string msg, int amount = 0, Sprite icon = null) { }

    // One equipment modifier for walking, running and swimming.
    public virtual float GetEquipmentMovementModifier() => 0f;
    public float GetWalkSpeed() => m_walkSpeed * (1f + GetEquipmentMovementModifier());
    public float GetRunSpeed() => m_runSpeed * (1f + GetEquipmentMovementModifier());
    public float GetSwimSpeed() => m_swimSpeed * (1f + GetEquipmentMovementModifier());
}

public class Humanoid : Character
{
    protected Inventory m_inventory = new Inventory("Inventory", 8, 4);
    protected ItemDrop.ItemData m_utilityItem;
    protected VisEquipment m_visEquipment;

    protected override void Awake()
    {
        base.Awake();
        m_visEquipment = GetComponent<VisEquipment>();
    }

    public Inventory GetInventory() => m_inventory;
    public bool IsItemEquiped(ItemDrop.ItemData item) => item != null && item == m_utilityItem;

    // The stand-in has one equipment slot, the utility slot, and no hand items to hide.
    public void HideHandItems() { }

    public bool EquipItem(ItemDrop.ItemData item, bool triggerEquipEffects = true)
    {
        if (!item.IsEquipable() || !m_inventory.ContainsItem(item)) return false;
        if (m_utilityItem != null) UnequipItem(m_utilityItem, false);
        m_utilityItem = item;
        item.m_equipped = true;
        SetupVisEquipment();
        return true;
    }

    public void UnequipItem(ItemDrop.ItemData item, bool triggerEquipEffects = true)
    {
        if (item == null || item != m_utilityItem) return;
        m_utilityItem = null;
        item.m_equipped = false;
        SetupVisEquipment();
    }

    private void SetupVisEquipment() =>
        m_visEquipment?.SetUtilityItem(m_utilityItem?.m_dropPrefab ? m_utilityItem.m_dropPrefab.name : "");

    public void UseItem(Inventory inventory, ItemDrop.ItemData item, bool fromInventoryGui)
    {
        if (!(inventory ?? m_inventory).ContainsItem(item) || !item.IsEquipable()) return;
        if (IsItemEquiped(item)) UnequipItem(item);
        else EquipItem(item);
    }

    public bool DropItem(Inventory inventory, ItemDrop.ItemData item, int amount)
    {
        if (!inventory.ContainsItem(item)) return false;
        UnequipItem(item, false);
        // The whole stack is removed whatever amount says; the game removes only amount when it is
        // smaller than the stack.
        inventory.RemoveItem(item);
        ItemDrop.DropItem(item, amount, transform.position + transform.forward + Vector3.up, transform.rotation);
        return true;
    }
}

public class Player : Humanoid
{
    public static Player m_localPlayer;
    private static readonly List<Player> s_players = new List<Player>();
    private static long s_lastID = 100000;

    public class MinorActionData
    {
        public float m_duration;
        public string m_progressText = "";
    }

    public string m_playerName = "";
    public bool m_noPlacementCost;
    public float m_maxPlaceDistance = 40f;
    /// <summary>Where the player looks, from the eyes.</summary>
    public Vector3 m_lookDir = Vector3.forward;
    public EffectList m_equipStartEffects = new EffectList();
    private long m_playerID;
    private CraftingStation m_currentStation;
    private bool m_attack;

    protected override void Awake()
    {
        base.Awake();
        m_playerID = ++s_lastID;
        s_players.Add(this);
    }

    private void OnDestroy() => s_players.Remove(this);

    private void Update()
    {
        if (this != m_localPlayer) return;
        m_attack = false;
        // Movement, jump, run and dodge always go in as zero or false, so the player never moves
        // from input, unlike the game.
        if (TakeInput())
            SetControls(Vector3.zero, ZInput.GetButtonDown("Attack"), ZInput.GetButton("Attack"), false, false,
                ZInput.GetButtonDown("Block"), ZInput.GetButton("Block"), false, false, false, false, false);
        if (m_currentStation && (!InventoryGui.IsVisible() || !m_currentStation.InUseDistance(this))) m_currentStation = null;
    }

    public static List<Player> GetAllPlayers() => s_players;
    public long GetPlayerID() => m_playerID;
    public string GetPlayerName() => m_playerName;
    public bool NoCostCheat() => m_noPlacementCost;
    public CraftingStation GetCurrentCraftingStation() => m_currentStation;
    public void SetCraftingStation(CraftingStation station) => m_currentStation = station;
    public bool InAttack() => m_attack;
    /// <summary>
    /// Always 1.6 units above the transform; the game takes the position of the character's eye
    /// transform.
    /// </summary>
    public Vector3 EyePoint() => transform.position + Vector3.up * 1.6f;

    // The stand-in's player holds no build tool: building is BuildPiece.
    public bool InPlaceMode() => false;

    public override void Message(MessageHud.MessageType type, string msg, int amount = 0, Sprite icon = null)
    {
        if (this == m_localPlayer && MessageHud.instance) MessageHud.instance.ShowMessage(type, msg, amount, icon);
    }

    public override float GetEquipmentMovementModifier() =>
        m_inventory.GetAllItems().Where(i => i.m_equipped).Sum(i => i.m_shared.m_movementModifier);

    private bool TakeInput() => !InventoryGui.IsVisible() && !Menu.IsVisible() && !Minimap.IsOpen();

    public void SetControls(Vector3 movedir, bool attack, bool attackHold, bool secondaryAttack, bool secondaryAttackHold,
        bool block, bool blockHold, bool jump, bool crouch, bool run, bool autoRun, bool dodge = false) => m_attack = attack || attackHold;

    // The stand-in queues no actions of its own.
    public void GetActionProgress(out string name, out float progress, out MinorActionData data)
    {
        name = "";
        progress = 0f;
        data = null;
    }

    private bool PieceRayTest(out Vector3 point, out Vector3 normal, out Piece piece, out Heightmap heightmap, out Collider waterSurface, bool water)
    {
        int mask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "terrain", water ? "Water" : "");
        bool hit = Physics.Raycast(EyePoint(), m_lookDir, out RaycastHit at, m_maxPlaceDistance, mask);
        point = at.point;
        normal = at.normal;
        piece = hit ? at.collider.GetComponentInParent<Piece>() : null;
        heightmap = hit ? at.collider.GetComponent<Heightmap>() : null;
        waterSurface = hit && at.collider.gameObject.layer == LayerMask.NameToLayer("Water") ? at.collider : null;
        return hit;
    }

    public GameObject GetHoverObject() =>
        Physics.Raycast(EyePoint(), m_lookDir, out RaycastHit hit, m_maxPlaceDistance, LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "item"))
            ? hit.collider.gameObject : null;

    public bool Interact(GameObject go, bool hold, bool alt) =>
        go && go.GetComponentInParent<Interactable>() is Interactable target && target.Interact(this, hold, alt);

    public bool HaveRequirements(Recipe recipe, bool discover, int qualityLevel, int amount = 1) => Have(recipe.m_resources, qualityLevel, amount);
    public bool HaveRequirements(Piece piece) => Have(piece.m_resources, 1, 1);

    private bool Have(Piece.Requirement[] resources, int qualityLevel, int amount) => resources.All(r => !r.m_resItem
        || m_inventory.CountItems(r.m_resItem.m_itemData.m_shared.m_name) >= r.GetAmount(qualityLevel) * amount);

    public void ConsumeResources(Piece.Requirement[] requirements, int qualityLevel, int itemQuality = -1, int multiplier = 1)
    {
        foreach (Piece.Requirement r in requirements.Where(r => r.m_resItem && r.GetAmount(qualityLevel) > 0))
            m_inventory.RemoveItem(r.m_resItem.m_itemData.m_shared.m_name, r.GetAmount(qualityLevel) * multiplier, itemQuality);
    }

    /// <summary>The hammer: the piece at the aimed spot, if a station it needs is in build range and its cost is here.</summary>
    public bool BuildPiece(Piece piece, Quaternion rotation)
    {
        if (!PieceRayTest(out Vector3 point, out _, out _, out _, out _, false)) return false;
        if (piece.m_craftingStation && !CraftingStation.HaveBuildStationInRange(piece.m_craftingStation.m_name, point))
            Message(MessageHud.MessageType.Center, "$msg_missingstation");
        else if (!m_noPlacementCost && !HaveRequirements(piece))
            Message(MessageHud.MessageType.Center, "$msg_missingrequirement");
        else if (PlacePiece(piece, point, rotation, true, false))
        {
            if (!m_noPlacementCost) ConsumeResources(piece.m_resources, 0);
            return true;
        }
        return false;
    }

    public bool PlacePiece(Piece piece, Vector3 pos, Quaternion rot, bool doAttack, bool repair)
    {
        GameObject go = Instantiate(piece.gameObject, pos, rot);
        go.GetComponent<Piece>().SetCreator(GetPlayerID());
        piece.m_placeEffect.Create(pos, rot, go.transform);
        return true;
    }

    /// <summary>The hammer's removal of the aimed piece.</summary>
    public bool RemovePiece()
    {
        Piece piece = GetHoverObject()?.GetComponentInParent<Piece>();
        if (!piece || !CheckCanRemovePiece(piece)) return false;
        piece.GetComponent<WearNTear>().Remove();
        return true;
    }

    public bool CheckCanRemovePiece(Piece piece)
    {
        if (m_noPlacementCost || !piece.m_craftingStation
            || CraftingStation.HaveBuildStationInRange(piece.m_craftingStation.m_name, piece.transform.position)) return true;
        Message(MessageHud.MessageType.Center, "$msg_missingstation");
        return false;
    }
}

public class VisEquipment : MonoBehaviour
{
    private string m_utilityItem = "";
    private List<GameObject> m_utilityItemInstances;

    public void SetUtilityItem(string name)
    {
        if (name == m_utilityItem) return;
        m_utilityItem = name;
        foreach (GameObject go in m_utilityItemInstances ?? new List<GameObject>()) Destroy(go);
        GameObject prefab = name.Length > 0 ? ObjectDB.instance.GetItemPrefab(name) : null;
        m_utilityItemInstances = prefab ? AttachArmor(prefab) : null;
    }

    // Each attach_<bone> child of the item goes onto that bone of this character.
    private List<GameObject> AttachArmor(GameObject prefab)
    {
        var instances = new List<GameObject>();
        foreach (Transform child in prefab.transform)
        {
            Transform bone = child.name.StartsWith("attach_")
                ? GetComponentsInChildren<Transform>(true).FirstOrDefault(t => t.name == child.name.Substring(7)) : null;
            if (!bone) continue;
            GameObject go = Instantiate(child.gameObject, bone, false);
            go.SetActive(true);
            instances.Add(go);
        }
        return instances;
    }
}
