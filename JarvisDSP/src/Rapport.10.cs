/*
 * Answers text commands with reports and reads factory statistics into per-item totals. Repondre
 * takes a command path and an argument dictionary: help and "fiche" work without a game, every
 * other command needs a running game and goes through the switch, then through the extension
 * routes in JarvisApi, and otherwise gets the help text. Analyser can first make the game
 * recompute its extra statistics for the chosen factories. It then sums, per item, production and
 * consumption over three windows, reference speeds and storage counts, and lets Machines add to
 * the same dictionary. Many static fields are paired with a GameData field, which ties that cached
 * state to one game data instance.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace JarvisDSP
{
    // Rapport : le coeur métier. Savoir ce qu'on fabrique, ce qui bloque, d'où vient le manque,
    // et où trouver le brut.
    internal static partial class Rapport
    {
        private const double PorteeEspace = 72000;
        private const double VitesseGraine = 1200;
        private const int NiveauExploration = 3;
        private const int FonctionExploration = 23;
        private const int NiveauJeune = 5;
        private const double BaliseAtteinte = 40;
        private const double StationAtteinte = 40;
        private const double RappelStation = 15;
        private const double EcartStation = 50;
        private const int Fondation = 1131;

        /// <summary>
        /// Item names carried by more than one item; built on the first NomObjet call and kept for
        /// the rest of the process.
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

        /// <summary>
        /// True only when the game object and its data exist, the game is running, and the menu
        /// demo scene is not the one loaded.
        /// </summary>
        public static bool EnPartie()
        {
            return GameMain.instance != null && GameMain.data != null && GameMain.isRunning && !GameMain.instance.isMenuDemo;
        }
        public static string Repondre(string chemin, Dictionary<string, string> a)
        {
            // An empty path and "aide" return help even from the main menu.
            if (chemin == "" || chemin == "aide") return Aide();
            Func<Dictionary<string, string>, string> bond;
            // "fiche" is tried before the game check so it can answer outside a game; if no route
            // is registered, it falls through and ends as an unknown command.
            if (chemin == "fiche" && JarvisApi.routes.TryGetValue("fiche", out bond)) return bond(a);
            if (!EnPartie()) return T("Aucune partie en cours (menu principal ou chargement).");
            // Planet filter is read once for every command below; it is empty when absent.
            string p = Arg(a, "planete", "");
            switch (chemin)
            {
                case "resume": return Resume();
                // Defaults are a duration of "10", a sort of "deficit" and 25 lines; Entier turns
                // a zero or negative max into the default.
                case "production": return Production(Analyser(p), Arg(a, "duree", "10"), Arg(a, "tri", "deficit"), Entier(a, "max", 25));
                case "goulots": return Goulots(Analyser(p), Entier(a, "max", 20));
                case "objet": return DetailObjet(Arg(a, "nom", ""));
                case "energie": return Energie(p, true);
                case "stations": return Stations(Arg(a, "objet", ""), p, Entier(a, "max", 30));
                case "menace": return Menace(true);
                case "recherche": return Recherche();
                case "minerais": return Minerais(p, Entier(a, "max", 25));
                case "filon": return Filon(Entier(a, "max", 2));
                case "noms": // tous les noms d'objets
                    // Distinct runs after NomObjet adds its suffix, so two same-named items that
                    // are both raw collapse into one line.
                    return "NOMS\n" + string.Join("\n", LDB.items.dataArray.Select(q => NomObjet(q.ID)).Distinct().ToArray());
                case "sphere": return Sphere();
                case "itineraire": return Itineraire(a);
                case "lieux": return ListeLieux();
                case "balises": return ListeBalises(a);
                case "combat": return Combat(a);
                case "annuler": return Annuler();
                case "ressource": return ChercherRessource(Arg(a, "nom", ""));
                case "prevu": return PrevuReel();
                case "ou": return Ou(a);
                // "oui" and "non" go to the bool overload of Repondre, which answers the player's
                // pending question.
                case "oui": return Repondre(true);
                case "non": return Repondre(false);
                // Any non-empty value counts as set, so "base=0" still turns the option on.
                case "mesplanetes": return MesPlanetes(Arg(a, "base", "") != "");
                case "graines": return RapportGraines(Arg(a, "cap", "") != "");
                case "defense": return Defense();
                case "purge": return Purge(Arg(a, "depart", ""), Arg(a, "fin", "") != "");
                case "reboucher": return Reboucher();
                case "touches": return Touches();
                case "touche": return Touche(Entier(a, "id", 0));
            }
            // Extension routes are checked after the built-in commands, so an extension registered
            // under a built-in name is never reached.
            if (JarvisApi.routes.TryGetValue(chemin, out bond)) return bond(a);
            return "Commande inconnue.\n" + Aide();
        }
        private static string Aide()
        {
            // The help header takes its name and version from the BepInPlugin attribute on
            // JarvisPlugin.
            var info = (BepInEx.BepInPlugin)System.Attribute.GetCustomAttribute(typeof(JarvisPlugin), typeof(BepInEx.BepInPlugin));
            return info.Name + " " + info.Version + " (lecture seule, sauf /itineraire, /combat, /annuler, et /reboucher, /exploiter, /betonner puis /oui)\n"
                 + "/resume : vue d'ensemble (commencer par là)\n"
                 + "/goulots?planete=&max= : ce qui bloque les machines, avec la cause\n"
                 + "/production?duree=1|10|60&tri=deficit|volume|nom&planete=&max=\n"
                 + "/objet?nom= : un objet, planète par planète\n"
                 + "/energie?planete=\n"
                 + "/stations?objet=&planete=&max=\n"
                 + "/minerais?planete=&max= : filons exploités et durée restante\n"
                 + "/filon?max= : les filons les plus proches d'Icarus, avec durée restante\n"
                 + "/evolution?heures=2&quoi=menace|energie|production|goulots|filons&objet=&max= : ce qui a changé (journal local)\n"
                 + "/annonces?depuis=N : annonces du jeu (pour la voix)\n"
                 + "/ressource?nom=OBJET : planète la plus proche qui en a   /prevu : prévu contre réel\n"
                 + "/ou?produit=OBJET ou ?trouve=OBJET   /mesplanetes (?base=1)   /graines (?cap=1 : pose le repère)   /oui et /non : réponse du joueur à la dernière question\n"
                 + "/itineraire?vers=NOM ou ?annule=1 : pose ou retire le repère ; sans argument : distance et temps restant\n"
                 + "    aussi ?menace=8 (base #8) ou ?menace=pire, ?ruche=proche|alpha..., ?devant=1, ?balise=NOM ou proche\n"
                 + "/balises : balises holographiques (?ou=NOM|proche|visee : distance et côté)\n"
                 + "/combat?ordre=mode|quitter|lancer (&unites=toutes|moitie|spatiale|deux|A)|rappeler|rentrer|evasion|attaquer (&cible=graine|relais|bases|noyau|usines|tourelles|recepteurs|boucliers|ponts|flotte, &ruche=alpha) ; lecture seule : etat|rapport|pertes|reserves|scan (&ruche=alpha ou &lieu=sol)   /annuler : défait le dernier ordre\n"
                 + "/defense : tourelles, bouclier et bases de la planète où l'on est\n"
                 + "/purge : nettoyer le système où l'on est (&depart=ruche|planetes, &fin=1). Propose la cible suivante quand une tombe\n"
                 + "/touches : toutes les touches du joueur   /touche?id=\n"
                 + "/reboucher : compte les trous des bases rasées de la planète où l'on est et demande ; /oui = les comble (ÉCRIT dans la partie, fondations et sable du joueur)\n"
                 + "/lieux : planètes et étoiles (* = connues)\n"
                 + "/recherche   /menace   /sphere\n" + JarvisApi.AideExtensions();
        }
        /// <summary>
        /// Falls back to the default only when the key is missing; a key present with an empty
        /// value returns the empty string.
        /// </summary>
        private static string Arg(Dictionary<string, string> a, string k, string def)
        {
            string v;
            return a.TryGetValue(k, out v) ? v : def;
        }
        /// <summary>
        /// "max=7" gives 7, while "max=0", "max=-3", "max=abc" or no max all give the default.
        /// </summary>
        private static int Entier(Dictionary<string, string> a, string k, int def)
        {
            int n;
            return int.TryParse(Arg(a, k, ""), out n) && n > 0 ? n : def;
        }
        // Un nom peut être partagé : on précise alors brut ou transformé.
        private static string NomObjet(int id)
        {
            // An id unknown to LDB is shown as "#" plus the id, for example "#9999".
            var pr = LDB.items.Select(id);
            if (pr == null) return "#" + id;
            // The duplicate set is built lazily, once, by grouping every item by name and keeping
            // the groups with more than one member.
            if (doublons == null)
            {
                doublons = new HashSet<string>(LDB.items.dataArray.GroupBy(x => x.name).Where(g => g.Count() > 1).Select(g => g.Key));
            }
            // Only shared names get a suffix: an item whose recipe list is null or empty is marked
            // " (brut)", any other " (transformé)", so a pair named X reads "X (brut)" and "X
            // (transformé)".
            return doublons.Contains(pr.name) ? pr.name + ((pr.recipes == null || pr.recipes.Count == 0) ? " (brut)" : " (transformé)") : pr.name;
        }
        // ---- Lecture des usines ------------------------------------------------------------
        internal static string NomObjetPublic(int id) { return NomObjet(id); }
        /// <summary>
        /// Exposes every factory, since it passes an empty planet filter to Usines.
        /// </summary>
        internal static IEnumerable<PlanetFactory> UsinesPubliques() { return Usines(""); }
        private static string NomPlanete(PlanetFactory f) { return f.planet.displayName; }
        private static Dictionary<int, Objet> Analyser(string planete)
        {
            // Materialises the factory list once, because it is walked twice below, and always
            // asks for a recalculation.
            return Analyser(Usines(planete).ToList(), true);
        }
        private static Dictionary<int, Objet> Analyser(List<PlanetFactory> usines, bool recalculer)
        {
            var x = new Dictionary<int, Objet>();
            ProductionStatistics ps = GameMain.statistics.production;
            // Each factory is registered with the extra-info calculator, which runs at once,
            // before the reference speeds are read below.
            if (recalculer)
            {
                foreach (PlanetFactory f in usines) ps.extraInfoCalculator.AddFactory(f.index);
                ps.extraInfoCalculator.CalculateImmediately();
            }
            foreach (PlanetFactory f in usines)
            {
                // Statistics are indexed by the factory's index; a factory with no statistics
                // entry is skipped and gets no machine pass either.
                FactoryProductionStat s = ps.factoryStatPool[f.index];
                if (s == null) continue;
                // Slots run from 1 up to productCursor, so slot 0 is never read.
                for (int i = 1; i < s.productCursor; i++)
                {
                    ProductStat p = s.productPool[i];
                    // Empty slots and non-positive item ids are ignored.
                    if (p == null || p.itemId <= 0) continue;
                    Objet o = Obtenir(x, p.itemId);
                    // For window h, total[h + 1] is produced and total[h + 8] is consumed; each is
                    // divided by Durees[h] to give a rate.
                    for (int h = 0; h < 3; h++)
                    {
                        // Totals accumulate across factories, so an item made on two planets sums
                        // both into one Objet.
                        o.Prod[h] += (double)p.total[h + 1] / Durees[h];
                        o.Cons[h] += (double)p.total[h + 8] / Durees[h];
                    }
                    // Reference speeds and the stock, import and export counts add up across
                    // planets in the same way.
                    o.RefProd += p.refProductSpeed; o.RefCons += p.refConsumeSpeed;
                    o.Stock += p.storageCount; o.Import += p.importStorageCount; o.Export += p.exportStorageCount;
                }
                // Machines runs after this factory's products are summed and writes into the same
                // dictionary.
                Machines(f, x);
            }
            return x;
        }
        /// <summary>
        /// A missing key reads as 0 through TryGetValue, so the first call for a key stores 1.
        /// </summary>
        private static void Plus(Dictionary<string, int> d, string k) { int v; d.TryGetValue(k, out v); d[k] = v + 1; }
    }
}
