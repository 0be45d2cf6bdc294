/*
 * Placed workbenches and forges keep level, crafter, durability, cutter and pair id on their ZDO.
 * In Awake each bench registers with Stations and the shared list, registers its RPCs and, as
 * owner, copies any waiting PendingInfo onto the ZDO. Packing up runs as a request and a reply:
 * RequestPackUp counts an awaited reply and calls the owner's RPC_PackUp, which writes the state
 * into a package, destroys the piece and routes the package back to the asker. There RPC_Packed
 * checks it and Give stores the pack or drops it. Wear also goes through the owner, and Harmony
 * patches register the reply RPC, swap resource drops for the pack and apply the owner gate to
 * hammer removal.
 */
using HarmonyLib;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace CysaLia.WorkbenchPack
{
    // A workbench or forge that exists in the world. Level, durability,
    // stonecutter, crafter and pairing live on the ZDO.
    //
    // One script for both. A workbench and a forge placed from the same
    // packing share a `pair`: packing up either brings the other along.
    internal class PlacedBench : MonoBehaviour, IBench
    {
        // Held until the next placed bench of the matching kind takes it in Awake.
        public class PendingInfo
        {
            public bool Forge;
            public int Level;
            public long CrafterId;
            public string CrafterName, Placer;
            public float Durability;
            public bool Cutter;
            public long Pair;       // 0 = placed alone
            /// <summary>
            /// Set once a bench has copied this info, so only the first bench of the matching kind
            /// to wake as owner takes it.
            /// </summary>
            public bool Created;
        }
        /// <summary>
        /// One static slot shared by all benches; after use it is marked Created rather than
        /// cleared.
        /// </summary>
        public static PendingInfo Pending;
        public static PlacedBench LastCreated;

        /// <summary>
        /// Benches whose pair ids match but which stand this far apart or more are not partners.
        /// </summary>
        private const float PairReach = 6f;
        private const string PackUpRpc = "CysaLia_BenchPackUp";
        private const string PackedRpc = "CysaLia_BenchPacked";
        private const string WearRpc = "CysaLia_BenchWear";
        private const float WearReach = 10f;
        /// <summary>
        /// Seconds a packed reply is accepted after the latest request; a new request after this
        /// long also resets the awaited count.
        /// </summary>
        private const float ReplyWindow = 15f;

        private ZNetView nview;
        private Piece piece;
        private CraftingStation station, cutter;                // cutter = its second station

        private static int awaited;
        /// <summary>
        /// Starting at -100 puts the window already closed at game start, since 0 - (-100) = 100
        /// exceeds 15.
        /// </summary>
        private static float askedAt = -100f;

        /// <summary>
        /// A bench standing in the world always reports itself as not worn.
        /// </summary>
        public bool Worn => false;

        public bool IsForge { get; private set; }
        public string Token => IsForge ? Content.ForgeToken : Content.Token;
        /// <summary>
        /// Missing level reads as 1 and any stored value is clamped to 1..max for the kind; with
        /// max 3, a stored 9 reads as 3. Without a valid view it is 1.
        /// </summary>
        public int Level => nview && nview.IsValid()
            ? Mathf.Clamp(nview.GetZDO().GetInt(Content.LevelKey, 1), 1, Content.MaxLevelOf(IsForge)) : 1;
        public float Durability
        {
            get
            {
                float max = Content.MaxDurability(Level, IsForge);
                // A negative or missing stored value means full durability, and a stored value
                // above the maximum is capped: with max 100, -1 and 130 both read as 100.
                float r = nview && nview.IsValid()
                    ? nview.GetZDO().GetFloat(Content.DurabilityKey, -1f) : -1f;
                return r < 0f ? max : Mathf.Min(r, max);
            }
        }
        public bool Broken => Durability <= 0f;
        public bool HasCutter => !IsForge && nview && nview.IsValid()
            && nview.GetZDO().GetBool(Content.CutterKey);       // never on a forge

        private long Pair => nview && nview.IsValid() ? nview.GetZDO().GetLong(Content.PairKey) : 0;

        // ------------------------------------------------------------------
        private void Awake()
        {
            nview = GetComponent<ZNetView>();
            piece = GetComponent<Piece>();
            station = GetComponent<CraftingStation>();

            // Any other piece name, or no Piece at all, makes it a workbench.
            IsForge = piece && piece.m_name == Content.ForgeToken;

            if (station) Stations.Register(station, this,
                IsForge ? Role.Forge : Role.Workbench);

            // Only a view with a ZDO joins the list, takes RPCs and pending data.
            if (nview && nview.GetZDO() != null)
            {
                all.Add(this);
                nview.Register(PackUpRpc, new System.Action<long>(RPC_PackUp));
                nview.Register<float>(WearRpc, new System.Action<long, float>(RPC_Wear));
                // Runs before HasCutter is read, so a freshly placed bench already sees the cutter
                // flag it has just written.
                TakePending();
                if (HasCutter)
                {
                    // Kept in cutter so OnDestroy can unregister this second station too.
                    cutter = Stonecutter.AddStation(gameObject, this);
                    Content.AddCutterModel(transform);
                }
            }
        }

        private void TakePending()
        {
            // Only the owner writes, only once per PendingInfo, and a forge's info is never taken
            // by a workbench or the reverse.
            if (Pending == null || Pending.Created || Pending.Forge != IsForge || !nview.IsOwner()) return;

            Pending.Created = true;
            LastCreated = this;
            ZDO zdo = nview.GetZDO();
            zdo.Set(Content.LevelKey, Mathf.Clamp(Pending.Level, 1, Content.MaxLevelOf(IsForge)));
            zdo.Set(Content.CrafterIdKey, Pending.CrafterId);
            zdo.Set(Content.CrafterNameKey, Pending.CrafterName ?? "");
            zdo.Set(Content.PlacerNameKey, Pending.Placer ?? "");
            // Floored at 0 because a negative stored value would read back as full durability.
            zdo.Set(Content.DurabilityKey, Mathf.Max(0f, Pending.Durability));
            zdo.Set(Content.CutterKey, Pending.Cutter && !IsForge);
            // A zero pair id is never written, leaving the key at its default so the bench reads
            // as placed alone.
            if (Pending.Pair != 0) zdo.Set(Content.PairKey, Pending.Pair);
        }

        // The bench this one was placed beside — null unless both still stand.
        public PlacedBench Partner()
        {
            long pair = Pair;
            if (pair == 0) return null;
            // Linear search: the partner must be the other kind, carry the same pair id and stand
            // within PairReach; the first match is returned.
            foreach (PlacedBench other in all)
                if (other && other != this && other.IsForge != IsForge && other.Pair == pair
                    && Vector3.Distance(other.transform.position, transform.position)
                        < PairReach)
                    return other;
            return null;
        }

        private static readonly List<PlacedBench> all = new List<PlacedBench>();

        // Every path out of the world leaves the registry, the cutter's
        // station included.
        private void OnDestroy()
        {
            all.Remove(this);
            Stations.Unregister(station);
            Stations.Unregister(cutter);
        }

        // ------------------------------------------------------------------
        // Wear is asked of the owner, which writes it to the ZDO.
        public void Wear(float amount)
        {
            if (amount > 0f && nview && nview.IsValid())
                nview.InvokeRPC(WearRpc, amount);
        }

        private void RPC_Wear(long sender, float amount)
        {
            // Only the owner applies wear, and a NaN amount is dropped.
            if (!nview.IsValid() || !nview.IsOwner() || float.IsNaN(amount)) return;
            // The sender's user id must match a known player, so wear from a peer with no player
            // nearby is refused.
            var who = Player.GetAllPlayers().FirstOrDefault(
                p => p && p.GetZDOID().UserID == sender);
            // Only a player standing near the bench can wear it.
            if (!who || Vector3.Distance(who.transform.position, transform.position) > WearReach) return;
            // The amount is clamped to 0..1000 and the result floored at 0; durability 40 worn by
            // 55 stores 0, which makes Broken true.
            float d = Mathf.Max(0f, Durability - Mathf.Clamp(amount, 0f, 1000f));
            nview.GetZDO().Set(Content.DurabilityKey, d);
        }

        // ------------------------------------------------------------------
        // Packing up: only the creator (or an admin) when the setting asks for it.
        public bool MayPackUp(Player player, bool showMessage)
        {
            long owner = piece ? piece.GetCreator() : 0L;
            // Allowed when the setting is off, no creator is recorded, or this player is the
            // creator.
            if (!Settings.OwnerOnly.Value || owner == 0 || owner == player.GetPlayerID())
                return true;
            if (Jotunn.Managers.SynchronizationManager.Instance.PlayerIsAdmin) return true;
            if (showMessage)
            {
                // Names the placer from the ZDO, or "?" when none was stored.
                string placer = nview && nview.IsValid()
                    ? nview.GetZDO().GetString(Content.PlacerNameKey, "") : "";
                player.Message(MessageHud.MessageType.Center,
                    string.Format(Localization.instance.Localize("$shack_benchpack_notyours"),
                        placer.Length > 0 ? placer : "?"));
            }
            return false;
        }

        // Checked when the gesture begins, so the bar is only drawn when the
        // packing up may happen.
        public bool MayStartPackUp(Player player)
        {
            if (!nview || !nview.IsValid() || !MayPackUp(player, true)) return false;
            if (!PrivateArea.CheckAccess(transform.position, 0f, true, false))
            {  player.Message(MessageHud.MessageType.Center, "$msg_privatezone"); return false; }
            return true;
        }

        public void RequestPackUp(Player player)
        {
            // The checks run again when the bar completes, because ownership or ward access may
            // differ from when it began.
            if (!nview || !nview.IsValid() || !MayPackUp(player, true)) return;
            if (!PrivateArea.CheckAccess(transform.position, 0f, true, false))
            {  player.Message(MessageHud.MessageType.Center, "$msg_privatezone"); return; }

            // A request after the window closed starts the count fresh; packing a bench and its
            // partner together leaves awaited at 2.
            if (Time.time - askedAt > ReplyWindow) awaited = 0;
            askedAt = Time.time;
            awaited++;
            nview.InvokeRPC(PackUpRpc);
        }

        // ------------------------------------------------------------------
        // The owner packs the bench's state, destroys the piece and sends the
        // state back to the asker; if the asker is gone, the pack is dropped.
        private void RPC_PackUp(long sender)
        {
            if (!nview.IsValid() || !nview.IsOwner()) return;

            ZDO zdo = nview.GetZDO();
            ZPackage p = new ZPackage();
            // The write order here must match the read order in RPC_Packed: int, long, string,
            // Vector3, float, bool, bool.
            p.Write(Level);
            p.Write(zdo.GetLong(Content.CrafterIdKey, 0));
            p.Write(zdo.GetString(Content.CrafterNameKey, ""));
            p.Write(transform.position);
            p.Write(Durability);
            p.Write(HasCutter);
            p.Write(IsForge);
            if (piece) piece.m_placeEffect.Create(transform.position, transform.rotation);

            // The asker is present if it is this peer's own session or appears in the player list.
            bool senderIsHere = sender == ZDOMan.GetSessionID()
                || ZNet.instance.GetPlayerList().Any(
                    info => info.m_characterID.UserID == sender);
            // Dropped before Destroy, while position and ZDO can still be read.
            if (!senderIsHere) DropAsItem();

            ZNetScene.instance.Destroy(gameObject);
            // Sent after Destroy; the package already holds every value.
            if (senderIsHere) ZRoutedRpc.instance.InvokeRoutedRPC(sender, PackedRpc, p);
        }

        private static void RPC_Packed(long sender, ZPackage package)
        {
            // Only a reply this client asked for, and only while it is expected.
            if (awaited <= 0 || Time.time - askedAt > ReplyWindow)
            {
                awaited = 0;
                Plugin.Log.LogWarning($"Ignored a packed bench nobody here asked for (from {sender}).");
                return;
            }
            // Each accepted reply uses one slot; when none remain, resetting askedAt closes the
            // window.
            if (--awaited <= 0) askedAt = -100f;

            int level;
            long crafterId;
            string crafterName;
            Vector3 at;
            float durability;
            bool cutter, forge;
            // A short or corrupt package throws while reading and is discarded.
            try
            {
                level = package.ReadInt();
                crafterId = package.ReadLong();
                crafterName = package.ReadString() ?? "";
                at = package.ReadVector3();
                durability = package.ReadSingle();
                cutter = package.ReadBool();
                forge = package.ReadBool();
            }
            catch (System.Exception e)
            {
                Plugin.Log.LogWarning("Ignored a malformed packed-bench message: " + e.Message);
                return;
            }

            level = Mathf.Clamp(level, 1, Content.MaxLevelOf(forge));
            // A forge has no cutter, whatever the bool says.
            cutter = cutter && !forge;
            // Names longer than 64 characters are cut to 64.
            if (crafterName.Length > 64) crafterName = crafterName.Substring(0, 64);
            // A NaN durability becomes 0, so the pack arrives broken.
            if (float.IsNaN(durability)) durability = 0f;

            Player self = Player.m_localPlayer;
            if (!self)
            {
                // Without a local player the pack is dropped half a unit above where the bench
                // stood.
                Content.DropBackpack(at + Vector3.up * 0.5f, Quaternion.identity,
                    level, crafterId, crafterName, durability, cutter, forge);
                return;
            }
            Give(self, forge, level, crafterId, crafterName, durability, cutter);
        }

        private static void Give(Player player, bool forge, int level,
            long crafterId, string crafterName, float durability, bool hasCutter)
        {
            // The world piece is already gone, so a pack that does not fit
            // is dropped at the player's feet rather than lost.
            Inventory inv = player.GetInventory();
            GameObject prefab = forge ? Content.ForgeItemPrefab : Content.ItemPrefab;
            string noun = forge ? Content.ForgeToken : Content.Token;
            // AddItem is tried only when the prefab exists and the inventory has room; the level
            // becomes the item's quality.
            ItemDrop.ItemData backPack = prefab && inv.CanAddItem(prefab)
                ? inv.AddItem(forge ? Content.ForgeItemName : Content.ItemName, 1, level, 0, crafterId, crafterName)
                : null;
            if (backPack == null)
            {
                Content.DropBackpack(player.transform.position + player.transform.forward * 0.6f + Vector3.up,
                    player.transform.rotation, level, crafterId, crafterName, durability, hasCutter, forge);
                player.Message(MessageHud.MessageType.Center, "$shack_benchpack_full");
                return;
            }
            // Durability and cutter are written onto the stored item after it has been added.
            Content.SetState(backPack, durability, hasCutter);
            Access.UpdateTotalWeight.Invoke(inv);
            player.Message(MessageHud.MessageType.TopLeft, "$msg_added " + noun, 1, backPack.GetIcon());
            // Only a workbench pack is equipped, and only when the setting is on, the utility slot
            // is empty and the pack is not broken.
            if (!forge && Settings.WearAfterPackUp.Value && Access.UtilityItem.Invoke(player) == null
                && !Content.Broken(backPack))
                player.EquipItem(backPack, true);
        }

        private void DropAsItem()
        {
            ZDO zdo = nview && nview.IsValid() ? nview.GetZDO() : null;
            // Crafter values fall back to 0 and "" when there is no valid ZDO.
            Content.DropBackpack(transform.position + Vector3.up * 0.5f, transform.rotation,
                Level, zdo?.GetLong(Content.CrafterIdKey, 0) ?? 0L, zdo?.GetString(Content.CrafterNameKey, "") ?? "",
                Durability, HasCutter, IsForge);
        }

        // ------------------------------------------------------------------
        // Removed in any other way, the bench comes back as the pack instead
        // of its resources.

        [HarmonyPatch(typeof(Game), nameof(Game.Start))]
        private static class Game_Start
        {
            private static void Postfix()
            {
                // The routed reply handler is registered at game start, before any reply can
                // arrive.
                ZRoutedRpc.instance.Register<ZPackage>(PackedRpc, RPC_Packed);
            }
        }

        [HarmonyPatch(typeof(Piece), nameof(Piece.DropResources))]
        private static class Piece_DropResources
        {
            /// <summary>
            /// Returning false skips the original, so a bench drops its pack in place of its build
            /// resources.
            /// </summary>
            private static bool Prefix(Piece __instance)
            {
                PlacedBench bench = __instance.GetComponent<PlacedBench>();
                if (!bench) return true;
                bench.DropAsItem();
                return false;
            }
        }

        // The owner gate also applies to removing the piece with the hammer.
        private static bool removing;

        [HarmonyPatch(typeof(Player), nameof(Player.RemovePiece))]
        private static class Player_RemovePiece
        {
            private static void Prefix() { removing = true; }
            /// <summary>
            /// A Finalizer runs even if RemovePiece throws, so the flag never stays set.
            /// </summary>
            private static void Finalizer() { removing = false; }
        }

        [HarmonyPatch(typeof(Player), nameof(Player.CheckCanRemovePiece))]
        private static class Player_CheckCanRemovePiece
        {
            private static void Postfix(Player __instance, Piece piece, ref bool __result)
            {
                // Acts only during a hammer removal the game has already allowed.
                if (!removing || !__result || !piece) return;
                PlacedBench bench = piece.GetComponent<PlacedBench>();
                if (bench != null && !bench.MayPackUp(__instance, true)) __result = false;
            }
        }
    }
}
