using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace CysaLia.WorkbenchPack
{
    // The header names the station and, next to a bench that carries a
    // stonecutter, "+ Stonecutter" with the stonecutter's icon beside the
    // station's own.
    internal static class Header
    {
        private static Image cutterIcon;
        private static bool nameAutoSize;
        private static float nameSize = -1f;

        [HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.UpdateRecipe))]
        private static class InventoryGui_UpdateRecipe
        {
            private static void Postfix(InventoryGui __instance, Player player)
            {
                CraftingStation here = player ? player.GetCurrentCraftingStation() : null;
                bool cutter = Stations.TryGet(here, out IBench bench) && bench.HasCutter
                    && Content.StonecutterPiece;

                TMP_Text name = __instance.m_craftingStationName;
                Image icon = __instance.m_craftingStationIcon;
                if (!name || !icon) return;

                // The size the game wants is remembered once, so a long name
                // does not leave the next one small.
                if (nameSize < 0f)
                {
                    nameSize = name.fontSize;
                    nameAutoSize = name.enableAutoSizing;
                }
                if (cutter)
                {
                    name.text = Localization.instance.Localize(here.m_name) + " + "
                        + Localization.instance.Localize(Content.StonecutterPiece.m_name);
                    name.enableAutoSizing = true;
                    name.fontSizeMax = nameSize;
                    name.fontSizeMin = nameSize * 0.5f;
                }
                else if (name.enableAutoSizing != nameAutoSize)
                {
                    name.enableAutoSizing = nameAutoSize;
                    name.fontSize = nameSize;
                }

                // Its own icon, a clone of the station's placed beside it.
                if (cutter && !cutterIcon)
                {
                    cutterIcon = Object.Instantiate(icon, icon.transform.parent);
                    cutterIcon.name = "ShackStonecutterIcon";
                    RectTransform at = icon.rectTransform;
                    cutterIcon.rectTransform.anchoredPosition = at.anchoredPosition
                        + new Vector2(at.rect.width * 0.9f, 0f);
                }
                if (cutterIcon)
                {
                    cutterIcon.gameObject.SetActive(cutter);
                    if (cutter) cutterIcon.sprite = Content.StonecutterPiece.m_icon;
                }
            }
        }
    }
}
