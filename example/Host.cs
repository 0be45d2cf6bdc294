using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using BepInEx.Logging;
using Jotunn.Managers;
using UnityEngine;
using UnityEngine.UI;

namespace CysaLia.WorkbenchPack;

/// <summary>
/// The host's part: starts the stand-in game with the plugin loaded as BepInEx would, turns the
/// player's typed actions into the game's input, and prints what the game shows.
/// </summary>
public class Host
{
    /// <summary>
    /// Seconds that each Frame advances the game. "wait" adds frames in steps of this size, so
    /// "wait 1" runs about 20 frames, or one more if the float sum rounds just below 1.
    /// </summary>
    public const float Step = 0.05f;
    private readonly TextWriter output;
    public BaseUnityPlugin Plugin { get; }
    /// <summary>
    /// This is read on every use, so once a new local player exists, every later action acts on
    /// that player.
    /// </summary>
    private static Player Me => Player.m_localPlayer;
    // What the game shows of a text: its words, without the rich-text tags.
    private static string Words(string text) => Regex.Replace(Localization.instance.Localize(text), "<[^>]*>", "");

    public Host(string configPath, TextWriter output)
    {
        this.output = output;
        // The log hooks and config path are set before LoadPlugins, so messages from the plugin's
        // start-up are printed and its config file is created under configPath.
        ManualLogSource.Logged = output.WriteLine;
        MessageHud.Shown += (type, text) => output.WriteLine($"[{type}] {text}");
        Paths.ConfigPath = configPath;
        // Single throws unless the assembly yields exactly one plugin.
        Plugin = Chainloader.LoadPlugins(typeof(Plugin).Assembly).Single();

        // ZNetScene and ObjectDB exist before the vanilla-prefabs moment and item registration, so
        // the plugin's handlers and RegisterItems can reach them. Game is added only after the
        // custom items and recipes are in ObjectDB.
        var main = new GameObject("_GameMain", typeof(ZNet), typeof(ZoneSystem), typeof(ZNetScene), typeof(ObjectDB));
        PrefabManager.Instance.RaiseVanillaPrefabsAvailable();
        ItemManager.Instance.RegisterItems();
        main.AddComponent<Game>();
        new GameObject("_GUI", typeof(MessageHud), typeof(InventoryGui));
        Frame();
        Game.instance.SpawnPlayer(Vector3.zero, "Ragnar");
        // The stations sit 5, 6 and 5 metres south of the origin, which is behind a player facing
        // north.
        foreach ((string name, float x, float z) in new[] { ("piece_workbench", -3f, -4f), ("forge", 0f, -6f), ("piece_stonecutter", 3f, -4f) })
            UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab(name), new Vector3(x, 0, z), Quaternion.identity);
        Frame();
        output.WriteLine("Ragnar stands on open ground, facing north; behind him stand a workbench, a forge and a stonecutter.");
    }

    private static void Frame() => Loop.Frame(Step);

    /// <summary>One player action: its input for a frame, then what the game shows.</summary>
    public void Do(string line)
    {
        // A blank or all-space line does nothing: it gets no frame and no report.
        string[] a = line.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (a.Length == 0) return;
        try
        {
            // Only the verb is lowercased. Arguments keep their case because prefab names are
            // compared exactly. The third argument rejoins the arguments with single spaces for
            // "set".
            Act(a[0].ToLowerInvariant(), a.Skip(1).ToArray(), string.Join(" ", a.Skip(1)));
        }
        catch (Exception e) when (e is FormatException || e is IndexOutOfRangeException || e is InvalidOperationException || e is ArgumentException)
        {
            output.WriteLine("Can't do that: " + e.Message);
        }
        finally
        {
            // Releasing in finally keeps a key from staying held after a failed action.
            Input.Release();
            ZInput.Release();
        }
        // This runs after every action, even a failed or unknown one. A bar that is not empty
        // prints its progress as a percent, so 0.42 shows as "42%".
        Me.GetActionProgress(out string bar, out float progress, out _);
        if (!string.IsNullOrEmpty(bar)) output.WriteLine($"Bar: {Words(bar)} {progress * 100:0}%");
        // The first active piece with no valid ZNetView is reported as the placement ghost.
        Piece ghost = Piece.s_allPieces.FirstOrDefault(p => p.gameObject.activeInHierarchy && !p.GetComponent<ZNetView>().IsValid());
        if (ghost) output.WriteLine($"Ghost: {Words(ghost.m_name)} at {ghost.transform.position}, facing {ghost.transform.rotation.eulerAngles.y:0.#}°"
            + (ghost.m_invalidPlacement ? ", can't go there" : ""));
    }

    private void Act(string verb, string[] a, string rest)
    {
        switch (verb)
        {
            case "give":
                // The count defaults to 1, and the optional third argument is the quality level,
                // which also defaults to 1.
                int amount = a.Length > 1 ? int.Parse(a[1]) : 1, given = 0;
                int stack = (ObjectDB.instance.GetItemPrefab(a[0]) ?? throw new ArgumentException($"The game has no item called {a[0]}."))
                    .GetComponent<ItemDrop>().m_itemData.m_shared.m_maxStackSize;
                // The item goes in chunks of at most one stack, until the count is reached or
                // AddItem returns null. For example, "give Wood 120" with a stack of 50 adds 50,
                // 50 and then 20. If the bag fills after two chunks, only x100 is reported.
                while (given < amount && Me.GetInventory().AddItem(a[0], Math.Min(stack, amount - given), a.Length > 2 ? int.Parse(a[2]) : 1, 0, 0L, "") != null)
                    given += Math.Min(stack, amount - given);
                output.WriteLine(given > 0 ? $"Got {a[0]} x{given}." : $"No room for {a[0]}.");
                break;
            case "show": Show(); break;
            case "tooltip":
                // Item throws InvalidOperationException when the bag holds no match, and Do turns
                // that into "Can't do that".
                ItemDrop.ItemData item = Item(a);
                output.WriteLine(Words(ItemDrop.ItemData.GetTooltip(item, item.m_quality, false, Game.m_worldLevel)));
                break;
            case "equip": Me.UseItem(null, Item(a), true); Frame(); break;
            case "hotbar":
                // "hotbar n" uses the item in the top row at column n-1, so "hotbar 1" means x =
                // 0.
                Me.UseItem(null, Me.GetInventory().GetAllItems().First(i => i.m_gridPos.y == 0 && i.m_gridPos.x == int.Parse(a[0]) - 1), false);
                Frame();
                break;
            // The whole stack of the first matching item is dropped.
            case "drop": Me.DropItem(Me.GetInventory(), Item(a), Item(a).m_stack); Frame(); break;
            case "aim":
                // A number aims that many metres ahead along the player's facing, with an optional
                // sideways offset on the local x axis, so "aim 2 1" aims 2 m forward and 1 m
                // right. A name aims half a metre above the nearest such object.
                Vector3 target = float.TryParse(a[0], NumberStyles.Float, CultureInfo.InvariantCulture, out float ahead)
                    ? Me.transform.position + Me.transform.rotation * new Vector3(a.Length > 1 ? Number(a[1]) : 0, 0, ahead)
                    : Nearest(a[0]).transform.position + Vector3.up * 0.5f;
                Look(target);
                break;
            case "walk":
                // A number moves the player along his facing without turning him. A name puts him
                // 1.5 m from the object on the side he came from, turned to face it. For an object
                // due north, away is (0,0,-1), and Atan2(0,1) gives a yaw of 0°. If he stands
                // exactly on the object, away normalizes to zero and he stays on it.
                if (float.TryParse(a[0], NumberStyles.Float, CultureInfo.InvariantCulture, out float metres))
                    Me.transform.position += Me.transform.forward * metres;
                else
                {
                    Vector3 to = Nearest(a[0]).transform.position, away = Me.transform.position - to;
                    away.y = 0;
                    Me.transform.SetPositionAndRotation(to + away.normalized * 1.5f, Quaternion.Euler(0, MathF.Atan2(-away.x, -away.z) * Mathf.Rad2Deg, 0));
                    Look(to + Vector3.up * 0.5f);
                }
                Frame();
                output.WriteLine($"{Me.GetPlayerName()} is at {Me.transform.position}.");
                break;
            // The player turns about the vertical axis by that many degrees, with positive values
            // clockwise when seen from above.
            case "turn": Me.transform.rotation = Quaternion.Euler(0, Number(a[0]), 0) * Me.transform.rotation; Frame(); break;
            case "use":
            case "altuse":
                // The interaction targets whatever the last frame left hovered, usually set by aim
                // or walk. "altuse" passes the alternate flag.
                Me.Interact(Me.GetHoverObject(), false, verb == "altuse");
                Frame();
                if (InventoryGui.IsVisible()) Panel();
                break;
            // Keys are joined by '+', as in "LeftShift+E", and parsed as KeyCode names in any
            // case.
            case "key": Input.Press(a[0].Split('+').Select(k => Enum.Parse<KeyCode>(k, true)).ToArray()); Frame(); break;
            case "click": ZInput.Press("Attack"); Frame(); break;
            case "rclick": ZInput.Press("Block"); Frame(); break;
            case "scroll": ZInput.Scroll(Number(a[0])); Frame(); break;
            case "tab":
                if (InventoryGui.IsVisible()) InventoryGui.instance.Hide();
                else InventoryGui.instance.Show(null);
                Frame();
                Panel();
                break;
            case "craft":
            case "upgrade":
                InventoryGui gui = InventoryGui.instance;
                // The match needs the same prefab name, plus no existing item for "craft" or an
                // existing item to raise for "upgrade". With no match, Key is null and the message
                // is printed.
                gui.m_selectedRecipe = gui.m_availableRecipes.FirstOrDefault(r => r.Key.m_item.name == a[0] && (r.Value != null) == (verb == "upgrade"));
                if (!gui.m_selectedRecipe.Key) output.WriteLine($"The panel has no {a[0]} to {verb}.");
                gui.OnCraftPressed();
                Frame();
                break;
            case "repair": InventoryGui.instance.RepairOneItem(); Frame(); break;
            case "build":
                // The optional second argument is the piece's yaw in degrees.
                if (Me.BuildPiece(ZNetScene.instance.GetPrefab(a[0])?.GetComponent<Piece>() ?? throw new ArgumentException($"The game has no piece called {a[0]}."),
                    Quaternion.Euler(0, a.Length > 1 ? Number(a[1]) : 0, 0)))
                    output.WriteLine($"Built {a[0]}.");
                Frame();
                break;
            case "remove":
                if (Me.RemovePiece()) output.WriteLine("Removed.");
                Frame();
                break;
            case "wait":
                // The duration is re-parsed on each pass, so a bad number fails before any frame
                // runs.
                for (float t = 0; t < Number(a[0]); t += Step) Frame();
                break;
            case "player":
                Game.instance.SpawnPlayer(Me.transform.position, a[0]);
                // The player counts as admin when "admin" appears anywhere among the arguments.
                SynchronizationManager.Instance.PlayerIsAdmin = a.Contains("admin");
                Frame();
                output.WriteLine($"{a[0]} takes over{(a.Contains("admin") ? ", an admin" : "")}.");
                break;
            case "set":
                // The input has the form "set Key = Value". The key is matched without regard to
                // case. Without an '=', IndexOf gives -1 and the slice throws
                // ArgumentOutOfRangeException, which Do catches as an ArgumentException.
                ConfigEntryBase entry = Plugin.Config.Entries.First(e => e.Definition.Key.Equals(rest[..rest.IndexOf('=')].Trim(), StringComparison.OrdinalIgnoreCase));
                entry.SetSerializedValue(rest[(rest.IndexOf('=') + 1)..].Trim());
                Frame();
                output.WriteLine($"{entry.Definition.Key} = {entry.GetSerializedValue()}");
                break;
            default: output.WriteLine($"Unknown action '{verb}'."); break;
        }
    }

    /// <summary>
    /// Invariant culture makes "0.5" parse the same in every locale.
    /// </summary>
    private static float Number(string text) => float.Parse(text, CultureInfo.InvariantCulture);

    // The first of that prefab in the bag, of that level when one is given.
    private static ItemDrop.ItemData Item(string[] a) =>
        Me.GetInventory().GetAllItems().First(i => i.m_dropPrefab.name == a[0] && (a.Length < 2 || i.m_quality == int.Parse(a[1])));

    // The nearest piece or item on the ground of that prefab.
    private static GameObject Nearest(string name) => Piece.s_allPieces.Select(p => p.gameObject).Concat(ItemDrop.s_instances.Select(i => i.gameObject))
        .Where(g => g.activeInHierarchy && g.name.Replace("(Clone)", "") == name)
        .OrderBy(g => Vector3.Distance(g.transform.position, Me.transform.position)).First();

    private void Look(Vector3 target)
    {
        // The look direction runs from the eyes to the target. One frame then lets the hovered
        // object be found again. The text prints hover lines joined by " | ", or otherwise the
        // distance from the player's feet to the target.
        Me.m_lookDir = (target - Me.EyePoint()).normalized;
        Frame();
        GameObject hover = Me.GetHoverObject();
        output.WriteLine(hover && hover.GetComponentInParent<Hoverable>() is Hoverable h ? "Hover: " + Words(h.GetHoverText()).Replace("\n", " | ")
            : $"Aim: {Vector3.Distance(target, Me.transform.position):0.0} m away.");
    }

    private void Panel()
    {
        InventoryGui gui = InventoryGui.instance;
        if (!InventoryGui.IsVisible())
        {
            output.WriteLine("Inventory closed.");
            return;
        }
        // This lists the sprite name of every Image beside and under the station icon, with "-"
        // for an image that has no sprite.
        var icons = gui.m_craftingStationIcon.transform.parent.GetComponentsInChildren<Image>().Select(i => i.sprite ? i.sprite.name : "-");
        output.WriteLine($"Crafting at: {gui.m_craftingStationName.text} (icons: {string.Join(", ", icons)})");
        // An entry with no existing item is a new craft. Otherwise it shows the step from that
        // item's level to the next, as in "upgrade 2 to 3".
        output.WriteLine("Recipes: " + string.Join("; ", gui.m_availableRecipes.Select(r => $"{r.Key.m_item.name} "
            + (r.Value != null ? $"(upgrade {r.Value.m_quality} to {r.Value.m_quality + 1})" : "(craft)"))));
    }

    private void Show()
    {
        Inventory inventory = Me.GetInventory();
        output.WriteLine($"{Me.GetPlayerName()}'s inventory, weight {inventory.GetTotalWeight():0.#}:");
        foreach (ItemDrop.ItemData i in inventory.GetAllItems())
        {
            float weight = i.GetWeight(), max = i.GetMaxDurability();
            output.WriteLine($"  {Words(i.m_shared.m_name)}{(i.m_stack > 1 ? " x" + i.m_stack : "")}: weight {weight:0.#}"
                + (i.m_shared.m_maxQuality > 1 ? $", level {i.m_quality}" : "")
                + (i.m_shared.m_useDurability ? $", durability {i.m_durability:0.#}/{max:0.#}" : "") + (i.m_equipped ? ", worn" : ""));
        }
        CraftingStation station = Me.GetCurrentCraftingStation();
        output.WriteLine("Station: " + (station ? $"{Words(station.m_name)}, level {station.GetLevel()}" : "none"));
        // Each speed is the current value as a share of the player's base value, so a walk speed
        // at 0.9 of m_walkSpeed prints "walk 90%".
        output.WriteLine($"Speed: walk {Me.GetWalkSpeed() / Me.m_walkSpeed * 100:0}%, run {Me.GetRunSpeed() / Me.m_runSpeed * 100:0}%, swim {Me.GetSwimSpeed() / Me.m_swimSpeed * 100:0}%");
        // Every transform under the player whose name starts with "attach_" is listed with its
        // parent bone and its number of children.
        foreach (Transform t in Me.GetComponentsInChildren<Transform>().Where(t => t.name.StartsWith("attach_")))
            output.WriteLine($"On the back: {t.name.Replace("(Clone)", "")} on the {t.parent.name} bone, {t.childCount} model(s)");
        // Only pieces with a creator id count as placed. For a station it lists every
        // CraftingStation on the piece and each direct child that holds a MeshRenderer.
        foreach (Piece p in Piece.s_allPieces.Where(p => p.GetCreator() != 0))
            output.WriteLine($"Placed: {Words(p.m_name)} at {p.transform.position}, facing {p.transform.rotation.eulerAngles.y:0.#}°"
                + (p.GetComponent<CraftingStation>() is CraftingStation s && s ? $", level {s.GetLevel()}, stations: "
                    + string.Join(" + ", p.GetComponents<CraftingStation>().Select(c => Words(c.m_name))) + ", models: "
                    + string.Join(", ", p.transform.Cast<Transform>().Where(t => t.GetComponentInChildren<MeshRenderer>()).Select(t => t.name)) : ""));
        foreach (ItemDrop d in ItemDrop.s_instances)
            output.WriteLine($"On the ground: {Words(d.GetHoverName())}, level {d.m_itemData.m_quality}, " +
                $"durability {d.m_itemData.m_durability:0.#}, {Vector3.Distance(d.transform.position, Me.transform.position):0.0} m away");
    }
}
