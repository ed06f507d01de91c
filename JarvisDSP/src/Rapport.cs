/*
 * Routes a player's text command, given as a path plus a key/value argument map, to the matching
 * report or order and returns the text answer. It also builds the per-item production totals that
 * several reports use. Repondre answers help and five extension paths even with no game running,
 * refuses every other path until EnPartie holds, then dispatches on the path, tries the extension
 * routes, and finally returns an unknown-command message followed by the help. Analyser gathers
 * the factories, has the game's statistics recompute extra info for them, and sums rates,
 * reference speeds and storage counts per item id. Static fields keep state between calls, such as
 * the cached set of duplicated item names.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace JarvisDSP
{
    /// <summary>
    /// Analyses de la partie en cours et ordres au combat spatial. Lecture sauf /itineraire,
    /// /combat, /annuler et /reboucher.
    /// </summary>
    internal static partial class Rapport
    {
        private const double PorteeEspace = 72000.0;
        private const double VitesseGraine = 1200.0;
        private const int NiveauExploration = 3;
        private const int FonctionExploration = 23;
        private const int NiveauJeune = 5;
        private const double BaliseAtteinte = 40.0;
        private const double StationAtteinte = 40.0;
        private const double RappelStation = 15.0;
        private const double EcartStation = 50.0;
        private const int Fondation = 1131;
        private const int Entrepot = 2102;
        private const int EntrepotMk1 = 2101;
        private const int Reservoir = 2106;
        private const int StationInter = 2104;
        private const int AccumulateurPlein = 2207;
        private const int CleDetecte = 3500000;
        private const int CleTrouve = 3520000;
        /// <summary>
        /// Built on the first NomObjet call and kept afterwards; holds every item name that more
        /// than one item prototype carries.
        /// </summary>
        private static HashSet<string> doublons;
        private static int devinee;
        private static Func<string> defaire;
        private static GameData defairePour;
        private static GameData assautsPour;
        private static double tempsAssauts;
        private static Dictionary<int, long> depart;
        private static GameData departPour;
        private static bool combatAvant;
        private static int secondes;
        private static int palierPertes;
        private static bool batimentsPerdus;
        private static Bilan bilan;
        private static GameData bilanPour;
        private static bool tropLoinDit;
        private static bool horsPortee;
        private static bool poursuiteSol;
        private static bool poursuiteCentre;
        private static int poursuiteRuche;
        private static GameData poursuitePour;
        private static int dernierePlanete;
        private static int planetePrecedente;
        private static GameData dernierePour;
        private static int evasion;
        private static int evasionSecondes;
        private static GameData evasionPour;
        private static Func<string> proposition;
        private static GameData propositionPour;
        private static DateTime propositionFin;
        private static Func<string> refus;
        private static Func<string> refusDe;
        private static int suivie;
        private static int suivieCible;
        private static GameData suiviePour;
        private static double suivieDistance;
        private static DateTime chasse;
        private static GameData grainesPour;
        private static double grainesTemps;
        private static int tourGraines;
        private static GameData occupeesPour;
        private static double occupeesTemps;
        private static int tourNettoyage;
        private static int purgeCible;
        private static GameData purgePour;
        private static int baliseVisee;
        private static GameData baliseVueDans;
        private static bool baliseAnnoncee;
        private static int stationAstre;
        private static int stationVisee;
        private static GameData stationVueDans;
        private static bool stationAnnoncee;
        private static DateTime stationRappel;
        private static double stationDistance;
        private static string dernierBilan;
        private static GameData espaceDe;

        /// <summary>
        /// True only when a game instance and game data both exist, the game is running and it is
        /// not the menu demo; Repondre checks this before any route that reads game data.
        /// </summary>
        public static bool EnPartie()
        {
            return GameMain.instance != null && GameMain.data != null && GameMain.isRunning && !GameMain.instance.isMenuDemo;
        }

        // ==== routes ====

        public static string Repondre(string chemin, Dictionary<string, string> a)
        {
            // Help is returned before the game check, so an empty path or "aide" works from the
            // main menu too.
            if (chemin == "" || chemin == "aide") return Aide();
            Func<Dictionary<string, string>, string> ext;
            // These five paths reach a registered extension before the game check, so they answer
            // outside a game. If none is registered they fall through: outside a game they get the
            // no-game message, and in a game the switch has no case for them, so they end at the
            // unknown-command reply.
            if ((chemin == "fiche" || chemin == "erreurs" || chemin == "voix" || chemin == "guide" || chemin == "branche")
                && JarvisApi.routes.TryGetValue(chemin, out ext)) return ext(a);
            if (!EnPartie()) return T("Aucune partie en cours (menu principal ou chargement).");
            // A missing planet argument is passed on as an empty string to every route that takes
            // one.
            string planete = Arg(a, "planete", "");
            switch (chemin)
            {
                case "resume": return Resume();
                // The duration and sort order are passed as raw strings, while max goes through
                // Entier, so max=0, max=-3 or max=abc all become 25.
                case "production": return Production(Analyser(planete), Arg(a, "duree", "10"), Arg(a, "tri", "deficit"), Entier(a, "max", 25));
                case "goulots": return Goulots(Analyser(planete), Entier(a, "max", 20));
                case "objet": return DetailObjet(Arg(a, "nom", ""));
                case "energie": return Energie(planete, true);
                case "stations": return Stations(Arg(a, "objet", ""), planete, Entier(a, "max", 30));
                case "menace": return Menace(true);
                case "recherche": return Recherche();
                case "minerais": return Minerais(planete, Entier(a, "max", 25));
                case "filon": return Filon(Entier(a, "max", 2));
                // Repeated names have already been given a suffix by NomObjet, so Distinct only
                // merges entries whose final text is identical.
                case "noms": return "NOMS\n" + string.Join("\n", LDB.items.dataArray.Select(p => NomObjet(p.ID)).Distinct().ToArray());
                case "sphere": return Sphere();
                case "itineraire": return Itineraire(a);
                case "lieux": return ListeLieux();
                case "balises": return ListeBalises(a);
                case "combat": return Combat(a);
                case "annuler": return Annuler();
                case "ressource": return ChercherRessource(Arg(a, "nom", ""));
                case "prevu": return PrevuReel();
                case "ou": return Ou(a);
                // Both answers call the bool overload of Repondre, not this string overload.
                case "oui": return Repondre(true);
                case "non": return Repondre(false);
                // Any non-empty value turns the flag on, so base=0 still counts as true.
                case "mesplanetes": return MesPlanetes(Arg(a, "base", "") != "");
                case "graines": return RapportGraines(Arg(a, "cap", "") != "");
                case "defense": return Defense();
                case "purge": return Purge(Arg(a, "depart", ""), Arg(a, "fin", "") != "");
                case "reboucher": return Reboucher();
                case "touches": return Touches();
                case "touche": return Touche(Entier(a, "id", 0));
            }
            Func<Dictionary<string, string>, string> ext2;
            // Extension routes are tried only after every built-in case, so an extension cannot
            // take over a built-in path name apart from the five listed above.
            if (JarvisApi.routes.TryGetValue(chemin, out ext2)) return ext2(a);
            return "Commande inconnue.\n" + Aide();
        }

        private static string Aide()
        {
            // The name and version at the top of the help are read from the BepInPlugin attribute
            // on JarvisPlugin, so they match the plugin's declared values.
            BepInPlugin m = (BepInPlugin)System.Attribute.GetCustomAttribute(typeof(JarvisPlugin), typeof(BepInPlugin));
            return m.Name + " " + m.Version + @" (lecture seule, sauf /itineraire, /combat, /annuler, et /reboucher, /exploiter, /betonner puis /oui)
/resume : vue d'ensemble (commencer par là)
/goulots?planete=&max= : ce qui bloque les machines, avec la cause
/production?duree=1|10|60&tri=deficit|volume|nom&planete=&max=
/objet?nom= : un objet, planète par planète
/energie?planete=
/stations?objet=&planete=&max=
/minerais?planete=&max= : filons exploités et durée restante
/filon?max= : les filons les plus proches d'Icarus, avec durée restante
/evolution?heures=2&quoi=menace|energie|production|goulots|filons&objet=&max= : ce qui a changé (journal local)
/annonces?depuis=N : annonces du jeu (pour la voix)
/ressource?nom=OBJET : planète la plus proche qui en a   /prevu : prévu contre réel
/ou?produit=OBJET ou ?trouve=OBJET   /mesplanetes (?base=1)   /graines (?cap=1 : pose le repère)   /oui et /non : réponse du joueur à la dernière question
/itineraire?vers=NOM ou ?annule=1 : pose ou retire le repère ; sans argument : distance et temps restant
    aussi ?menace=8 (base #8) ou ?menace=pire, ?ruche=proche|alpha..., ?devant=1, ?balise=NOM ou proche
/balises : balises holographiques (?ou=NOM|proche|visee : distance et côté)
/combat?ordre=mode|quitter|lancer (&unites=toutes|moitie|spatiale|deux|A)|rappeler|rentrer|evasion|attaquer (&cible=graine|relais|bases|noyau|usines|tourelles|recepteurs|boucliers|ponts|flotte, &ruche=alpha) ; lecture seule : etat|rapport|pertes|reserves|scan (&ruche=alpha ou &lieu=sol)   /annuler : défait le dernier ordre
/defense : tourelles, bouclier et bases de la planète où l'on est
/purge : nettoyer le système où l'on est (&depart=ruche|planetes, &fin=1). Propose la cible suivante quand une tombe
/touches : toutes les touches du joueur   /touche?id=
/reboucher : compte les trous des bases rasées de la planète où l'on est et demande ; /oui = les comble (ÉCRIT dans la partie, fondations et sable du joueur)
/lieux : planètes et étoiles (* = connues)
/recherche   /menace   /sphere
" + JarvisApi.AideExtensions();
        }

        // ==== analyse de la production ====

        private static string Arg(Dictionary<string, string> a, string k, string def) { string v; return a.TryGetValue(k, out v) ? v : def; }

        /// <summary>
        /// Any value that is missing, not an integer, zero or negative falls back to def, so only
        /// strictly positive numbers are kept.
        /// </summary>
        private static int Entier(Dictionary<string, string> a, string k, int def)
        {
            int v; return int.TryParse(Arg(a, k, ""), out v) && v > 0 ? v : def;
        }

        private static string NomObjet(int id)
        {
            // An id with no item prototype is shown as "#" followed by the id, e.g. 9999 gives
            // "#9999".
            ItemProto p = LDB.items.Select(id);
            if (p == null) return "#" + id;
            if (doublons == null) doublons = new HashSet<string>(LDB.items.dataArray.GroupBy(x => x.name).Where(g => g.Count() > 1).Select(g => g.Key));
            // A name shared by several items gets " (transformé)" when the item has at least one
            // recipe and " (brut)" otherwise, so the two versions can be told apart; a unique name
            // is returned unchanged.
            return doublons.Contains(p.name) ? p.name + (p.recipes != null && p.recipes.Count > 0 ? " (transformé)" : " (brut)") : p.name;
        }

        // Reprises pour les branches ajoutées par les extensions, qui vivent dans une autre classe.
        internal static string NomObjetPublic(int id) { return NomObjet(id); }
        /// <summary>
        /// Passes an empty planet filter, the same value Repondre sends when the player gives no
        /// planet.
        /// </summary>
        internal static IEnumerable<PlanetFactory> UsinesPubliques() { return Usines(""); }

        private static void Plus(Dictionary<string, int> d, string k)
        {
            // A missing key reads as 0 through TryGetValue, so the first call for a key stores 1
            // and each later call adds one.
            int n; d.TryGetValue(k, out n); d[k] = n + 1;
        }

        private static string Pire(Dictionary<string, int> d)
        {
            // Returns the key with the highest count, or "" when nothing was counted.
            return d.Count == 0 ? "" : d.OrderByDescending(k => k.Value).First().Key;
        }

        private static void Attendre(Objet x)
        {
            // Counts one more waiting case on the item and adds it to the current planeteLue entry
            // in AttenduSur, so the worst planet can later be picked with Pire.
            x.Attendu++;
            Plus(x.AttenduSur, planeteLue);
        }

        private static string NomPlanete(PlanetFactory f) { return f.planet.displayName; }

        private static Dictionary<int, Objet> Analyser(string planete)
        {
            // The factory sequence is copied into a list because it is walked twice below, and a
            // recalculation is always requested.
            return Analyser(Usines(planete).ToList(), true);
        }

        /// <summary>
        /// With recalculer false the extra-info step is skipped and the reference speeds already
        /// held by the statistics are read as they are.
        /// </summary>
        private static Dictionary<int, Objet> Analyser(List<PlanetFactory> usines, bool recalculer)
        {
            Dictionary<int, Objet> g = new Dictionary<int, Objet>();
            ProductionStatistics ps = GameMain.statistics.production;
            if (recalculer)
            {
                // Every factory is registered with the extra-info calculator before a single
                // CalculateImmediately call, so the reference speeds read below cover all of them.
                foreach (PlanetFactory f in usines) ps.extraInfoCalculator.AddFactory(f.index);
                ps.extraInfoCalculator.CalculateImmediately();
            }
            foreach (PlanetFactory f in usines)
            {
                // A factory whose statistics slot is null is skipped entirely, including its
                // Machines pass.
                FactoryProductionStat s = ps.factoryStatPool[f.index];
                if (s != null)
                {
                    // The loop starts at slot 1 and stops before productCursor, so slot 0 and
                    // slots past the cursor are never read.
                    for (int i = 1; i < s.productCursor; i++)
                    {
                        ProductStat p = s.productPool[i];
                        // Null slots and slots with a zero or negative item id carry no item and
                        // are skipped.
                        if (p == null || p.itemId <= 0) continue;
                        Objet o = Obtenir(g, p.itemId);
                        // For each of the three windows t, production reads total[t+1] and
                        // consumption reads total[t+8], each divided by Durees[t]; for t=0 that is
                        // total[1] and total[8] over Durees[0]. The rates are added with +=, so an
                        // item made on several planets gets the sum of their rates.
                        for (int t = 0; t < 3; t++) { o.Prod[t] += p.total[t + 1] / (double)Durees[t]; o.Cons[t] += p.total[t + 8] / (double)Durees[t]; }
                        // Reference speeds and the storage, import and export counts are also
                        // summed over all the factories analysed.
                        o.RefProd += p.refProductSpeed; o.RefCons += p.refConsumeSpeed;
                        o.Stock += p.storageCount; o.Import += p.importStorageCount; o.Export += p.exportStorageCount;
                    }
                    // Machines runs once per factory on the same dictionary, after that factory's
                    // product statistics have been added to it.
                    Machines(f, g);
                }
            }
            return g;
        }
    }
}
