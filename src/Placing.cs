using System.Linq;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace CysaLia.WorkbenchPack;

/// <summary>
/// "Set down" ghost mode: a workbench ghost follows the crosshair; scroll
/// turns it, left click places the real bench and takes the backpack item
/// off, right click or the key cancels.
/// </summary>
static class Placing
{
    static GameObject ghost;
    static Piece ghostPiece;
    static BoxCollider ghostBox;
    static ItemDrop.ItemData item;
    // the forge backpack that comes along, when there is one; null sets the
    // workbench down alone
    static ItemDrop.ItemData forgeItem;
    static Transform forgeGhost;
    static Vector3 forgePoint;
    // 16 steps of 22.5 degrees
    static int rotation;
    // while set after canceling: keep swallowing click input until every
    // attack/block key is released, so the click that ended the mode is
    // not followed by an attack
    static bool holdBack;

    const float MaxStep = 0.6f;

    /// <summary>
    /// Set while Update reads the scroll wheel for the rotation, so the
    /// scroll patch lets that read through.
    /// </summary>
    public static bool ReadingScroll;

    public static bool Active => ghost;
    public static bool HoldBackAttacks => Active || holdBack;

    /// <summary>Usable item action: on turns it off, off turns it on.</summary>
    public static void Toggle(Player player, ItemDrop.ItemData backpack)
    {
        if (Active) Cancel();
        else Begin(player, backpack);
    }

    static void Begin(Player player, ItemDrop.ItemData backpack)
    {
        if (!Content.Ready || !player || player.IsDead() || backpack == null) return;

        // a broken backpack doesn't set down
        if (Content.Broken(backpack))
        {
            player.Message(MessageHud.MessageType.Center, "$shack_benchpack_broken");
            return;
        }

        // put the build tool away first
        if (player.InPlaceMode()) player.HideHandItems();

        ZNetView.m_forceDisableInit = true;
        try
        {
            ghost = Object.Instantiate(Content.PiecePrefab);
        }
        finally
        {
            ZNetView.m_forceDisableInit = false;
        }
        ghost.name = "piece_shack_workbench_backpack_ghost";
        // only the fresh look shows on the ghost
        foreach (Transform n in Content.HiddenLooks(ghost)) n.gameObject.SetActive(false);
        WearNTear wnt = ghost.GetComponent<WearNTear>();
        if (wnt && wnt.m_new) wnt.m_new.SetActive(true);
        // a cutter packed in this one: the model shows on the ghost too
        if (Content.HasCutter(backpack)) Content.AddCutterModel(ghost.transform);
        // a forge backpack in the inventory comes along; a broken one stays behind
        forgeItem = null;
        if (Content.ForgeReady)
        {
            ItemDrop.ItemData f = player.GetInventory().GetAllItems().FirstOrDefault(
                    i => Content.IsForge(i) && !Content.Broken(i))
                ?? player.GetInventory().GetAllItems().FirstOrDefault(Content.IsForge);
            if (f != null && Content.Broken(f))
                player.Message(MessageHud.MessageType.Center, "$shack_forgepack_brokenleft");
            else if (f != null)
            {
                forgeItem = f;
                Content.AddForgeModel(ghost.transform);
            }
        }

        foreach (MeshRenderer r in ghost.GetComponentsInChildren<MeshRenderer>(true))
        {
            r.sharedMaterials = Content.MovingMaterials(r.sharedMaterials);
            r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        }

        // the ghost gives no effect area, and has no physics
        foreach (EffectArea ea in ghost.GetComponentsInChildren<EffectArea>(true))
            Object.DestroyImmediate(ea);
        foreach (Joint j in ghost.GetComponentsInChildren<Joint>(true)) Object.DestroyImmediate(j);
        foreach (Rigidbody rb in ghost.GetComponentsInChildren<Rigidbody>(true)) Object.DestroyImmediate(rb);

        foreach (Collider c in ghost.GetComponentsInChildren<Collider>(true)) c.enabled = false;
        int ghostLayer = LayerMask.NameToLayer("ghost");
        foreach (Transform t in ghost.GetComponentsInChildren<Transform>(true)) t.gameObject.layer = ghostLayer;

        ghostPiece = ghost.GetComponent<Piece>();
        Transform scaled = ghost.transform.Find("scaled");
        ghostBox = scaled?.Find("collider")?.GetComponent<BoxCollider>();
        // null when no forge model was added
        forgeGhost = ghost.transform.Find("forgepack");
        ghost.SetActive(false);
        item = backpack;

        player.Message(MessageHud.MessageType.TopLeft, "$shack_benchpack_placing");
    }

