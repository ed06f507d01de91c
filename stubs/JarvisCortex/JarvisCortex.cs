/*
 * Stand-in for the companion Cortex plug-in (JarvisCortex.dll), which is not part of this repo. It
 * serves /branche, the route the launcher's Cortex window asks, and is the example of JarvisApi:
 * the route is added through AjouterRoute, and the other public members are each used once. At its
 * start it writes CLAUDE.md, the AI's instructions, in Documents/Dyson Sphere Program/Jarvis IA, the
 * folder where the launcher's Cortex window starts the AI. The game stand-in loads it from the
 * profile's plugins folder like JarvisDSP.dll.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using JarvisDSP;

namespace JarvisCortex
{
    [BepInPlugin("galmetor.dsp.jarvis.cortex", "Jarvis Cortex", "1.1.0")]
    public class Cortex : BaseUnityPlugin
    {
        void Awake()
        {
            JarvisApi.AjouterRoute("branche", Branche,
                "/branche : le Cortex dit s'il est branché sur la partie ; dire=TEXTE : le fait dire avec la voix de Cortex ; proposer=1 : une question à « oui » ; objet=n : le nom d'un objet");
            // Les consignes de l'IA, dans le dossier où le launcher la lance.
            string dossier = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), "Dyson Sphere Program", "Jarvis IA");
            Directory.CreateDirectory(dossier);
            File.WriteAllText(Path.Combine(dossier, "CLAUDE.md"), "# Cortex\n\nTu es Cortex, le mentor du joueur de Dyson Sphere Program.\n"
                + "Le jeu répond en texte sur http://127.0.0.1:8770/ (GET) :\n"
                + "- /branche : « BRANCHE|oui|<dossier du journal> » quand une partie tourne ; dire=TEXTE le dit au joueur avec ta voix.\n"
                + "- /aide : les commandes du jeu (/resume, /production, /energie...).\n");
        }

        // « BRANCHE|oui » en partie (puis le dossier du journal), « BRANCHE|non » hors partie ;
        // une ligne pour le joueur suit.
        static string Branche(Dictionary<string, string> a)
        {
            if (!JarvisApi.EnPartie()) return "BRANCHE|non\n" + JarvisApi.T("Pas de partie en cours.");
            string v;
            int id;
            if (a.TryGetValue("dire", out v) && v != "") JarvisApi.Dire(v);
            if (a.ContainsKey("proposer"))
                JarvisApi.Proposer(() => JarvisApi.T("Cortex : c'est parti."), () => JarvisApi.T("Cortex : on n'y touche pas."));
            List<PlanetFactory> usines = JarvisApi.Usines().ToList();
            return "BRANCHE|oui|" + JarvisApi.DossierHistorique() + "\n"
                + JarvisApi.T("Cortex branché : {0} planètes exploitées.", JarvisApi.Nombre(usines.Count))
                + (a.TryGetValue("objet", out v) && int.TryParse(v, out id) ? " " + JarvisApi.NomObjet(id) + "." : "");
        }
    }
}
