/*
 * Follows fights for the voice assistant and answers scan requests. SuivreCombat is polled with
 * the current in-combat flag: on a rising edge it calls CommencerCombat, while the fight goes on
 * it checks ship losses, and on the falling edge it diffs Destructions() against the depart counts
 * to speak a summary and any leftover relays. Scanner and Noter count enemies at a planet or hive
 * by TypeCible and keep a Bilan baseline that RapportCourt and Restes later compare against.
 * ChercherCible picks the best matching enemy, and Viser hands it to the fleets under command. All
 * state is static and is dropped when GameMain.data changes.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace JarvisDSP
{
    internal static partial class Rapport
    {
        /// <summary>
        /// Speaks only when lost ships reach palierPertes, then raises the threshold past the
        /// current count, so each new warning needs the losses to have doubled.
        /// </summary>
        private static void SuivrePertes(Action<int, string, string> dire)
        {
            // Because of short-circuiting, secondes only advances while a fight snapshot exists,
            // and the rest of the method runs on every fifth such call.
            if (depart == null || ++secondes % 5 != 0) {
                return;
            }
            long perdus = VaisseauxPerdus();
            if (perdus < palierPertes) {
                return;
            }
            // Doubling until the threshold exceeds perdus keeps one warning per jump, even a large
            // one. Example: threshold 10 and 25 lost gives 10, then 20, then 40, and the next
            // warning waits for 40. palierPertes must be positive or this loop never ends.
            while (palierPertes <= perdus) {
                palierPertes *= 2;
            }
            dire(154, "", "vaisseaux=" + perdus);
        }

        /// <summary>
        /// Joins the four largest entries as "count name", largest first. When there are more than
        /// four, the rest are summed into one trailing part. Example: counts 9, 7, 5, 3, 2 and 1
        /// list the first four and add ", et 3 autres".
        /// </summary>
        private static string Liste(List<KeyValuePair<string, long>> l)
        {
            string debut = string.Join(", ", l.OrderByDescending(x => x.Value).Take(4)
                .Select(x => x.Value + " " + x.Key).ToArray());
            return l.Count <= 4 ? debut
                : debut + T(", et {0} autres", l.OrderByDescending(x => x.Value).Skip(4).Sum(x => x.Value));
        }

        /// <summary>
        /// Keeps only model ids whose destruction count grew since the snapshot and sorts the gains
        /// by ObjectType into enemies, own craft and own buildings, dropping any other type. With
        /// detail false it gives totals only; with detail true it names each kind through Liste.
        /// </summary>
        private static string RapportCombat(bool detail)
        {
            // A snapshot taken for a different game data object is never diffed, so counts from
            // another session cannot leak into a report.
            if (depart == null || departPour != GameMain.data) {
                return "";
            }
            List<KeyValuePair<string, long>> ennemis = new List<KeyValuePair<string, long>>();
            List<KeyValuePair<string, long>> pertes = new List<KeyValuePair<string, long>>();
            List<KeyValuePair<string, long>> batiments = new List<KeyValuePair<string, long>>();
            foreach (KeyValuePair<int, long> k in Destructions()) {
                long avant;
                // An id missing from the snapshot leaves avant at 0, so every destruction of that
                // model counts as new.
                depart.TryGetValue(k.Key, out avant);
                if (k.Value <= avant) {
                    continue;
                }
                ModelProto p = LDB.models.Select(k.Key);
                if (p == null) {
                    continue;
                }
                KeyValuePair<string, long> e = new KeyValuePair<string, long>(p.displayName.Trim(), k.Value - avant);
                if (p.ObjectType == EObjectType.Enemy) {
                    ennemis.Add(e);
                } else if (p.ObjectType == EObjectType.Craft) {
                    pertes.Add(e);
                } else if (p.ObjectType == EObjectType.Entity) {
                    batiments.Add(e);
                }
            }
            // SuivreCombat reads batimentsPerdus right after this call to decide whether a recent
            // hunt silences the report, so it is set even when the method then returns empty.
            batimentsPerdus = batiments.Count > 0;
            if (ennemis.Count + pertes.Count + batiments.Count == 0) {
                return "";
            }
            if (!detail) {
                string vaisseaux = T("Ennemis détruits : {0}. Vaisseaux perdus : {1}",
                    ennemis.Sum(x => x.Value), pertes.Sum(x => x.Value));
                return vaisseaux + (batiments.Count == 0 ? ""
                    : T(". Bâtiments perdus : {0}", batiments.Sum(x => x.Value)));
            }
            return (pertes.Count == 0 ? T("Aucun vaisseau perdu")
                : T("Vaisseaux perdus, {0} : {1}", pertes.Sum(x => x.Value), Liste(pertes))) +
                (batiments.Count == 0 ? "" : T(". Bâtiments perdus, {0} : {1}", batiments.Sum(x => x.Value), Liste(batiments))) +
                T(". Ennemis détruits : {0}", ennemis.Sum(x => x.Value));
        }

        /// <summary>
        /// Detects edges on the combat flag. combatAvant is written last, so the next call compares
        /// against this call's state.
        /// </summary>
        public static void SuivreCombat(bool combat, Action<int, string, string> dire)
        {
            // Another game data object invalidates the snapshot. Clearing combatAvant as well
            // means no falling edge can report the old session.
            if (departPour != null && departPour != GameMain.data) {
                combatAvant = false;
                depart = null;
                departPour = null;
            }
            if (combat && !combatAvant) {
                CommencerCombat();
            }
            if (!combat && combatAvant) {
                string rapport = RapportCombat(false);
                string restes = Restes();
                // A hunt in the last 60 seconds silences both messages unless buildings were lost
                // in this fight.
                bool chasseRecente = DateTime.Now - chasse < TimeSpan.FromSeconds(60) && !batimentsPerdus;
                // A report identical to the last one is not spoken again. dernierRapport is
                // updated even when the report is silenced, so a silenced report is not spoken at
                // the next identical end either.
                if (rapport != "" && rapport != dernierRapport && !chasseRecente) {
                    dire(150, "", rapport);
                }
                dernierRapport = rapport;
                if (!chasseRecente && restes != "" && restes != derniersRestes) {
                    dire(155, "", restes);
                }
                derniersRestes = restes;
            }
            if (combat) {
                SuivrePertes(dire);
            }
            combatAvant = combat;
        }

        private static string RapportDemande()
        {
            string rapport = RapportCombat(true);
            return rapport == "" ? T("Rien n'a été détruit pendant ce combat") : rapport;
        }

        /// <summary>
        /// Returns null for an unknown key; ChercherCible treats null as "no type filter".
        /// </summary>
        private static TypeCible TypeDe(string cle)
        {
            return Types.FirstOrDefault(t => t.Cle == cle);
        }

        private static string Nombre(TypeCible t, int n)
        {
            // Uses the singular label for 0 and 1 and the plural above 1. Example: 0 gives "0 "
            // plus Un, and 3 gives "3 " plus Plusieurs.
            return n + " " + (n > 1 ? t.Plusieurs : t.Un);
        }

        private static bool AuSol(Player j)
        {
            return !j.sailing && j.factory != null;
        }

        /// <summary>
        /// A core counts as standing only when slot b is live, meaning its id equals its index, and
        /// its builder still has sp above zero.
        /// </summary>
        private static bool NoyauDebout(PlanetFactory f, int b)
        {
            DFGBaseComponent noyau = f.enemySystem.bases.buffer[b];
            return noyau != null && noyau.id == b && f.enemySystem.builders.buffer[noyau.builderId].sp > 0;
        }

        private static bool BaseRasee(PlanetFactory f, DFGBaseComponent x)
        {
            // A base counts as razed when it has no relay attached and the enemy system reports
            // that it can be erased.
            return x.relayId <= 0 && f.enemySystem.CanEraseBase(x);
        }

        private static int Rasees(PlanetFactory f)
        {
            int n = 0;
            // Index 0 is never a live slot. The enemySystem null check sits in the loop condition,
            // so a factory without one yields 0.
            for (int i = 1; f.enemySystem != null && i < f.enemySystem.bases.cursor; i++) {
                DFGBaseComponent b = f.enemySystem.bases.buffer[i];
                if (b != null && b.id == i && BaseRasee(f, b)) {
                    n++;
                }
            }
            return n;
        }

        private static string Trous(PlanetFactory f)
        {
            int n = Rasees(f);
            return n == 0 ? "" : (n <= 1 ? T("1 base rasée, trou ouvert") : T("{0} bases rasées, trous ouverts", n));
        }

        /// <summary>
        /// Every key starts at 0, so callers can index any type key without a lookup check. Each
        /// enemy is counted under the first type in Types whose Sol or Espace predicate matches, so
        /// the order of Types settles overlaps.
        /// </summary>
        private static Dictionary<string, int> Compter(int lieu)
        {
            Dictionary<string, int> n = Types.ToDictionary(t => t.Cle, t => 0);
            // Ids above 1000000 read the space sector pool, filtered by originAstroId. Smaller ids
            // are planet ids whose factory pool is used whole. A planet without a factory returns
            // all zeros.
            bool espace = lieu > 1000000;
            PlanetFactory f = espace ? null : GameMain.galaxy.PlanetById(lieu).factory;
            if (!espace && f == null) {
                return n;
            }
            SpaceSector sp = GameMain.data.spaceSector;
            EnemyData[] enemis = espace ? sp.enemyPool : f.enemyPool;
            int curseur = espace ? sp.enemyCursor : f.enemyCursor;
            for (int i = 1; i < curseur; i++) {
                if (enemis[i].id != i || (espace && enemis[i].originAstroId != lieu)) {
                    continue;
                }
                foreach (TypeCible t in Types) {
                    Func<EnemyData, bool> filtre = espace ? t.Espace : t.Sol;
                    if (filtre == null || !filtre(enemis[i])) {
                        continue;
                    }
                    // A ground core whose base is not standing stops the search for that enemy
                    // without counting it under any later type.
                    if (!espace && t.Cle == "noyau" && !NoyauDebout(f, enemis[i].dfGBaseId)) {
                        break;
                    }
                    n[t.Cle]++;
                    // Records the hive core position in centres; ChercherCible ranks nearby
                    // targets by distance from it.
                    if (espace && t.Cle == "noyau") {
                        centres[lieu] = enemis[i].pos;
                    }
                    break;
                }
            }
            return n;
        }

        /// <summary>
        /// Returns the current counts and keeps the baseline. A new Bilan with these counts as
        /// Depart is made when none exists, the game changed, the location changed, game time went
        /// backwards, or neuf is set. Otherwise only Temps advances, so Depart keeps the counts of
        /// the first scan.
        /// </summary>
        private static Dictionary<string, int> Noter(int lieu, bool neuf)
        {
            Dictionary<string, int> compte = Compter(lieu);
            // Game ticks divided by 60. A value below bilan.Temps means game time went back, which
            // forces a new baseline.
            double seconde = GameMain.gameTick / 60.0;
            // Positions from another game are dropped here, before bilanPour is updated below.
            if (bilanPour != GameMain.data) {
                centres.Clear();
            }
            if (bilan == null || bilanPour != GameMain.data || bilan.Lieu != lieu || seconde < bilan.Temps || neuf) {
                Compter(lieu);
                bilan = new Bilan();
                bilan.Lieu = lieu;
                bilan.Depart = compte;
                bilanPour = GameMain.data;
            }
            bilan.Temps = seconde;
            return compte;
        }

        /// <summary>
        /// With a letter, picks the living local hive whose orbit-index letter matches after Simple
        /// normalization. Without one, the hive being chased in space ranks first, then the hive at
        /// the navigation indicator, then the rest, with ties broken by distance to the player.
        /// </summary>
        private static EnemyDFHiveSystem RucheVisee(string lettre)
        {
            List<EnemyDFHiveSystem> hives = Ruches(GameMain.localStar).Where(x => x.isAlive).ToList();
            if (lettre != "") {
                return hives.FirstOrDefault(x => Simple(Lettres[x.hiveOrbitIndex % Lettres.Length]) == Simple(lettre));
            }
            int cap = GameMain.mainPlayer.navigation.indicatorAstroId;
            // Une chasse se termine par la ruche de la piste quand elle
            // traine un noyau. S'en detourner pour la plus proche laisse
            // la piste sans ennemi, donc sans cap ni planete a garder.
            return hives.OrderBy(x => poursuite != "" && !poursuiteSol && x.hiveAstroId == poursuiteRuche ? 0
                : x.hiveAstroId == cap ? 1 : 2)
                .ThenBy(x => (PosRuche(x) - GameMain.mainPlayer.uPosition).magnitude).FirstOrDefault();
        }

        /// <summary>
        /// Counts live relays and returns, in planete, the target astro id that most relays point
        /// at, ignoring ids at or below 0. Example: relays aimed at 7, 7 and 9 give a total of 3
        /// and planete 7. planete is 0 when no relay has a positive target.
        /// </summary>
        private static int RelaisDe(EnemyDFHiveSystem h, out int planete)
        {
            Dictionary<int, int> parCible = new Dictionary<int, int>();
            int total = 0;
            for (int i = 1; i < h.relays.cursor; i++) {
                DFRelayComponent r = h.relays.buffer[i];
                if (r != null && r.id == i) {
                    total++;
                    int v;
                    parCible.TryGetValue(r.targetAstroId, out v);
                    parCible[r.targetAstroId] = v + 1;
                }
            }
            planete = parCible.Where(x => x.Key > 0).OrderByDescending(x => x.Value).Select(x => x.Key).FirstOrDefault();
            return total;
        }

        // Quand le noyau tombe, la ruche peut rester en vie : on dit
        // alors ce qui la tient encore debout.
        private static string Survie(int ruche)
        {
            // Otherwise counts the non-dynamic space enemies still from this hive and the
            // pbuilders slots holding an instance, and appends a second line of raw counters.
            EnemyDFHiveSystem h = GameMain.data.spaceSector.GetHiveByAstroId(ruche);
            if (h == null || !h.isAlive) {
                return T(". Elle est morte");
            }
            EnemyData[] pool = GameMain.data.spaceSector.enemyPool;
            int morceaux = 0;
            for (int i = 1; i < GameMain.data.spaceSector.enemyCursor; i++) {
                if (pool[i].id == i && pool[i].originAstroId == ruche && !pool[i].dynamic) {
                    morceaux++;
                }
            }
            int actifs = 0;
            for (int i = 1; i < h.pbuilders.Length; i++) {
                if (h.pbuilders[i].instId > 0) {
                    actifs++;
                }
            }
            // passe starts with a comma that TrimStart removes after the colon. Example: 3 pieces
            // and 1 seed give " : 3 autres morceaux debout, 1 graine".
            string passe = (morceaux > 0 ? T(", {0} autres morceaux debout", morceaux) : "")
                + (h.tinderCount > 0 ? (h.tinderCount > 1 ? T(", {0} graines", h.tinderCount) : T(", {0} graine", h.tinderCount)) : "");
            return T(", mais le jeu la compte encore vivante") + (passe == "" ? "" : " :" + passe.TrimStart(','))
                + "\n" + T("racine {0}, relais {1}, graines {2}, bâtiments {3}, morceaux {4}", h.rootEnemyId, h.relayCount, h.tinderCount, actifs, morceaux);
        }

        /// <summary>
        /// Resolves the place to scan: the player's planet when sol is set, otherwise the targeted
        /// hive. It counts that place through Noter and builds the spoken answer. It returns a
        /// message early when the player is not landed, there is no local star, no live hive
        /// matches, or the hive is not realized.
        /// </summary>
        private static string Scanner(Player j, string lettre, bool sol)
        {
            int lieu;
            string ou;
            string relais = "";
            if (sol) {
                if (!AuSol(j)) {
                    return T("Il faut être sur la planète");
                }
                lieu = j.factory.planetId;
                ou = T("Bases de {0}", j.factory.planet.displayName);
            } else {
                if (GameMain.localStar == null) {
                    return T("Aucune ruche ici, on est entre deux étoiles");
                }
                EnemyDFHiveSystem h = RucheVisee(lettre);
                if (h == null) {
                    return lettre != "" ? T("Pas de ruche {0} active dans ce système", lettre)
                        : T("Aucune ruche active dans ce système");
                }
                if (!h.realized) {
                    return T("{0} est trop loin pour un scan", NomRuche(h));
                }
                lieu = h.hiveAstroId;
                ou = T("{0}, niveau {1}", NomRuche(h), h.evolve.level);
                int planete;
                int sur = RelaisDe(h, out planete);
                if (sur > 0) {
                    relais = T(", {0} relais", sur);
                }
            }
            // Le bilan se tient la ou le dernier a ete note, et repart de
            // zero hors combat.
            Dictionary<string, int> compte = Noter(lieu, !EnCombat());
            // The core is left out of this list because it is spoken separately below.
            string[] reste = Types.Where(t => compte[t.Cle] > 0 && t.Cle != "noyau")
                .Select(t => Nombre(t, compte[t.Cle])).ToArray();
            // When nothing is left, Survie explains in space whether the hive still counts as
            // alive; on the ground, razed bases are mentioned only when there are any. Leftover
            // relays are appended with their leading comma removed.
            if (reste.Length == 0 && compte["noyau"] == 0) {
                return ou + T(". Plus rien à détruire")
                    + (relais == "" ? "" : T(", sauf") + relais.TrimStart(','))
                    + (!sol ? Survie(lieu) : Rasees(j.factory) == 0 ? "" : ". " + Trous(j.factory));
            }
            // On the ground the core is a count like any other target; in space only "active" or
            // "destroyed" is said.
            string reponse = ou + ". " + (sol ? Nombre(TypeDe("noyau"), compte["noyau"])
                : (compte["noyau"] > 0 ? T("Noyau actif") : T("Noyau détruit")))
                + (reste.Length == 0 ? "" : ", " + string.Join(", ", reste)) + relais;
            CombatModuleComponent module = sol ? j.mecha.groundCombatModule : j.mecha.spaceCombatModule;
            // Checks the combat module for the same side as the scan.
            if (module != null && !module.autoReplenishFleet) {
                reponse += T(". Attention, le remplissage automatique de la flotte est coupé");
            }
            return reponse + T(". On attaque quoi ?");
        }

        /// <summary>
        /// Sums matter and energy over the live builders of the targeted hive and reports each as a
        /// fraction of its maximum. Math.Max(1, …) keeps the divisor at least 1, so a hive with no
        /// capacity gives 0. Example: 300 matter of 1200 passes 0.25 to Pct.
        /// </summary>
        private static string Reserves(string lettre)
        {
            EnemyDFHiveSystem h = GameMain.localStar == null ? null : RucheVisee(lettre);
            if (h == null) {
                return T("Aucune ruche active dans ce système");
            }
            if (!h.realized) {
                return T("{0} est trop loin pour un scan", NomRuche(h));
            }
            double m = 0;
            double mmax = 0;
            double en = 0;
            double enmax = 0;
            for (int i = 1; i < h.builders.cursor; i++) {
                EnemyBuilderComponent b = h.builders.buffer[i];
                if (b.id != i) {
                    continue;
                }
                m += b.matter;
                mmax += b.maxMatter;
                en += b.energy;
                enmax += b.maxEnergy;
            }
            string rapport = T("Réserves de {0}. Matière {1}, énergie {2}",
                NomRuche(h), Pct(m / Math.Max(1, mmax)), Pct(en / Math.Max(1, enmax)));
            return rapport + "\n" + T("matière {0}/{1}, énergie {2}/{3}, matière produite {4}, dépensée {5}",
                m, mmax, en, enmax, h.matterProduction, h.matterConsumption);
        }

        /// <summary>
        /// Compares current counts at bilan.Lieu with the Depart baseline and says, for each type,
        /// how many were destroyed out of the starting number. Types absent at the start, "flotte"
        /// and "ponts" are skipped. Example: 12 at the start and 5 now give "7 … sur 12".
        /// </summary>
        private static string RapportCourt()
        {
            if (bilan == null || bilanPour != GameMain.data) {
                return T("Aucun combat suivi. Dis d'abord : scanne la ruche");
            }
            Dictionary<string, int> compte = Compter(bilan.Lieu);
            // L'etat du noyau ne se dit que dans l'espace, et seulement
            // si l'astre en avait un au depart ; au sol le noyau se
            // compte comme les autres cibles.
            List<string> parties = new List<string>();
            bool espace = bilan.Lieu > 1000000;
            if (espace && bilan.Depart["noyau"] > 0) {
                parties.Add(compte["noyau"] > 0 ? T("Noyau actif") : T("Noyau détruit"));
            }
            foreach (TypeCible t in Types) {
                int avant = bilan.Depart[t.Cle];
                if (avant == 0 || t.Cle == "flotte" || t.Cle == "ponts") {
                    continue;
                }
                if (espace && t.Cle == "noyau") {
                    continue;
                }
                // Math.Max clamps to 0 when a type now has more than at the baseline.
                parties.Add(T("{0} sur {1}", Nombre(t, Math.Max(0, avant - compte[t.Cle])), avant));
            }
            return parties.Count == 0 ? T("Rien à compter ici") : string.Join(". ", parties.ToArray());
        }

        // Les restes d'une ruche dont le noyau tombe : le bilan y etait
        // tenu par le noyau, et la visite s'achevait sur « plus rien a
        // detruire » alors qu'un champ de relais restait a balayer. Le
        // relais le plus utilise fixe le cap.
        private static string Restes()
        {
            // Only a space bilan of the current game qualifies, and only once the realized hive's
            // core count has reached zero.
            if (bilan == null || bilanPour != GameMain.data || bilan.Lieu < 1000000) {
                return "";
            }
            EnemyDFHiveSystem h = GameMain.data.spaceSector.GetHiveByAstroId(bilan.Lieu);
            if (h == null || !h.realized || Compter(bilan.Lieu)["noyau"] > 0) {
                return "";
            }
            int planete;
            int n = RelaisDe(h, out planete);
            // The offer to set course is added only when Proposer returns something for that
            // planet; otherwise the sentence just ends.
            string dest = NomAstre(planete);
            if (n == 0) {
                return "";
            }
            string r = T("Noyau de {0} détruit, mais il reste {1} relais", NomRuche(h), n);
            return r + (dest == "" ? "."
                : (n > 1 ? T(", surtout vers {0}", dest) : T(", vers {0}", dest))
                + (Proposer(planete) == "" ? "." : T(". Je mets le cap ?")));
        }

        private static string Plus(TypeCible t)
        {
            // In French, "de" becomes "d'" before a plural label whose lowercased first letter is
            // a vowel, y, é, è or ê. Example: a label starting with "a" gives "Plus d'" followed
            // by the label. Plusieurs must not be empty.
            return Langue == "fr" ? "Plus " + ("aeiouyéèê".IndexOf(char.ToLowerInvariant(t.Plusieurs[0])) >= 0 ? "d'" : "de ") + t.Plusieurs
                : T("Plus de {0}", t.Plusieurs);
        }

        private static double Portee(bool sol)
        {
            // The ground range comes from the game's free-mode config; the space range comes from
            // PorteeEspace.
            return sol ? Configs.freeMode.mechaCommandGroundFleetRange : PorteeEspace;
        }

        // Le plus proche d'un point donne, ou du noyau de la ruche, pour
        // ne pas choisir le centre du systeme quand un ennemi rampe deja
        // vers la planete.
        private static bool ChercherCible(Player j, bool sol, string quoi, int ruche,
            bool centre, VectorLF3 depuis, out SkillTarget t, out double distance)
        {
            // Scans the ground or space enemy pool for the best target. It returns whether one was
            // found, with distance set to the chosen target's distance from the player.
            t = new SkillTarget();
            t.type = ETargetType.Enemy;
            distance = double.MaxValue;
            if (sol && j.factory == null) {
                return false;
            }
            SpaceSector sp = GameMain.data.spaceSector;
            EnemyData[] pool = sol ? j.factory.enemyPool : sp.enemyPool;
            int curseur = sol ? j.factory.enemyCursor : sp.enemyCursor;
            TypeCible type = TypeDe(quoi);
            // An unknown quoi leaves no predicate, so any enemy passes that test. A known type
            // without a predicate for this side yields no target.
            Func<EnemyData, bool> filtre = type == null ? null : sol ? type.Sol : type.Espace;
            if (type != null && filtre == null) {
                return false;
            }
            VectorLF3 o = sol ? (VectorLF3)j.position : j.uPosition;
            VectorLF3 c = new VectorLF3(0, 0, 0);
            // Centring on the core only applies in space, and only after Compter has recorded a
            // core position for this hive.
            centre = centre && !sol && centres.TryGetValue(ruche, out c);
            double portee = Portee(sol);
            double meilleure = double.MaxValue;
            bool prochePrise = false;
            // For "graine", candidates are limited to the enemy ids from Graines(). For "relais",
            // only enemies with a relay qualify. Otherwise, space targets must come from this
            // hive.
            HashSet<int> graines = quoi == "graine"
                ? new HashSet<int>(Graines().Select(g => g.Ennemi)) : null;
            for (int i = 1; i < curseur; i++) {
                EnemyData e = pool[i];
                if (e.id != i || e.isInvincible) {
                    continue;
                }
                if (graines != null ? !graines.Contains(i)
                    : (quoi == "relais" ? e.dfRelayId <= 0 : !sol && e.originAstroId != ruche)) {
                    continue;
                }
                // Without a type predicate, dynamic enemies are skipped, except for seeds and
                // relays.
                if (filtre != null ? !filtre(e) : graines == null && quoi != "relais" && e.dynamic) {
                    continue;
                }
                VectorLF3 pos = e.pos;
                if (!sol) {
                    // Space positions are converted from the astro's frame to universe coordinates
                    // so they can be compared with uPosition.
                    sp.TransformFromAstro(e.astroId, ref pos, e.pos);
                }
                double loin = (pos - o).magnitude;
                // Space enemies farther than 2400000 from the player are never considered.
                if (!sol && loin > Copilote.AL) {
                    continue;
                }
                // Any enemy within fleet range beats every enemy out of range. In range, the score
                // is the distance from the core when centring on this hive, otherwise the distance
                // from depuis; out of range, it is the distance to the player. Example: once an
                // in-range target is held, an out-of-range enemy is skipped however close to
                // depuis it is.
                bool proche = loin <= portee;
                if (prochePrise && !proche) {
                    continue;
                }
                double score = proche ? (centre && e.astroId == ruche ? (e.pos - c).magnitude : (pos - depuis).magnitude) : loin;
                if (proche == prochePrise && score >= meilleure) {
                    continue;
                }
                prochePrise = proche;
                meilleure = score;
                distance = loin;
                t.id = i;
                // On the ground astroId is the planet; in space it is the enemy's origin hive.
                t.astroId = sol ? j.factory.planetId : e.originAstroId;
            }
            // Pool index 0 is never used, so t.id stays 0 when nothing qualifies.
            return t.id > 0;
        }

        private static CombatModuleComponent ModuleDe(Player j, bool sol)
        {
            return sol ? j.mecha.groundCombatModule : j.mecha.spaceCombatModule;
        }

        private static FleetComponent[] Flottes(Player j, bool sol)
        {
            return sol ? j.factory.combatGroundSystem.fleets.buffer : GameMain.data.spaceSector.combatSpaceSystem.fleets.buffer;
        }

        private static VectorLF3 PosFlotte(Player j, bool sol, int flotte)
        {
            // The fleet's craft gives its position. In space that position is converted from the
            // craft's astro frame to universe coordinates.
            int craft = Flottes(j, sol)[flotte].craftId;
            if (sol) {
                return j.factory.craftPool[craft].pos;
            }
            SpaceSector sp = GameMain.data.spaceSector;
            VectorLF3 p = new VectorLF3();
            sp.TransformFromAstro(sp.craftPool[craft].astroId, ref p, sp.craftPool[craft].pos);
            return p;
        }

        /// <summary>
        /// Gives t to every module slot that holds a fleet under command. With libres set, fleets
        /// that already have a target keep it. Returns how many fleets got the order, so 0 means
        /// none was available.
        /// </summary>
        private static int Viser(Player j, bool sol, SkillTarget t, bool libres)
        {
            CombatModuleComponent module = ModuleDe(j, sol);
            FleetComponent[] fleets = Flottes(j, sol);
            int nb = 0;
            for (int i = 0; i < module.fleetCount; i++) {
                int f = module.moduleFleets[i].fleetId;
                if (f <= 0 || !module.moduleFleets[i].inCommand) {
                    continue;
                }
                if (libres && fleets[f].target.id > 0) {
                    continue;
                }
                fleets[f].GiveAttackTargetOrder(ref t);
                nb++;
            }
            return nb;
        }
    }
}