    public static void Cancel()
    {
        if (ghost) Object.Destroy(ghost);
        ghost = null;
        ghostPiece = null;
        ghostBox = null;
        item = null;
        forgeItem = null;
        forgeGhost = null;
        holdBack = true;
    }

    /// <summary>Called every frame from the plugin.</summary>
    public static void Update()
    {
        Player player = Player.m_localPlayer;

        if (holdBack && !ZInput.GetButton("Attack") && !ZInput.GetButton("Block")
            && !ZInput.GetButton("JoyAttack") && !ZInput.GetButton("JoyBlock"))
            holdBack = false;

        if (!Active)
        {
            CheckSetDownKey(player);
            return;
        }

        if (!player || player.IsDead() || item == null
            || !player.GetInventory().ContainsItem(item) || player.InPlaceMode()
            || InventoryGui.IsVisible() || Menu.IsVisible() || Minimap.IsOpen())
        {
            Cancel();
            return;
        }

        // while something else takes the input, the ghost hides
        if (!Access.TakeInput(player))
        {
            ghost.SetActive(false);
            return;
        }

        // right click (Block) or the set down key cancels
        if (ZInput.GetButtonDown("Block") || ZInput.GetButtonDown("JoyBlock")
            || SetDownKeyDown())
        {
            Cancel();
            return;
        }

        // rotation wheel, 22.5 degree steps
        ReadingScroll = true;
        float scroll;
        try { scroll = ZInput.GetMouseScrollWheel(); }
        finally { ReadingScroll = false; }
        if (scroll > 0) rotation = (rotation + 1) % 16;
        else if (scroll < 0) rotation = (rotation + 15) % 16;

        if (!Access.PieceRayTest(player, out Vector3 point, out Vector3 normal, out _, out _, out Collider hit, false))
        {
            ghost.SetActive(false);
            return;
        }
        ghost.SetActive(true);
        Quaternion turn = Quaternion.Euler(0f, rotation * 22.5f, 0f);
        ghost.transform.SetPositionAndRotation(point, turn);

        // the water collider, from either ray test
        Access.PieceRayTest(player, out _, out _, out _, out _, out Collider water, true);

        string problem = Problem(point, normal, hit ? hit : water);
        // the bench's rules, then the forge's
        if (forgeItem != null) problem = problem ?? ForgeProblem(point, turn);
        ghostPiece.SetInvalidPlacementHeightlight(problem != null);

        // left click or the controller's place button
        if (ZInput.GetButtonDown("Attack") || ZInput.GetButtonDown("JoyPlace"))
        {
            if (problem != null) player.Message(MessageHud.MessageType.Center, problem);
            else Place(player, point, turn);
        }
    }

    /// <summary>
    /// With no ghost showing, the set down key starts it for the worn
    /// backpack, or else the first one in the inventory.
    /// </summary>
    static void CheckSetDownKey(Player player)
    {
        if (!player || player.IsDead() || !SetDownKeyDown()
            || !Access.TakeInput(player)) return;
        ItemDrop.ItemData backpack = Worn.Item(player)
            ?? player.GetInventory().GetAllItems().FirstOrDefault(Content.IsOurs);
        if (backpack != null) Begin(player, backpack);
    }

    /// <summary>Whether a character stands inside the ghost's collider box.</summary>
    static bool BlockedByCharacter()
    {
        BoxCollider box = ghostBox;
        if (!box) return false;
        Vector3 center = box.transform.TransformPoint(box.center);
        Vector3 half = Vector3.Scale(box.size * 0.5f, box.transform.lossyScale);
        foreach (Collider c in Physics.OverlapBox(center, half, box.transform.rotation, CharacterMask))
            if (c.GetComponentInParent<Character>()) return true;
        return false;
    }

    static int characterMask;
    static int CharacterMask => characterMask == 0
        ? characterMask = LayerMask.GetMask("character", "character_net", "character_ghost", "character_noenv")
        : characterMask;

