/*
 * Keeps one save name in a per-user text file and uses it to redirect the main menu's Continue
 * button. Three Harmony postfixes write the name: after a successful save, after an exit save, and
 * after any load by name. The Continue prefix reads the name back and checks that the save still
 * exists. It then either loads that save itself or lets the game's own handler run, and every
 * failure or no-change case falls back to that handler.
 */
using System;
using System.IO;
using HarmonyLib;
using UnityEngine;

namespace JarvisDSP
{
    // « Continuer » reprend toujours « LastExit ». Resultat : la partie jouee et sauvegardee sous son nom
    // n'etait pas celle que l'on reprenait. On retient le nom de la derniere sauvegarde ecrite ou chargee,
    // et « Continuer » reprend cette sauvegarde-ci.
    internal static class DernierePartie
    {
        internal static void Installer()
        {
            // Registers every Harmony-attributed method of this class under one id, so nothing is
            // redirected until this runs.
            new Harmony("galmetor.dsp.jarvis.reprendre").CreateClassProcessor(typeof(DernierePartie)).Patch();
        }

        // %APPDATA%\Jarvis DSP\Derniere partie.txt — un fichier pour le poste, pas pour la partie :
        // c'est lui qui dit quelle sauvegarde reprendre.
        private static string Fichier() =>
            Path.Combine(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Jarvis DSP"),
                "Derniere partie.txt");

        private static void Retenir(string nom)
        {
            try
            {
                // A null or empty name is ignored, so the previously remembered save stays in
                // place.
                if (string.IsNullOrEmpty(nom)) return;
                Directory.CreateDirectory(Path.GetDirectoryName(Fichier()));
                // Overwrites the whole file, so only the most recent name is kept.
                File.WriteAllText(Fichier(), nom);
            }
            catch (Exception) { }  // un reglage, jamais une panne : on reste au jeu
        }

        internal static string Lire()
        {
            try
            {
                if (!File.Exists(Fichier())) return null;
                // Trim drops surrounding whitespace; an empty result or a name whose save no
                // longer exists yields null, the same as a missing file or a read error.
                string n = File.ReadAllText(Fichier()).Trim();
                // Une sauvegarde effacee depuis : on retombe sur « LastExit » plutot que de reprendre dans le vide.
                return n != "" && GameSave.SaveExist(n) ? n : null;
            }
            catch (Exception) { return null; }
        }

        // ---------------------------------------------------------------------------------------
        // « Continuer » : la sauvegarde retenue plutot que « LastExit ».
        // Prefix : on charge nous-memes la sauvegarde retenue et le jeu ne charge pas « LastExit ».
        // ---------------------------------------------------------------------------------------
        [HarmonyPrefix, HarmonyPatch(typeof(UIMainMenu), "OnContinueButtonClick")]
        private static bool Continuer(UIMainMenu __instance)
        {
            try
            {
                var traverse = Traverse.Create(__instance).Field("locked");
                // Returning true lets the game's original handler run; returning false skips it.
                if (traverse.GetValue<bool>()) return true;                      // le jeu fait ce qui lui revient

                string nom = Lire();
                // The exit-save name also takes the normal path, since the original handler would
                // load that same save anyway.
                if (nom == null || nom == GameSave.LastExit) return true;        // rien a changer, joue comme d'habitude
                var desc = GameSave.LoadGameDesc(nom);                           // la description de la sauvegarde retenue
                if (desc == null) return true;

                Debug.Log("Jarvis, reprendre : « Continuer » charge « " + nom + " »");
                // StartGame also fires the Chargee postfix below, which writes the same name back
                // to the file.
                DSPGame.StartGame(nom);
                DSPGame.WillEnableSandboxTools = desc.isSandboxMode;
                DSPGame.LoadWithGoalLevel = desc.goalLevel;
                // Once locked is set, a second click meets the check above and is handed to the
                // game's own handler.
                traverse.SetValue(true);
                DSPGame.RecordPlayVersion();
                return false;
            }
            catch (Exception)
            {
                return true;  // une reprise ratee retombe sur « Continuer » ordinaire — mieux qu'un bouton mort
            }
        }

        // ---------------------------------------------------------------------------------------
        // Memoriser la sauvegarde faite, la derniere quittee et la derniere chargee, sous son nom.
        // ---------------------------------------------------------------------------------------
        [HarmonyPatch(typeof(GameSave), nameof(GameSave.SaveCurrentGame)), HarmonyPostfix]
        private static void Sauvee(string saveName, bool __result) { if (__result) Retenir(saveName); }

        /// <summary>
        /// Records the exit-save name, so the next Continue finds it equal to LastExit and takes
        /// the normal path.
        /// </summary>
        [HarmonyPatch(typeof(GameSave), nameof(GameSave.SaveAsLastExit)), HarmonyPostfix]
        private static void Quittee() => Retenir(GameSave.LastExit);

        /// <summary>
        /// The string overload covers every load by name, including the one Continuer starts.
        /// </summary>
        [HarmonyPatch(typeof(DSPGame), nameof(DSPGame.StartGame), new[] { typeof(string) }), HarmonyPostfix]
        private static void Chargee(string _loadFile) => Retenir(_loadFile);  // « Reprendre la dernière partie » et les autres
    }
}
