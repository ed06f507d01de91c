/*
 * Builds the assistant's spoken reports on enemy seeds, where a resource can be found, production
 * running below plan, and the clean-up of the local system, and runs the polled checks that
 * announce changes in them. RapportGraines and CapGraine set the navigation indicator on a seed
 * and record it in the shared fields suivie, suivieCible, suiviePour and interception.
 * VolVersGraine turns that indicator into flight data, and SuivreInterception reads that data on
 * each call. SuivreGraines and SuivreNettoyage act on every fifth call and keep per-game memories
 * that are cleared when GameMain.data changes or game time goes backwards. Purge arms purgeSysteme
 * and purgeCible, and SuivreNettoyage hands them to SuivrePurge, which picks the next target once
 * the current one falls.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace JarvisDSP
{
    // --- Ce qu'il y a à signaler ---
    internal static partial class Rapport
    {
        /// <summary>
        /// With cap false, this lists every seed at stage 0 or below, closest first, and may offer
        /// a heading on the closest. With cap true, it sets the heading on the closest seed at once
        /// through CapGraine and describes only that seed.
        /// </summary>
        private static string RapportGraines(bool cap)
        {
            VectorLF3 moi = GameMain.mainPlayer.uPosition;
            // The sort key is the distance from the player's universe position, so graines[0] is
            // always the nearest seed and the rest are in order of distance.
            List<Graine> graines = Graines().Where(g => g.Etape <= 0)
                                            .OrderBy(g => (g.Pos - moi).magnitude).ToList();
            // Le jeu ne retient que ce qu'il a observé : au-delà du système, les graines
            // restent invisibles sans l'exploration de l'univers.
            string limite = GameMain.history.universeObserveLevel >= NiveauExploration ? "" :
                T(". Je ne vois que ce système. Il faudrait {0}", RechercheExploration(NiveauExploration));
            // The visibility note is still added when nothing is seen, so the player learns that
            // seeds outside the system may be hidden.
            if (graines.Count == 0)
                return "GRAINES\n" + T("Aucune graine en vue") + limite;
            // The third argument is the opposite of cap, so the heading reply and the listing
            // build the phrase differently.
            Func<Graine, string> phrase = g => PhraseGraine(g, moi, !cap);
            // The heading branch drops both the visibility note and the offer, because the heading
            // is already set.
            if (cap)
                return "GRAINES\n" + CapGraine(graines[0].Ennemi, graines[0].Cible) + " " + phrase(graines[0]);
            // With three seeds, the headline gives the count 3 and describes the nearest one, and
            // Skip(1) then adds two "- " lines for the other two.
            string dit = (graines.Count > 1 ? T("{0} graines en route. La plus proche va {1}", graines.Count, phrase(graines[0]))
                                            : T("Une graine {0}", phrase(graines[0]))) + limite;
            // The offer is only made when the navigation marker is allowed, and it goes after the
            // headline, before the per-seed lines.
            if (RepereAutorise) dit += ProposerGraine(graines[0], T(". Je mets le cap dessus ?"));
            return "GRAINES\n" + dit + string.Join("",
                graines.Skip(1).Select(g => "\n- " + T("Graine {0}", phrase(g))).ToArray());
        }

        // On pointe le radar directionnel sur la graine : l'indicateur de vol se cale
        // tout seul sur ce qu'il indique. Comme pour un cap sur une bête.
        private static string CapGraine(int ennemi, int cible)
        {
            // This check comes first, so a disabled marker leaves the indicator and the tracking
            // fields untouched.
            if (!RepereAutorise) return T("Le repère de navigation est désactivé dans la configuration du mod");
            PlayerNavigation nav = GameMain.mainPlayer.navigation;
            // The astro indicator value is read before the enemy id is written, and the undo
            // action given to Retenir writes this saved value back.
            int avant = nav.indicatorAstroId;
            nav.indicatorEnemyId = ennemi;
            // Reading the id back tells whether the setter kept it. If it did not, the seed no
            // longer exists and the method returns before any tracking state is changed.
            if (nav.indicatorEnemyId != ennemi) return T("Elle n'est plus là");
            // Tying the tracking to GameMain.data stops SuivreInterception from using it in
            // another game, and a new Interception starts the intercept estimate over.
            suivie = ennemi; suivieCible = cible; suiviePour = GameMain.data;
            interception = new Interception();
            Retenir(() => { nav.indicatorAstroId = avant; return T("Cap sur la graine annulé"); });
            return T("Cap sur la graine");
        }

        // Cap sur une graine : on reprend le cap sensible aux distorsions des
        // bêtes — c'est le même indicateur. Renvoie false s'il n'y a pas de graine.
        private static bool VolVersGraine(EtatVol e, VectorLF3 v)
        {
            // Rebuilds the flight target from the enemy id in the navigation indicator. It fills e
            // only after all validity checks pass and returns false otherwise, so the caller can
            // fall back to another kind of target.
            Player joueur = GameMain.mainPlayer;
            int ennemi = joueur.navigation.indicatorEnemyId;
            SpaceSector secteur = GameMain.data.spaceSector;
            // The id must be inside the pool's used range, the slot must still hold that same id,
            // and dfTinderId must be positive. Any failure means the seed is gone or was never a
            // seed.
            if (ennemi <= 0 || secteur == null || ennemi >= secteur.enemyCursor ||
                secteur.enemyPool[ennemi].id != ennemi || secteur.enemyPool[ennemi].dfTinderId <= 0)
                return false;
            VectorLF3 pos;
            // The enemy's position is stored relative to its astro, and this converts it into
            // universe coordinates before the player's position is subtracted.
            secteur.TransformFromAstro(secteur.enemyPool[ennemi].astroId, out pos, secteur.enemyPool[ennemi].pos);
            VectorLF3 rel = pos - joueur.uPosition;
            // The floor of 1 keeps the divisions below, and those in SuivreInterception, from
            // dividing by zero when the player sits on the target.
            double distance = Math.Max(1, rel.magnitude);
            e.Cible = T("la graine");
            // The negative id marks an enemy rather than an astro target, and SuivreInterception
            // gets the enemy id back with -e.CibleId when CibleGenre is 3.
            e.CibleId = -ennemi;
            e.CibleGenre = TypeAstre.Inconnu;
            e.CX = rel.x; e.CY = rel.y; e.CZ = rel.z;
            e.Distance = distance;
            // An enemy with astroId 0 has its own velocity subtracted from v, giving a relative
            // velocity. Any other enemy is measured against v alone.
            VectorLF3 vit = secteur.enemyPool[ennemi].astroId == 0
                ? v - (VectorLF3)secteur.enemyPool[ennemi].vel : v;
            // Approche is the velocity projected onto the line to the target, and positive means
            // closing. For example, vit (100,0,0) and rel (1000,0,0) give 100000/1000 = 100. It is
            // 0 when not flying.
            e.Approche = e.EnVol ? (vit.x * rel.x + vit.y * rel.y + vit.z * rel.z) / distance : 0;
            // MemeSysteme is simply true whenever the target is closer than 1.6e6 units.
            e.MemeSysteme = distance < 1.6e6;
            return true;
        }

        // Tant qu'on poursuit une graine, on suit le point où on la rattrapera
        // (Interception). Quand la graine suivie disparaît de près, on dit ce qu'il en est.
        public static void SuivreInterception(EtatVol e, Action<int, string, string> dire)
        {
            // This has two modes. While the flight target is a seed, it keeps the tracking fields
            // in step and feeds the intercept estimator. Otherwise it checks once whether the last
            // followed seed vanished at close range, then clears the tracking.
            if (e.CibleGenre == TypeAstre.Inconnu)
            {
                // une graine qu'on poursuit : le même cap, via l'indicateur des bêtes
                if (suivie != -e.CibleId || suiviePour != GameMain.data)
                {
                    // This rebinds when the pursued seed differs from the recorded one, for
                    // example when the heading was set elsewhere. suivieCible becomes 0 if the
                    // seed is not found in Graines.
                    suivie = -e.CibleId; suiviePour = GameMain.data;
                    Graine vers = Graines().FirstOrDefault(x => x.Ennemi == suivie);
                    suivieCible = vers == null ? 0 : vers.Cible;
                    interception = new Interception();
                }
                // The last distance is kept so the other branch can tell, after the pursuit ends,
                // whether the seed disappeared close by.
                suivieDistance = e.Distance;
                // chasse is refreshed on every call made within 60000 units of the seed.
                if (e.Distance < 60000) chasse = DateTime.Now;
                // The fourth argument is F's component along the line of sight: the dot product of
                // (CX,CY,CZ) with (FX,FY,FZ), divided by the distance floored at 1.
                if (e.EnVol) interception.Suivre(e.Temps, e.Distance, e.Approche,
                    (e.CX * e.FX + e.CY * e.FY + e.CZ * e.FZ) / Math.Max(1, e.Distance),
                    e.Distorsion, dire);
                return;
            }
            // suivie is 0 when nothing is followed, or after a previous call has already handled
            // the end of a pursuit.
            if (suivie == 0) return;
            SpaceSector secteur = GameMain.data.spaceSector;
            // This uses the same liveness test as VolVersGraine: same game, the pool slot still
            // holds the id, and dfTinderId is positive.
            bool enVie = suiviePour == GameMain.data && secteur.enemyPool[suivie].id == suivie
                && secteur.enemyPool[suivie].dfTinderId > 0;
            // Something is only said when the seed was last seen under 60000 units away in this
            // game. A seed lost from farther off is dropped silently at the end of the method.
            if (!enVie && suiviePour == GameMain.data && suivieDistance < 60000)
            {
                // La cible a disparu de très près : la graine a éclos. Si sa visée n'est
                // pas une ruche vivante toute proche, on le dit, on rappelle la flotte
                // et on propose la graine suivante.
                int visant = suivieCible;
                // visant of 0 means the seed's target was never known, so there is no hive to
                // check.
                EnemyDFHiveSystem ruche = visant > 0 ? secteur.GetHiveByAstroId(visant) : null;
                // Nothing is said only if the targeted hive exists, is alive and lies within
                // 200000 units of the player.
                if (ruche == null || !ruche.isAlive ||
                    (PosRuche(ruche) - GameMain.mainPlayer.uPosition).magnitude > 200000)
                {
                    dire(163, "", "");
                    // The && chain calls Rentrer only when combat is allowed and the pursuit is
                    // empty or "graine". AttendreFlotte runs only if Rentrer's reply equals the
                    // translated text.
                    if (CombatAutorise && (poursuite == "" || poursuite == "graine")
                        && Rentrer() == T("La flotte rentre")) AttendreFlotte(3);
                    VectorLF3 moi = GameMain.mainPlayer.uPosition;
                    // This uses the same stage filter and distance order as RapportGraines, so the
                    // offered seed is the one a new report would list first.
                    Graine suivante = Graines().Where(x => x.Etape <= 0)
                        .OrderBy(x => (x.Pos - moi).magnitude).FirstOrDefault();
                    if (suivante != null && RepereAutorise)
                        dire(172, "", PhraseGraine(suivante, moi, false) + ProposerGraine(suivante, T(". On y va ?")));
                }
            }
            // Every path that ends the pursuit clears suivie, so the vanish check runs at most
            // once per followed seed.
            suivie = 0;
        }

        // Repérer les nouvelles graines d'arbre qui visent nos systèmes, et les ruches
        // qui naissent là où elles visaient. Tous les 5 cycles seulement.
        public static void SuivreGraines(Action<int, string, string> dire)
        {
            // The counter grows on every call, so the body runs on calls 5, 10, 15 and so on.
            if (++tourGraines % 5 != 0) return;
            // Game ticks are divided by 60 to give seconds, and these are compared with the
            // previous run to detect time going backwards.
            double maintenant = GameMain.gameTick / 60.0;
            // Autre partie, ou temps de jeu qui redescend : on repart sur le monde actuel
            // plutôt que sur celui d'avant.
            bool neuve = grainesPour != GameMain.data || maintenant < grainesTemps;
            // On a reset, both memories start empty and are bound to the current game.
            if (neuve)
            {
                grainesVues.Clear(); ciblesVides.Clear(); grainesPour = GameMain.data;
            }
            grainesTemps = maintenant;
            List<Graine> graines = Graines();
            // Holds the star indices of systems that contain one of our factories. Only seeds
            // heading there are announced.
            HashSet<int> nosSystemes = new HashSet<int>(Usines("").Where(AEntites).Select(IndexEtoile));
            foreach (Graine g in graines)
            {
                // A seed whose target is not alive yet is aiming at an empty spot, and that spot
                // is watched for a hive being born.
                if (!g.Vers.isAlive) ciblesVides.Add(g.Cible);
                // Pas de « graine en route » au premier tour en partie neuve : ce sont des
                // graines du monde, pas des naissances.
                if (!grainesVues.ContainsKey(g.Ennemi))
                {
                    // The first sighting of each seed is recorded either way, but it is only
                    // announced outside a reset, so seeds already present in a loaded game stay
                    // silent.
                    grainesVues[g.Ennemi] = g.Cible;
                    if (!neuve && nosSystemes.Contains(g.Vers.starData.index))
                        dire(160, g.Vers.starData.displayName, "temps=" + Math.Round(g.Arrivee));
                }
            }
            // Une visée vide qui prend vie : une ruche est née. Si plus aucune graine
            // n'y va, on l'oublie.
            foreach (int cible in ciblesVides.ToList())
            {
                // The loop runs over a copy made by ToList because entries are removed while
                // looping.
                EnemyDFHiveSystem ruche = GameMain.data.spaceSector.GetHiveByAstroId(cible);
                // A watched spot that now has a live hive is dropped and reported, but only if its
                // system is visible at the current exploration level.
                if (ruche != null && ruche.isAlive)
                {
                    ciblesVides.Remove(cible);
                    if (SystemeVisible(ruche.starData)) dire(164, ruche.starData.displayName, "");
                }
                else if (!graines.Any(g => g.Cible == cible)) ciblesVides.Remove(cible);
            }
            // Seeds that no longer exist are forgotten, so the memory does not grow and a reused
            // id counts as a new seed.
            foreach (int ennemi in grainesVues.Keys.ToList())
                if (!graines.Any(g => g.Ennemi == ennemi)) grainesVues.Remove(ennemi);
        }

        // Nom de la recherche qui donne le niveau, tel que le jeu l'affiche : on le lit
        // dans la liste des récompenses d'une technologie plutôt que de deviner.
        private static string RechercheExploration(int niveau)
        {
            // Scans every tech for an unlock entry pairing FonctionExploration with the rounded
            // value niveau, and quotes that tech's name. For example, a name with no digits and
            // niveau 3 gives «name 3».
            foreach (TechProto tech in LDB.techs.dataArray)
            {
                if (tech == null || tech.UnlockFunctions == null || tech.UnlockValues == null) continue;
                for (int i = 0; i < tech.UnlockFunctions.Length && i < tech.UnlockValues.Length; i++)
                    if (tech.UnlockFunctions[i] == FonctionExploration && (int)Math.Round(tech.UnlockValues[i]) == niveau)
                        return "« " + tech.name + (tech.name.Any(char.IsDigit) ? "" : " " + niveau) + " »";
            }
            // This fallback text is used when no tech unlocks that level.
            return T("l'exploration de l'univers niveau {0}", niveau);
        }

        // À quel niveau d'exploration cette planète devient visible.
        private static int NiveauPourVoir(PlanetData p)
        {
            // The levels are 1 for a planet with our factory or the current planet, 2 for another
            // planet in the current system, 3 for a planet of another star closer than 1.44e7
            // units, and 4 beyond that. For example, a star 2e7 units away gives 4.
            if (p.factory != null) return 1;                       // une de nos usines
            if (p != GameMain.localPlanet)
                return p.star != GameMain.localStar
                    ? (p.star.uPosition - GameMain.mainPlayer.uPosition).magnitude < 1.44e7
                        ? 3 : 4 : 2;                               // autre système, proche ou lointain / même système
            return 1;                                              // ici
        }

        private static bool PlaneteVisible(PlanetData p)
        {
            // A planet counts as visible once the observed level reaches the level NiveauPourVoir
            // asks for.
            return GameMain.history.universeObserveLevel >= NiveauPourVoir(p);
        }

        // Où trouver une ressource dans la galaxie ? Les pousses de la Nuée
        // (gisement de spores, gelée d'ombre) sont des « gisements » comme les
        // autres : les demander marche comme pour le minerai.
        private static string ChercherRessource(string nom)
        {
            // Finds the nearest visible planet offering the item through its gas, its ocean or
            // scanned veins. It also starts scans on up to 20 unscanned planets and says how many
            // planets are still hidden.
            if (nom == "") return "RESSOURCE\n" + T("Préciser ?nom=");
            string refus;
            // IdObjet returns 0 when the name gives no item, and refus then holds the reply.
            int id = IdObjet(nom, out refus);
            if (id == 0) return "RESSOURCE\n" + refus;
            // These are all vein types mined for the item. The array is empty when the item comes
            // only from gas or an ocean.
            VeinProto[] veines = LDB.veins.dataArray.Where(v => v != null && v.MiningItem == id).ToArray();
            VectorLF3 moi = GameMain.mainPlayer.uPosition;
            // Toutes les planètes connues du joueur, classées de la plus proche.
            List<PlanetData> connues = GameMain.galaxy.stars.Where(s => s != null)
                .SelectMany(s => s.planets).Where(p => p != null)
                .OrderBy(p => (p.uPosition - moi).magnitude).ToList();
            // Ce que le niveau d'exploration laisse voir (cf. NiveauPourVoir).
            // On dit combien de planètes il y a encore à découvrir.
            List<PlanetData> planetes = connues.Where(p => PlaneteVisible(p)).ToList();
            // Planètes visibles dont le relevé des gisements n'a pas encore
            // tourné : encore inconnues tant qu'il n'est pas fait.
            List<KeyValuePair<PlanetData, string>> trouvees = new List<KeyValuePair<PlanetData, string>>();
            // Visible planets whose veins are not yet known are collected so their scans can be
            // started after the loop.
            List<PlanetData> sansRelevé = new List<PlanetData>();
            // planetes is sorted by distance and this loop keeps that order, so trouvees[0] is
            // always the nearest planet that was found.
            foreach (PlanetData p in planetes)
            {
                // Géante rencontrée : pas de veines, mais on peut pomper dans l'atmosphère.
                if (p.gasItems != null && p.gasItems.Contains(id))
                    { trouvees.Add(new KeyValuePair<PlanetData, string>(p, T("géante gazeuse"))); continue; }
                // An ocean planet counts when its water item is the one asked for, and it skips
                // the vein count.
                if (p.waterItemId == id)
                    { trouvees.Add(new KeyValuePair<PlanetData, string>(p, T("océan"))); continue; }
                // Les veines se comptent sur les planètes relevées ; une géante gazeuse n'en a pas.
                if (veines.Length == 0 || p.type == EPlanetType.Gas) continue;
                // An unscanned planet has no vein data yet, so it is set aside instead of being
                // counted as empty.
                if (!p.scanned) { sansRelevé.Add(p); continue; }
                int gisements = 0;
                VeinGroup[] groupes = p.runtimeVeinGroups;
                // Group 0 is skipped. Each later group whose type matches one of the vein types
                // adds its count.
                for (int i = 1; groupes != null && i < groupes.Length; i++)
                    if (veines.Any(v => v.ID == (int)groupes[i].type)) gisements += groupes[i].count;
                // A scanned planet with no matching veins is left out.
                if (gisements > 0)
                    trouvees.Add(new KeyValuePair<PlanetData, string>(p, T("{0} veines", gisements)));
            }
            // On met les relevés en route pour la prochaine fois plutôt que de geler la
            // partie le temps de scanner toutes les planètes d'un coup.
            foreach (PlanetData p in sansRelevé.Take(20))
                if (!p.scanning) p.RunScanThread();
            string decouvrir = "";
            // Min is only called when at least one planet is hidden, and it gives the lowest level
            // that would reveal more. For example, 30 known and 22 visible reports 8 hidden.
            if (planetes.Count < connues.Count)
            {
                int plus = connues.Where(p => !PlaneteVisible(p)).Min(p => NiveauPourVoir(p));
                decouvrir = T(". {0} planètes cachées. Pour en voir plus, il faudrait {1}",
                    connues.Count - planetes.Count, RechercheExploration(plus));
            }
            // With nothing found, the reply depends on pending scans. For example, 35 unscanned
            // planets reports 20 under study, matching the Take(20) above.
            if (trouvees.Count == 0)
                return "RESSOURCE\n" + NomObjet(id) + ". " + (sansRelevé.Count > 0
                    ? T("J'étudie {0} planètes. Redemande dans une minute", Math.Min(20, sansRelevé.Count))
                    : T("Aucune planète connue n'en a")) + decouvrir;
            // This is the nearest planet found, and the route offer is made for it.
            KeyValuePair<PlanetData, string> mieux = trouvees[0];
            PlanetData m = mieux.Key;
            // Only a stop on the current planet counts as here. While sailing, the distance is
            // given instead.
            bool ici = m == GameMain.localPlanet && !GameMain.mainPlayer.sailing;
            // The plural is used when there are more than two finds in total, and at most eight
            // more lines follow, so nine planets at most are named.
            return "RESSOURCE\n" + NomObjet(id) + ". " +
                (ici ? T("Ici même") : T("{0}, à {1}", m.displayName, Distance((m.uPosition - moi).magnitude))) +
                ", " + mieux.Value +
                (trouvees.Count > 1 ? (trouvees.Count > 2 ? T(". {0} autres", trouvees.Count - 1)
                                                          : T(". {0} autre", trouvees.Count - 1)) : "") + decouvrir + Proposer(m.astroId) +
                string.Join("", trouvees.Skip(1).Take(8)
                    .Select(k => "\n- " + k.Key.displayName + " (" + Distance((k.Key.uPosition - moi).magnitude) + ") : " + k.Value).ToArray());
        }

        // --- Prévu contre réel ---
        // Ce qui est demandé mais qui tourne au-dessous de ce qu'on attend à plein régime.
        private static string PrevuReel()
        {
            // Keeps items with demand and a reference rate whose rate, Prod[1], is under 90% of
            // RefProd, and that have Attendu above 0 or Manque above Plein. For example, a RefProd
            // of 60 and a rate of 50 give 83%, which is under 54, so the item is listed.
            List<Objet> manque = Analyser("").Values
                .Where(x => x.Total > 0 && x.RefProd > 0 && x.Prod[1] < 0.9 * x.RefProd &&
                            (x.Attendu > 0 || x.Manque > x.Plein))
                .OrderByDescending(x => x.Attendu).ThenBy(x => x.Prod[1] / x.RefProd).ToList();
            if (manque.Count == 0) return "PRÉVU CONTRE RÉEL\n" + T("Tout ce qui est demandé tourne comme prévu");
            // Only the first ten are listed: larger Attendu first, and on ties the lowest ratio
            // first.
            return "PRÉVU CONTRE RÉEL\n" + string.Join("\n", manque.Take(10)
                .Select(x => "- " + T("{0} : {1} du prévu, {2} sur {3} par minute", x.Nom, Pct(x.Prod[1] / x.RefProd), N(x.Prod[1]), N(x.RefProd))).ToArray());
        }

        // --- Nuée des ombres sur place ---
        private static int BasesDe(PlanetData p)
        {
            // Counts the live bases on a planet. Slot 0 is skipped, a slot whose id differs from
            // its index is treated as empty, and razed bases are left out.
            if (p.factory == null || p.factory.enemySystem == null) return 0;
            int n = 0;
            for (int i = 1; i < p.factory.enemySystem.bases.cursor; i++)
            {
                DFGBaseComponent b = p.factory.enemySystem.bases.buffer[i];
                if (b != null && b.id == i && !BaseRasee(p.factory, b)) n++;
            }
            return n;
        }

        // Tous les relais, et ceux posés (stage 2) comptés par planète visée.
        private static Dictionary<int, int> RelaisPoses(IEnumerable<EnemyDFHiveSystem> ruches, out int relais)
        {
            // Counts every valid relay of the given hives into relais, and counts the stage-2 ones
            // by the astro they target.
            Dictionary<int, int> parPlanete = new Dictionary<int, int>();
            relais = 0;
            foreach (EnemyDFHiveSystem h in ruches)
                for (int i = 1; i < h.relays.cursor; i++)
                {
                    DFRelayComponent r = h.relays.buffer[i];
                    if (r == null || r.id != i) continue;
                    relais++;
                    if (r.stage == 2)
                    {
                        int n;
                        parPlanete.TryGetValue(r.targetAstroId, out n);
                        parPlanete[r.targetAstroId] = n + 1;
                    }
                }
            return parPlanete;
        }

        /// <summary>
        /// Builds the planets of a system that still hold bases or relays, ordered with the current
        /// planet first and the rest by distance.
        /// </summary>
        private static List<Sale> PlanetesSales(StarData s, Dictionary<int, int> poses)
        {
            List<Sale> planetes = new List<Sale>();
            foreach (PlanetData p in s.planets)
            {
                if (p == null) continue;
                Sale x = new Sale { Planete = p, Bases = BasesDe(p) };
                // TryGetValue writes 0 into Relais when no relay targets this planet.
                poses.TryGetValue(p.astroId, out x.Relais);
                if (x.Total > 0) planetes.Add(x);
            }
            // La planète où l'on est d'abord, puis de la plus proche.
            VectorLF3 moi = GameMain.mainPlayer.uPosition;
            // While sailing, no planet is "here", so the order is by distance alone.
            PlanetData ici = GameMain.mainPlayer.sailing ? null : GameMain.localPlanet;
            return planetes.OrderBy(x => x.Planete == ici ? -1 : (x.Planete.uPosition - moi).magnitude).ToList();
        }

        private static string Purge(string depart, bool fin)
        {
            // Setting purgeSysteme to -1 disarms SuivrePurge.
            if (fin) { purgeSysteme = -1; return "PURGE\n" + T("Purge arrêtée"); }
            StarData systeme = GameMain.localStar;
            if (systeme == null) return "PURGE\n" + T("Il faut être dans un système");
            if (!GameMain.data.spaceSector.isCombatMode) return "PURGE\n" + T("La Nuée des ombres est désactivée dans cette partie");
            List<EnemyDFHiveSystem> ruches = Ruches(systeme).ToList();
            List<EnemyDFHiveSystem> vivantes = ruches.Where(h => h.isAlive).ToList();
            int relais;
            List<Sale> planetes = PlanetesSales(systeme, RelaisPoses(ruches, out relais));
            // A clean system also disarms any earlier purge.
            if (vivantes.Count == 0 && planetes.Count == 0 && relais == 0)
            { purgeSysteme = -1; return "PURGE\n" + T("Système {0} déjà propre", systeme.displayName); }
            // These two fields arm SuivrePurge for this system and this game.
            purgeSysteme = systeme.index;
            purgePour = GameMain.data;

            List<string> restants = new List<string>();
            foreach (EnemyDFHiveSystem h in vivantes) restants.Add(T("{0} niveau {1}", NomRuche(h), h.evolve.level));
            if (relais > 0) restants.Add(T("{0} relais", relais));
            if (planetes.Count > 0)
                restants.Add(planetes.Count > 1 ? T("{0} planètes occupées", planetes.Count)
                                                : T("{0} planète occupée", planetes.Count));
            // The weakest hive is the one with the lowest evolution level, or null if none is
            // alive.
            EnemyDFHiveSystem faible = vivantes.OrderBy(h => h.evolve.level).FirstOrDefault();
            PlanetData ici = GameMain.mainPlayer.sailing ? null : GameMain.localPlanet;
            // PlanetesSales puts the current planet first, so checking index 0 is enough.
            bool planeteIci = planetes.Count > 0 && planetes[0].Planete == ici;

            // Par la ruche la plus faible, ou par les planètes occupées.
            bool vaudraLaPeine = depart == "ruche" ? faible != null
                : depart == "planetes" ? planetes.Count == 0 && faible != null
                : !planeteIci && faible != null && (faible.evolve.level <= NiveauJeune || planetes.Count == 0);
            string annonce = "PURGE\n" + T("Purge de {0}. ", systeme.displayName) + string.Join(", ", restants.ToArray()) + ". ";
            // "ruche" starts with the weakest hive whenever one lives. "planetes" starts with a
            // hive only when no planet is occupied. The default starts with a hive only when the
            // player is not on an occupied planet and the hive is level 5 or less, or no planet is
            // occupied. For example, default mode, elsewhere, hive level 7 and two occupied
            // planets starts with a planet.
            if (vaudraLaPeine)
            {
                // purgeCible holds either a hive astro id or a planet astro id, and SuivrePurge
                // tells them apart by the 1000000 threshold.
                purgeCible = faible.hiveAstroId;
                return annonce + (depart == "" && faible.evolve.level <= NiveauJeune
                    ? T("Elle est jeune : on commence par {0}", NomRuche(faible))
                    : T("On commence par {0}", NomRuche(faible))) + Proposer(faible.hiveAstroId);
            }
            // Sinon, par la première planète occupée.
            if (planetes.Count == 0) return annonce + T("Il ne reste que des relais en vol");
            // Reaching here with no planets ends at the relay-only reply above, so planetes[0]
            // exists.
            Sale c = planetes[0];
            purgeCible = c.Planete.astroId;
            // The "too strong" explanation is only given in default mode, when a hive lives and
            // the player is not on an occupied planet.
            string pourquoi = depart == "" && !planeteIci && faible != null
                ? T("{0} est trop forte pour l'instant. ", NomRuche(faible)) : "";
            return annonce + pourquoi + (planeteIci
                ? T("On commence ici, {0} : {1}", c.Planete.displayName, Cibles(c))
                : T("On commence par {0} : {1}", c.Planete.displayName, Cibles(c))) + Proposer(c.Planete.astroId);
        }

        /// <summary>
        /// Base counts take the singular or plural, and the parts are joined with " et ".
        /// </summary>
        private static string Cibles(Sale c)
        {
            List<string> morceaux = new List<string>();
            if (c.Bases > 0) morceaux.Add(c.Bases > 1 ? T("{0} bases", c.Bases) : T("{0} base", c.Bases));
            if (c.Relais > 0) morceaux.Add(T("{0} relais", c.Relais));
            return string.Join(" et ", morceaux.ToArray());
        }

        // Cible de la purge tombée → ruche jeune ou planète occupée suivante → ruches → terminé.
        private static void SuivrePurge(StarData s, List<EnemyDFHiveSystem> vivantes, List<Sale> sales, Action<int, string, string> dire)
        {
            // Acts only for the armed system in the same game. A system with nothing left alive or
            // occupied disarms the purge.
            if (purgeSysteme != s.index || purgePour != GameMain.data) return;
            if (vivantes.Count == 0 && sales.Count == 0) { purgeSysteme = -1; return; }   // plus rien
            // Patience : tant que la cible de la purge tient encore, on ne parle pas.
            // Ce n'est que quand elle tombe qu'il y a quelque chose à dire — la suivante.
            bool aRuche = purgeCible >= 1000000;
            // Astro ids of at least 1000000 are taken as hives. Anything lower is looked up among
            // the occupied planets.
            bool encore = aRuche
                ? vivantes.Any(h => h.hiveAstroId == purgeCible)
                : sales.Any(x => x.Planete.astroId == purgeCible);
            // Nothing is said while the current target still stands.
            if (encore) return;
            // A young hive, level 5 or less, goes before an occupied planet unless that planet is
            // the current one. Otherwise the nearest occupied planet goes next. The message code
            // depends on whether Proposer returns empty text.
            EnemyDFHiveSystem faible = vivantes.OrderBy(h => h.evolve.level).FirstOrDefault();
            // Une ruche jeune passe avant une planète occupée qui n'est pas celle où l'on
            // est ; sinon, la planète occupée la plus proche.
            if (sales.Count > 0 && !(faible != null && faible.evolve.level <= NiveauJeune && sales[0].Planete != (GameMain.mainPlayer.sailing ? null : GameMain.localPlanet)))
            { purgeCible = sales[0].Planete.astroId; dire(Proposer(purgeCible) == "" ? 176 : 175, sales[0].Planete.displayName, "nombre=" + sales[0].Total); return; }
            // Puis les ruches, de la plus faible.
            if (faible == null) return;
            // Proposer is called here as in the planet branch, but its text is not used.
            purgeCible = faible.hiveAstroId;
            Proposer(purgeCible);
            dire(177, NomRuche(faible), "nombre=" + faible.evolve.level);
        }

        // Relais et bases du système où l'on est, relevés au fil de l'eau : on dit
        // quand une planète ou le système entier est libéré.
        public static void SuivreNettoyage(Action<int, string, string> dire)
        {
            // Runs on every fifth call. It compares each planet's relays and bases with the
            // previous snapshot and tracks the whole system in sales.
            if (++tourNettoyage % 5 != 0) return;
            double maintenant = GameMain.gameTick / 60.0;
            if (occupeesPour != GameMain.data || maintenant < occupeesTemps)
            {
                occupees.Clear(); sales.Clear(); occupeesPour = GameMain.data;
            }
            occupeesTemps = maintenant;
            // With no system or combat off, it returns after the time update without changing the
            // snapshots.
            StarData systeme = GameMain.localStar;
            if (systeme == null || !GameMain.data.spaceSector.isCombatMode) return;
            List<EnemyDFHiveSystem> ruches = Ruches(systeme).ToList();
            int relais;
            int occupation = 0;
            Dictionary<int, int> poses = RelaisPoses(ruches, out relais);
            List<EnemyDFHiveSystem> vivantes = ruches.Where(h => h.isAlive).ToList();
            foreach (PlanetData p in systeme.planets)
            {
                if (p == null) continue;
                // Each planet gets a fresh snapshot, and relays default to 0 through TryGetValue.
                Occupation o = new Occupation();
                poses.TryGetValue(p.astroId, out o.Relais);
                o.Bases = BasesDe(p);
                occupation += o.Relais + o.Bases;
                Occupation avant;
                if (occupees.TryGetValue(p.astroId, out avant))
                {
                    // Before Relais 2 and Bases 1, now Relais 0 and Bases 1, takes the first
                    // branch with nombre=1. Any occupation falling to zero takes the second. A
                    // planet with no previous snapshot says nothing.
                    if (avant.Relais > 0 && o.Relais == 0 && o.Bases > 0)
                        dire(165, p.displayName, "nombre=" + o.Bases);
                    else if (avant.Relais + avant.Bases > 0 && o.Relais + o.Bases == 0)
                        dire(166, p.displayName, "");
                }
                // The snapshot is stored even when unchanged, so the next run compares against it.
                occupees[p.astroId] = o;
            }
            // The purge follow-up uses the same relay counts as this run.
            if (purgeSysteme == systeme.index) SuivrePurge(systeme, vivantes, PlanetesSales(systeme, poses), dire);
            // sales uses the star index to mean occupied planets were seen, and 1000 plus the
            // index to mean any enemy presence. The two stay apart while star indices are below
            // 1000. Each message below fires once, when its mark is removed.
            if (occupation > 0 || relais > 0 || vivantes.Count > 0)
            {
                if (occupation == 0 && vivantes.Count > 0 && sales.Contains(systeme.index))
                {
                    sales.Remove(systeme.index);
                    dire(167, NomRuche(vivantes[0]), "");
                }
                else if (occupation > 0) sales.Add(systeme.index);
                sales.Add(1000 + systeme.index);
                return;
            }
            // Reached only when no hive, relay or occupation is left in the system.
            sales.Remove(systeme.index);
            if (sales.Remove(1000 + systeme.index)) dire(168, systeme.displayName, "");
        }

        private static UnityEngine.Vector3 PosBalise(MarkerComponent m)
        {
            // Needs a marker on a planet, because PlaneteBalise returns null for anything else and
            // its factory is dereferenced here.
            return PlaneteBalise(m).factory.entityPool[m.entityId].pos;
        }

        // La planète d'une balise posée (pour la proposer à Y aller), ou null.
        private static PlanetData PlaneteBalise(MarkerComponent m)
        {
            // Ids of 0 or less, or multiples of 100, give null. For example, 100 gives null and
            // 103 is looked up with PlanetById.
            if (m.astroId <= 0 || m.astroId % 100 == 0) return null;   // rien / étoile
            return GameMain.galaxy.PlanetById(m.astroId);
        }
    }
}