    /// <summary>
    /// The set down key from the settings: its main key pressed this frame,
    /// every listed modifier held, and no Alt held unless the key includes it.
    /// </summary>
    static bool SetDownKeyDown()
    {
        KeyboardShortcut key = Settings.SetDownKey.Value;
        if (key.MainKey == KeyCode.None || !Input.GetKeyDown(key.MainKey)) return false;
        if (!key.Modifiers.Any(k => k is KeyCode.LeftAlt or KeyCode.RightAlt))
            if (Input.GetKey(KeyCode.LeftAlt) || Input.GetKey(KeyCode.RightAlt)) return false;
        foreach (KeyCode mod in key.Modifiers)
            if (!Input.GetKey(mod)) return false;
        return true;
    }

    static string Problem(Vector3 point, Vector3 normal, Collider water)
    {
        if (water) return "$shack_benchpack_badspot";
        if (normal.y < MaxStep) return "$shack_benchpack_steep";
        if (Location.IsInsideNoBuildLocation(point)) return "$msg_nobuildzone";
        if (!PrivateArea.CheckAccess(point, 0, false, false)) return "$msg_privatezone";
        if (BlockedByCharacter()) return "$msg_blocked";
        return null;
    }

    /// <summary>
    /// Where the forge goes beside the bench: ground below its spot within a
    /// step of the bench's, nothing in between, nobody standing there, not
    /// steep, not under water, not in a no-build or private area.
    /// </summary>
    static string ForgeProblem(Vector3 point, Quaternion turn)
    {
        if (forgeGhost) forgeGhost.localPosition = Content.ForgeOffset;
        Vector3 so = point + turn * Content.ForgeOffset;
        if (!Physics.Raycast(so + Vector3.up * 1.5f, Vector3.down, out RaycastHit floor,
                3f, GroundMask) || Mathf.Abs(floor.point.y - point.y) > MaxStep)
            return "$shack_forgepack_noroom";
        forgePoint = floor.point;
        if (forgeGhost) forgeGhost.position = floor.point;
        // nothing in the way between the two spots
        if (Physics.Linecast(point + Vector3.up * MaxStep,
                floor.point + Vector3.up * MaxStep, GroundMask))
            return "$shack_forgepack_noroom";
        Bounds b = Content.ForgeBoundsPlaced;
        foreach (Collider c in Physics.OverlapBox(floor.point + turn * b.center, b.extents, turn, CharacterMask))
            if (c.GetComponentInParent<Character>()) return "$msg_blocked";
        if (floor.normal.y < MaxStep) return "$shack_benchpack_steep";
        if (ZoneSystem.instance && floor.point.y < ZoneSystem.instance.m_waterLevel)
            return "$shack_forgepack_noroom";
        if (Location.IsInsideNoBuildLocation(floor.point)) return "$msg_nobuildzone";
        if (!PrivateArea.CheckAccess(floor.point, 0, false, false)) return "$msg_privatezone";
        return null;
    }

