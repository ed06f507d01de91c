/*
 * Hides, per item, the missing-item and waste warnings from the focus-detail drawing without
 * deleting them. The prefix on `DrawFocusDetail` zeroes the state of the matching pool slots and
 * records their index and old state, and the postfix writes those states back, so the warnings are
 * blank only during that one call. A right click (button hook) or left click (hit test in
 * `_OnUpdate`) on a warning-window entry toggles its item in `masques`, and `Estomper` dims the
 * icon to match. `Installer` must run once for any of this to take effect.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using BepInEx.Logging;

namespace JarvisDSP
{
    // On ne masque pas l'alerte elle-même, mais son affichage : le temps du dessin du détail, les alertes « objet manquant » ou « déchet » des objets masqués sont éteintes, puis rallumées.
    /// <summary>
    /// On ne masque pas l'alerte elle-même, mais son affichage : le temps du dessin du détail, les alertes « objet manquant » ou « déchet » des objets masqués sont éteintes, puis rallumées.
    /// </summary>
    internal static class AlertesMasquees
    {
        private const int SignalObjetManquant = 405;
        private const int SignalDechet = 406;

        // Les objets masqués, par partie (vidés à un changement de partie).
        private static readonly HashSet<int> masques = new HashSet<int>();

        // Les deux pendant le dessin du détail, le temps d'y retoucher.
        private static readonly List<int> eteintes = new List<int>();
        /// <summary>
        /// `eteintes` and `etats` are parallel lists: position i holds a pool index and its
        /// original state. The postfix depends on this pairing.
        /// </summary>
        private static readonly List<int> etats = new List<int>();
        /// <summary>
        /// Compared by reference with the `WarningSystem`'s `gameData`, so a new game object clears
        /// the masked items.
        /// </summary>
        private static object partie;

        // La liste des alertes du jeu, pour viser celle qu'on a cliquée.
        private static readonly FieldInfo champObjets = AccessTools.Field(typeof(UIWarningWindow), "itemEntries");

        private static readonly ManualLogSource journal = BepInEx.Logging.Logger.CreateLogSource("Jarvis alertes");
        private static readonly HashSet<UIWarningItemEntry> branchees = new HashSet<UIWarningItemEntry>();

        private static List<UIWarningItemEntry> objetsDe(UIWarningWindow w)
        {
            // Returns null when the field was not found or does not hold a
            // `List<UIWarningItemEntry>`, and callers skip their work in that case.
            return champObjets == null ? null : champObjets.GetValue(w) as List<UIWarningItemEntry>;
        }

        internal static void Installer() { new Harmony("galmetor.dsp.jarvis.alertes").CreateClassProcessor(typeof(AlertesMasquees)).Patch(); }

        // Au dessin : les alertes des objets masqués sont éteintes le temps du dessin.
        [HarmonyPrefix]
        [HarmonyPatch(typeof(WarningSystem), nameof(WarningSystem.DrawFocusDetail))]
        private static void AvantDessin(WarningSystem __instance)
        {
            // Cleared first so that an early return below leaves nothing for the postfix to
            // restore.
            eteintes.Clear(); etats.Clear();
            // Une nouvelle partie repart sur des objets masqués vierges.
            if (!ReferenceEquals(partie, __instance.gameData)) { partie = __instance.gameData; masques.Clear(); }
            if (masques.Count == 0 || __instance.warningPool == null) return;
            WarningData[] pool = __instance.warningPool;
            // Slot 0 is never examined, and scanning stops before `warningCursor`. A slot whose id
            // differs from its index, or whose state is 0 or less, is unused.
            for (int i = 1; i < __instance.warningCursor; i++)
            {
                if (pool[i].id != i || pool[i].state <= 0) continue;
                if (pool[i].signalId != SignalObjetManquant && pool[i].signalId != SignalDechet) continue;
                // For these two signals `detailId1` is compared against the same item IDs that the
                // click handlers store from the entry's `detailId1`.
                if (!masques.Contains(pool[i].detailId1)) continue;
                eteintes.Add(i); etats.Add(pool[i].state);
                // A state of 0 matches the test above that treats a slot as unused, for as long as
                // the draw lasts.
                pool[i].state = 0;
            }
        }

        [HarmonyPostfix]
        [HarmonyPatch(typeof(WarningSystem), nameof(WarningSystem.DrawFocusDetail))]
        private static void ApresDessin(WarningSystem __instance)
        {
            WarningData[] pool = __instance.warningPool;
            for (int i = 0; i < eteintes.Count; i++)
                if (pool != null && eteintes[i] < pool.Length) pool[eteintes[i]].state = etats[i];
            eteintes.Clear(); etats.Clear();
        }

        // Brancher le clic sur les lignes qui viennent de s'afficher.
        private static void Brancher(UIWarningItemEntry e)
        {
            // `Refresh` runs many times per entry, so `branchees` ensures the handler is added
            // only once. With two handlers, one click would toggle the item twice and change
            // nothing.
            if (e.button == null || branchees.Contains(e)) return;
            if (branchees.Count == 0) journal.LogInfo("Alertes : liste des objets affichée, clic droit branché");
            branchees.Add(e);
            e.button.onRightClick += (_x =>
            {
                // Le detailId1 de l'entrée : l'objet que la ligne nomme.
                if (e.detailId1 <= 0) return;
                // `Remove` returns true when the item was masked, so m is true exactly when the
                // item was absent and must now be added.
                bool m = !masques.Remove(e.detailId1);
                if (m) masques.Add(e.detailId1);
                journal.LogInfo("Alertes : objet " + e.detailId1 + (m ? " masqué" : " remis"));
                Estomper(e);
            });
        }

        // À chaque rafraîchissement d'une ligne : on la branche et on l'éclaire.
        [HarmonyPatch(typeof(UIWarningItemEntry), nameof(UIWarningItemEntry.Refresh))]
        [HarmonyPostfix]
        private static void ApresRefresh(UIWarningItemEntry __instance) { Brancher(__instance); Estomper(__instance); }

        // Clic gauche sur une ligne de la fenêtre d'alertes.
        [HarmonyPostfix]
        [HarmonyPatch(typeof(UIWarningWindow), "_OnUpdate")]
        private static void ClicFenetre(UIWarningWindow __instance)
        {
            // `GetMouseButtonDown` is true only on the frame the button goes down, so a held click
            // toggles just once.
            if (!Input.GetMouseButtonDown(0) || objetsDe(__instance) == null) return;
            foreach (UIWarningItemEntry e in objetsDe(__instance))
            {
                if (e == null || !e.gameObject.activeInHierarchy || e.detailId1 <= 0) continue;
                // The hit test uses the window's `uiCam`, and inactive entries or entries without
                // an item were already skipped.
                if (e.rectTrans == null || !RectTransformUtility.RectangleContainsScreenPoint(e.rectTrans, Input.mousePosition, __instance.uiCam)) continue;
                bool m = !masques.Remove(e.detailId1);
                if (m) masques.Add(e.detailId1);
                journal.LogInfo("Alertes : objet " + e.detailId1 + (m ? " masqué" : " remis") + " (clic gauche)");
                Estomper(e);
                // At most one entry is toggled per click, even if rectangles overlap.
                break;
            }
        }

        private static void Estomper(UIWarningItemEntry e)
        {
            if (e.iconImage1 == null) return;
            Color c = e.iconImage1.color;
            // A masked item's icon drops to a quarter opacity, otherwise it is fully opaque. The
            // colour channels are kept unchanged.
            c.a = masques.Contains(e.detailId1) ? 0.25f : 1f;
            e.iconImage1.color = c;
        }
    }
}
