using HarmonyLib;
using UnityEngine;

namespace CysaLia.WorkbenchPack
{
    // Packing a placed bench up takes time, shown with the game's own action
    // progress bar. When it completes, the bench and its partner (if any) are
    // asked to pack up.
    internal static class PackingUp
    {
        private const float ExtraReach = 1f;
        private const string Animation = "equipping";

        // The bench being packed up; null when nothing is in progress.
        private static PlacedBench bench;
        private static bool animating;
        private static float elapsed;

        private static float Duration
        {
            get
            {
                float clip = Content.ItemPrefab
                    ? Content.ItemPrefab.GetComponent<ItemDrop>().m_itemData.m_shared.m_equipDuration : 1f;
                return Mathf.Max(1f, clip);
            }
        }

        public static bool Active => bench;

        public static void Start(Player player, PlacedBench target)
        {
            if (bench == target || !target.MayStartPackUp(player)) return;
            Stop(player);

            bench = target;
            elapsed = 0f;
            progress.m_duration = Duration;
            progress.m_progressText = "$shack_benchpack_packing " + target.Token;
            Access.Zanim.Invoke(player)?.SetBool(Animation, true);
            animating = true;
            player.m_equipStartEffects.Create(player.transform.position, Quaternion.identity, null);
        }

        private static void Stop(Player player)
        {
            if (animating && player) Access.Zanim.Invoke(player)?.SetBool(Animation, false);
            animating = false;
            bench = null;
        }

        public static void Update()
        {
            if (object.ReferenceEquals(bench, null)) return;
            Player player = Player.m_localPlayer;
            CraftingStation station = bench ? bench.GetComponent<CraftingStation>() : null;
            if (!player || player.IsDead() || !station || player.InAttack()
                || Vector3.Distance(player.transform.position, bench.transform.position)
                    > station.m_useDistance + ExtraReach)
            {  Stop(player); return; }

            elapsed += Time.deltaTime;
            if (elapsed < progress.m_duration) return;

            // The bench that was asked packs up; its partner only if this
            // player may pack it up too.
            PlacedBench asked = bench, theOther = bench.Partner();
            Stop(player);
            asked.RequestPackUp(player);
            if (theOther && theOther.MayPackUp(player, false))
                theOther.RequestPackUp(player);
        }

        private static readonly Player.MinorActionData progress = new Player.MinorActionData();

        [HarmonyPatch(typeof(Player), nameof(Player.GetActionProgress),
            new[] { typeof(string), typeof(float), typeof(Player.MinorActionData) },
            new[] { ArgumentType.Out, ArgumentType.Out, ArgumentType.Out })]
        private static class Player_GetActionProgress
        {
            // Only when no other action has claimed the bar.
            private static void Postfix(Player __instance,
                ref string name, ref float progress, ref Player.MinorActionData data)
            {
                if (!Active || __instance != Player.m_localPlayer || !string.IsNullOrEmpty(name)) return;
                name = PackingUp.progress.m_progressText;
                progress = Mathf.Clamp01(elapsed / PackingUp.progress.m_duration);
                data = PackingUp.progress;
            }
        }
    }
}