    // the layers the forge can stand on
    static int groundMask;
    static int GroundMask => groundMask == 0
        ? groundMask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "terrain")
        : groundMask;

    static void Place(Player player, Vector3 point, Quaternion turn)
    {
        ItemDrop.ItemData backpack = item;
        ItemDrop.ItemData forge = forgeItem;
        Vector3 forgeAt = forgePoint;
        Cancel();

        // one id links the bench and its forge; 0 means no forge
        long pair = forge == null ? 0
            : ((long)Random.Range(1, int.MaxValue) << 31) ^ System.DateTime.UtcNow.Ticks;
        if (forge != null && pair == 0) pair = 1;

        Inventory inventory = player.GetInventory();
        if (!inventory.ContainsItem(backpack)) return;
        if (player.IsItemEquiped(backpack)) player.UnequipItem(backpack, false);
        if (!inventory.RemoveItem(backpack))
        {
            Plugin.Log.LogWarning("Could not take the backpack out of the inventory to set it down.");
            return;
        }

        PlacedBench.PendingInfo pending = new PlacedBench.PendingInfo
        {
            Level = backpack.m_quality,
            CrafterId = backpack.m_crafterID,
            CrafterName = backpack.m_crafterName,
            Placer = player.GetPlayerName(),
            Durability = backpack.m_durability,
            Cutter = Content.HasCutter(backpack),
            Pair = pair
        };
        PlacedBench.Pending = pending;
        PlacedBench.LastCreated = null;
        try
        {
            player.PlacePiece(Content.BenchPiece, point, turn, false, false);
        }
        catch (System.Exception e)
        {
            Plugin.Log.LogError("Setting the bench down failed"
                + (PlacedBench.Pending.Created
                    ? " after the bench was made. "
                    : "; the backpack goes back in your inventory. ")
                + e);
            if (!PlacedBench.Pending.Created)
                inventory.AddItem(backpack);
        }
        finally
        {
            PlacedBench.Pending = null;
        }

        // then the forge beside it, linked by the same id
        if (forge != null && pending.Created && PlacedBench.LastCreated && inventory.ContainsItem(forge)
            && !Content.Broken(forge))
            PlaceForge(player, forge, forgeAt, turn, pair);
    }

    static void PlaceForge(Player player, ItemDrop.ItemData forge, Vector3 point,
        Quaternion turn, long pair)
    {
        Inventory inventory = player.GetInventory();
        if (!inventory.RemoveItem(forge))
        {
            Plugin.Log.LogWarning("Could not take the forge backpack out of the inventory to set it down.");
            return;
        }
        PlacedBench.Pending = new PlacedBench.PendingInfo
        {
            Forge = true,
            Level = forge.m_quality,
            CrafterId = forge.m_crafterID,
            CrafterName = forge.m_crafterName,
            Placer = player.GetPlayerName(),
            Durability = forge.m_durability,
            Pair = pair
        };
        PlacedBench.LastCreated = null;
        try
        {
            player.PlacePiece(Content.ForgePiece, point, turn, false, false);
        }
        catch (System.Exception e)
        {
            Plugin.Log.LogError("Setting the forge down failed"
                + (PlacedBench.Pending.Created
                    ? " after the forge was made. "
                    : "; the forge backpack goes back in your inventory. ")
                + e);
            if (!PlacedBench.Pending.Created)
                inventory.AddItem(forge);
        }
        finally
        {
            PlacedBench.Pending = null;
        }
    }

    [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.UseItem))]
    static class Humanoid_UseItem
    {
        /// <summary>
        /// Using one of our backpacks (the hotbar key) toggles the set down
        /// mode instead of the vanilla use.
        /// </summary>
        static bool Prefix(Humanoid __instance, ItemDrop.ItemData item, bool fromInventoryGui)
        {
            Player player = Player.m_localPlayer;
            if (fromInventoryGui || __instance != player || !player) return true;

            if (Content.IsOurs(item))
            {
                Placing.Toggle(player, item);
                return false;
            }

            // the forge pack sets down along with the worn backpack, or else
            // the first one in the inventory
            if (Content.IsForge(item))
            {
                ItemDrop.ItemData back = Worn.Item(player)
                    ?? player.GetInventory().GetAllItems().FirstOrDefault(Content.IsOurs);
                if (Placing.Active) Placing.Cancel();
                else if (back != null) Placing.Begin(player, back);
                else
                    player.Message(MessageHud.MessageType.Center, "$shack_forgepack_needbench");
                return false;
            }

            return true;
        }
    }

    /// <summary>
    /// While placing, and after canceling until the buttons are let go,
    /// attack and block input doesn't reach the player.
    /// </summary>
    [HarmonyPatch(typeof(Player), nameof(Player.SetControls))]
    static class Player_SetControls
    {
        static void Prefix(ref bool attack, ref bool attackHold,
            ref bool secondaryAttack, ref bool secondaryAttackHold,
            ref bool block, ref bool blockHold)
        {
            if (Placing.HoldBackAttacks)
            {
                attack = attackHold = secondaryAttack = secondaryAttackHold = false;
                block = blockHold = false;
            }
        }
    }

    /// <summary>
    /// While a backpack is in "set down" mode,
    /// scroll is the ghost's rotation while scroll also changes the equipped
    /// hand item; eat it all no matter which code reads it.
    /// </summary>
    [HarmonyPatch(typeof(ZInput), nameof(ZInput.GetMouseScrollWheel))]
    static class ZInput_GetMouseScrollWheel
    {
        static bool Prefix(ref float __result)
        {
            // the real value for the rotation read
            if (!Placing.Active || Placing.ReadingScroll) return true;
            __result = 0;
            return false;
        }
    }
}
