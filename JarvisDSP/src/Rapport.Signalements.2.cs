/*
 * Builds the spoken reports about dark fog seeds, resource locations, planned versus actual output
 * and system purges, and the periodic watchers that announce changes. The watchers
 * SuivreInterception, SuivreGraines and SuivreNettoyage take a dire callback of code, name and
 * extra text, and skip work with modulo counters on repeated calls. Static fields carry state
 * between calls: the tracked seed, seeds already seen, empty hive targets, the purge system and
 * target, and per-planet occupation. Each group of fields records the GameData it belongs to. When
 * that reference changes, or game time goes backwards, the state is reset so that a loaded save
 * raises no stale announcements.
 */
using BepInEx;
using HarmonyLib;
using UnityEngine;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.UI;
using static JarvisDSP.Jarvis;
#pragma warning disable CS0162

namespace JarvisDSP
{
    internal static partial class Rapport
    {
        static String RapportGraines(Boolean cap)
        {
            VectorLF3 moi = GameMain.mainPlayer.uPosition;
            // Only seeds whose Etape is zero or below are kept, nearest first, so index 0 is the
            // seed used for the heading and for the proposal.
            List<Graine> dehors = Graines().Where(g => g.Etape <= 0).OrderBy(g => (g.Pos - moi).magnitude).ToList();
            // The note about exploration research is appended only below observation level 3, and
            // it names the technology that unlocks level 3.
            String manque = GameMain.history.universeObserveLevel >= 3 ? ""
                : T(". Je ne vois que ce système. Il faudrait {0}", RechercheExploration(3));
            if (dehors.Count == 0) return "GRAINES\n" + T("Aucune graine en vue") + manque;
            Func<Graine, String> phrase = g => PhraseGraine(g, moi, !cap);
            // In heading mode the navigation marker is pointed at the nearest seed before it is
            // described, and the remaining seeds are not listed.
            if (cap) return "GRAINES\n" + CapGraine(dehors[0].Ennemi, dehors[0].Cible) + " " + phrase(dehors[0]);
            // The wording changes with the count: with three seeds the first sentence gives "3"
            // and the nearest, and the other two follow as bullet lines.
            String premiere = (dehors.Count > 1 ? T("{0} graines en route. La plus proche va {1}", dehors.Count, phrase(dehors[0])) : T("Une graine {0}", phrase(dehors[0]))) + manque;
            if (RepereAutorise) premiere += ProposerGraine(dehors[0], T(". Je mets le cap dessus ?"));
            return "GRAINES\n"
                + premiere
                + String.Join("", dehors.Skip(1).Select(g => "\n- " + T("Graine {0}", phrase(g))).ToArray());
        }

        static String CapGraine(Int32 ennemi, Int32 cible)
        {
            if (!RepereAutorise) return T("Le repère de navigation est désactivé dans la configuration du mod");
            PlayerNavigation nav = GameMain.mainPlayer.navigation;
            // The current astro marker is saved so that the undo closure registered below can put
            // it back.
            Int32 avant = nav.indicatorAstroId;
            nav.indicatorEnemyId = ennemi;
            // Reading the id back tells whether the game accepted the enemy. If it did not, the
            // seed is gone and no tracking state is changed.
            if (nav.indicatorEnemyId != ennemi) return T("Elle n'est plus là");
            // These fields make SuivreInterception treat this seed as already tracked, and a fresh
            // Interception starts its approach history from zero.
            suivie = ennemi;
            suivieCible = cible;
            suiviePour = GameMain.data;
            interception = new Interception();
            Retenir(() =>
            {
                nav.indicatorAstroId = avant;
                return T("Cap sur la graine annulé");
            });
            return T("Cap sur la graine");
        }

        // Le vol en cours n'a qu'une étape : la cible est l'ennemi indiqué par le repère.
        // L'approche est projetée sur la direction de l'ennemi ; dans l'espace on retranche sa vitesse.
        static Boolean VolVersGraine(EtatVol e, VectorLF3 v)
        {
            Player mp = GameMain.mainPlayer;
            Int32 ennemi = mp.navigation.indicatorEnemyId;
            SpaceSector ss = GameMain.data.spaceSector;
            // The id must lie inside the pool cursor, its slot must still hold that same id, and
            // it must have a tinder id. Otherwise the marker does not point at a live seed and the
            // caller gets false.
            if (ennemi <= 0 || ss == null || ennemi >= ss.enemyCursor || ss.enemyPool[ennemi].id != ennemi || ss.enemyPool[ennemi].dfTinderId <= 0) return false;
            VectorLF3 pos = default(VectorLF3);
            ss.TransformFromAstro(ss.enemyPool[ennemi].astroId, ref pos, ss.enemyPool[ennemi].pos);
            VectorLF3 dCible = pos - mp.uPosition;
            // Flooring the distance at 1 keeps the projection below, and later divisions by
            // e.Distance, from dividing by zero.
            Double dist = Math.Max(1d, dCible.magnitude);
            e.Cible = T("la graine");
            // A negative id with kind 3 marks an enemy target, and SuivreInterception negates
            // CibleId again to get the enemy id back.
            e.CibleId = -ennemi;
            e.CibleGenre = 3;
            e.CX = dCible.x;
            e.CY = dCible.y;
            e.CZ = dCible.z;
            e.Distance = dist;
            // Example: ship velocity (100,0,0), seed velocity (20,0,0) in space and offset
            // (1000,0,0) give vv (80,0,0). The approach is then 80·1000/1000 = 80, which is
            // positive when closing in.
            VectorLF3 vv = ss.enemyPool[ennemi].astroId == 0 ? v - ss.enemyPool[ennemi].vel : v;
            e.Approche = e.EnVol ? (vv.x * dCible.x + vv.y * dCible.y + vv.z * dCible.z) / dist : 0d;
            // A target closer than 1.6e6 is flagged as being in the same system.
            e.MemeSysteme = dist < 1.6e6d;
            return true;
        }

        // Suit la graine visée pendant le vol ; quand elle disparaît de près sans avoir rejoint
        // sa ruche, on l'annonce détruite et on propose la graine suivante.
        public static void SuivreInterception(EtatVol e, Action<Int32, String, String> dire)
        {
            if (e.CibleGenre == 3)
            {
                // The target changed or a different game is loaded, so tracking restarts on this
                // seed. Its destination is looked up among the seeds in flight, or 0 if it is not
                // found.
                if (suivie != -e.CibleId || suiviePour != GameMain.data)
                {
                    suivie = -e.CibleId;
                    suiviePour = GameMain.data;
                    Graine g = Graines().FirstOrDefault(x => x.Ennemi == suivie);
                    suivieCible = g == null ? 0 : g.Cible;
                    interception = new Interception();
                }
                // The last distance is kept so that a later disappearance can be judged as
                // happening near the player.
                suivieDistance = e.Distance;
                if (e.Distance < 60000d) chasse = DateTime.Now;
                // The fourth argument is the component of the F vector along the direction to the
                // seed, because the offset C is divided by the distance.
                if (e.EnVol) interception.Suivre(e.Temps, e.Distance,
                    e.Approche,
                    (Double)(e.CX * e.FX + e.CY * e.FY + e.CZ * e.FZ) / Math.Max(1d, e.Distance),
                    e.Distorsion, dire);
                return;
            }
            // Nothing was being followed, so there is nothing to check for destruction.
            if (suivie == 0) return;
            SpaceSector ss = GameMain.data.spaceSector;
            // The GameData comparison comes first, so the enemy pool is indexed only for the same
            // game. A reused slot or a missing tinder id counts as gone.
            Boolean detruit = suiviePour != GameMain.data || ss.enemyPool[suivie].id != suivie || ss.enemyPool[suivie].dfTinderId <= 0;
            // Ce qui disparaît ici de près, c'est la graine qu'on suivait.
            if (detruit && suiviePour == GameMain.data && suivieDistance < 60000d)
            {
                // A seed that vanishes within 200000 of its live destination hive is taken to have
                // arrived, so only the other cases are announced as destroyed.
                EnemyDFHiveSystem rs = suivieCible > 0 ? ss.GetHiveByAstroId(suivieCible) : null;
                if (rs == null || !rs.isAlive || (PosRuche(rs) - GameMain.mainPlayer.uPosition).magnitude > 200000d)
                {
                    dire(163, "", "");
                    if (CombatAutorise)
                    {
                        // The fleet is recalled only when no pursuit is set or the pursuit is the
                        // seed chase. It waits only if Rentrer reports that the fleet is actually
                        // returning.
                        if (poursuite == "" || poursuite == "graine")
                        {
                            if (Rentrer() == T("La flotte rentre")) AttendreFlotte(3);
                        }
                    }
                    VectorLF3 moi = GameMain.mainPlayer.uPosition;
                    // The next proposal is the nearest seed still out, chosen with the same filter
                    // and order as RapportGraines.
                    Graine g = Graines().Where(x => x.Etape <= 0).OrderBy(x => (x.Pos - moi).magnitude).FirstOrDefault();
                    if (g != null && RepereAutorise) dire(172, "", PhraseGraine(g, moi, false) + ProposerGraine(g, T(". On y va ?")));
                }
            }
            // Tracking ends after any non-seed target, whether or not something was announced.
            suivie = 0;
        }

        // Suit les graines en route : nouvelles venues vers nos systèmes, ruches nées à une cible vide.
        public static void SuivreGraines(Action<Int32, String, String> dire)
        {
            // The increment runs on every call, but the work runs on one call in five.
            if ((tourGraines = tourGraines + 1) % 5 != 0) return;
            Double temps = GameMain.gameTick / 60d;
            // Time is gameTick / 60. A time earlier than the last pass means an older save was
            // loaded, so the memories are cleared and no arrivals are announced on this pass.
            Boolean revenu = grainesPour != GameMain.data || temps < grainesTemps;
            if (revenu) { grainesVues.Clear(); ciblesVides.Clear(); grainesPour = GameMain.data; }
            grainesTemps = temps;
            List<Graine> dehors = Graines();
            // Indexes of the stars taken from Usines through nl and nm. A new seed is announced
            // only if it heads to one of these stars.
            HashSet<Int32> venantes = new HashSet<Int32>(
                Usines("").Where(nl)
                    .Select(nm));
            foreach (Graine g in dehors)
            {
                // A target with no live hive is remembered, so that a hive appearing there later
                // can be reported as a seed landing.
                if (!g.Vers.isAlive) ciblesVides.Add(g.Cible);
                // Each seed is announced at most once while it stays in flight.
                if (grainesVues.ContainsKey(g.Ennemi)) continue;
                grainesVues[g.Ennemi] = g.Cible;
                // Code 160 carries the star name and the arrival time, rounded to a whole number.
                if (!revenu && venantes.Contains(g.Vers.starData.index)) dire(160, g.Vers.starData.displayName, "temps=" + Math.Round(g.Arrivee));
            }
            // Une cible vide où une ruche vit de nouveau : une graine s'y est posée.
            foreach (Int32 id in ciblesVides.ToList())
            {
                // The loop runs over a copy because entries are removed during the pass.
                EnemyDFHiveSystem r = GameMain.data.spaceSector.GetHiveByAstroId(id);
                if (r != null && r.isAlive)
                {
                    ciblesVides.Remove(id);
                    // A hive that came alive is reported only if its star is visible at the
                    // current exploration level. The entry is dropped either way.
                    if (SystemeVisible(r.starData)) dire(164, r.starData.displayName, "");
                }
                else if (!dehors.Any(g => g.Cible == id)) ciblesVides.Remove(id);
            }
            // Seeds no longer in flight are forgotten, so that a reused enemy id would count as
            // new.
            foreach (Int32 id in grainesVues.Keys.ToList())
            {
                if (!dehors.Any(g => g.Ennemi == id)) grainesVues.Remove(id);
            }
        }

        static String RechercheExploration(Int32 niveau)
        {
            // Looks for the technology whose exploration unlock value rounds to the requested
            // level.
            foreach (TechProto p in LDB.techs.dataArray) if (p != null && p.UnlockFunctions != null && p.UnlockValues != null)
                    for (Int32 i = 0; i < p.UnlockFunctions.Length && i < p.UnlockValues.Length; i++)
                        if (p.UnlockFunctions[i] == FonctionExploration && (Int32)Math.Round(p.UnlockValues[i]) == niveau)
                            return "« " + p.name + (p.name.Any(Char.IsDigit) ? "" : " " + niveau) + " »";
            // If no technology matches, a generic phrase with the level is returned.
            return T("l'exploration de l'univers niveau {0}", niveau);
        }

        static Int32 NiveauPourVoir(PlanetData p)
        {
            // A planet with a factory needs only level 1, whatever its distance.
            if (p.factory != null) return 1;
            // Another planet of the local star needs level 2. A planet of another star needs level
            // 3 when that star is within 1.44e7 of the player, and level 4 beyond that.
            if (p != GameMain.localPlanet) return p.star != GameMain.localStar ? ((p.star.uPosition - GameMain.mainPlayer.uPosition).magnitude < 1.44e7 ? 3 : 4) : 2;
            return 1;
        }

        static Boolean PlaneteVisible(PlanetData p) => GameMain.history.universeObserveLevel >= NiveauPourVoir(p);

        // Planètes connues qui ont la ressource demandée, la plus proche d'abord : gaz, océan ou veines.
        static String ChercherRessource(String nom)
        {
            // An empty name only asks for the name parameter.
            if (nom == "") return "RESSOURCE\n" + T("Préciser ?nom=");
            String erreur;
            Int32 id = IdObjet(nom, out erreur);
            if (id == 0) return "RESSOURCE\n" + erreur;
            // A vein kind matches if it mines the item or lists it among its ground items. Gas and
            // ocean sources are checked separately below.
            VeinProto[] veines = LDB.veins.dataArray.Where(v => v.MiningItem == id || (v.GroundItem != null && Array.IndexOf(v.GroundItem, id) >= 0)).ToArray();
            VectorLF3 moi = GameMain.mainPlayer.uPosition;
            // All planets are sorted by distance, so every list built from them keeps the nearest
            // first.
            List<PlanetData> cibles = GameMain.galaxy.stars.Where(s => s != null).SelectMany(s => (IEnumerable<PlanetData>)s.planets).Where(p => p != null)
                .OrderBy(p => (p.uPosition - moi).magnitude).ToList();
            // Seules les planètes visibles au niveau d'exploration actuel sont examinées.
            List<PlanetData> connues = cibles.Where(PlaneteVisible).ToList();
            List<KeyValuePair<PlanetData, String>> trouve = new List<KeyValuePair<PlanetData, String>>();
            List<PlanetData> aEtudier = new List<PlanetData>();
            foreach (PlanetData p in connues)
            {
                // Each planet is classified once, in priority order: gas, then ocean, then veins.
                // Vein counting is skipped for gas giants.
                if (p.gasItems != null && p.gasItems.Contains(id)) trouve.Add(new KeyValuePair<PlanetData, String>(p, T("géante gazeuse")));
                else if (p.waterItemId == id) trouve.Add(new KeyValuePair<PlanetData, String>(p, T("océan")));
                else if (veines.Length > 0 && p.type != EPlanetType.Gas)
                {
                    // An unscanned planet has no vein data yet, so it is queued for a scan instead
                    // of being reported.
                    if (!p.scanned) { aEtudier.Add(p); continue; }
                    Int32 n = 0;
                    VeinGroup[] groupes = p.runtimeVeinGroups;
                    // The loop starts at index 1, so group 0 is never counted. Counts of all
                    // matching groups are added together.
                    for (Int32 i = 1; groupes != null && i < groupes.Length; i++)
                        if (veines.Any(v => v.ID == (Int32)groupes[i].type)) n = n + groupes[i].count;
                    if (n > 0) trouve.Add(new KeyValuePair<PlanetData, String>(p, T("{0} veines", n)));
                }
            }
            // L'étude occupe un fil : on en lance au plus vingt, les autres attendent la demande suivante.
            foreach (PlanetData p in aEtudier.Take(20)) if (!p.scanning) p.RunScanThread();
            String hors = "";
            if (connues.Count < cibles.Count)
            {
                // This runs only when at least one planet is hidden, so Min never sees an empty
                // sequence. It names the lowest level that would reveal more.
                Int32 plafond = cibles.Where(p => !PlaneteVisible(p)).Min(NiveauPourVoir);
                hors = T(". {0} planètes cachées. Pour en voir plus, il faudrait {1}", cibles.Count - connues.Count, RechercheExploration(plafond));
            }
            // With no result, a pending scan asks to retry and gives at most 20 as the count.
            // Otherwise it says no known planet has the item.
            if (trouve.Count == 0) return "RESSOURCE\n" + NomObjet(id) + ". " + (aEtudier.Count > 0 ? T("J'étudie {0} planètes. Redemande dans une minute", Math.Min(20, aEtudier.Count)) : T("Aucune planète connue n'en a")) + hors;
            PlanetData p0 = trouve[0].Key;
            // On the nearest planet while landed the answer is "here". While sailing, the distance
            // is given even above that planet.
            bool ici = p0 == GameMain.localPlanet && !GameMain.mainPlayer.sailing;
            // Singular "autre" is used for exactly one more result. Three results give ". 2
            // autres", and at most eight extra lines are listed.
            return "RESSOURCE\n"
                + NomObjet(id) + ". " + (ici ? T("Ici même") : T("{0}, à {1}", p0.displayName, Distance((p0.uPosition - moi).magnitude)))
                + ", " + trouve[0].Value
                + (trouve.Count > 1 ? (trouve.Count > 2 ? T(". {0} autres", trouve.Count - 1) : T(". {0} autre", trouve.Count - 1)) : "")
                + hors
                + Proposer(p0.astroId)
                + String.Join("", trouve.Skip(1).Take(8).Select(t => "\n- " + t.Key.displayName + ", " + Distance((t.Key.uPosition - moi).magnitude) + ", " + t.Value).ToArray());
        }

        static String PrevuReel()
        {
            // An item is listed when its rate is below 90% of the reference and it is expected or
            // short. The items most expected come first, then the lowest ratios.
            List<Objet> derive = Analyser("").Values.Where(x => x.Total > 0 && x.RefProd > 0 && x.Prod[1] < 0.9 * x.RefProd && (x.Attendu > 0 || x.Manque > x.Plein))
                .OrderByDescending(x => x.Attendu).ThenBy(x => x.Prod[1] / x.RefProd).ToList();
            if (derive.Count == 0) return "PRÉVU CONTRE RÉEL\n" + T("Tout ce qui est demandé tourne comme prévu");
            // Example: a reference of 60 per minute and an actual rate of 45 give a ratio of 0.75.
            // At most ten items are shown.
            return "PRÉVU CONTRE RÉEL\n" + String.Join("\n", derive.Take(10).Select(x => "- " + T("{0} : {1} du prévu, {2} sur {3} par minute", x.Nom, Pct(x.Prod[1] / x.RefProd), N(x.Prod[1]), N(x.RefProd))).ToArray());
        }

        // Bases vivantes d'une planète, bases rasées exclues.
        static Int32 BasesDe(PlanetData p)
        {
            // A planet without a factory or enemy system counts as having no bases.
            if (p.factory == null || p.factory.enemySystem == null) return 0;
            Int32 bases = 0;
            for (Int32 i = 1; i < p.factory.enemySystem.bases.cursor; i++)
            {
                DFGBaseComponent b = p.factory.enemySystem.bases.buffer[i];
                // A slot counts only when its id equals its index, which skips empty and reused
                // slots, and when the base is not razed.
                if (b != null && b.id == i && !BaseRasee(p.factory, b)) bases++;
            }
            return bases;
        }

        // Relais comptés en tout, et par planète visée pour ceux qui y sont posés.
        static Dictionary<Int32, Int32> RelaisPoses(IEnumerable<EnemyDFHiveSystem> ruches, out Int32 relais)
        {
            Dictionary<Int32, Int32> poses = new Dictionary<Int32, Int32>();
            relais = 0;
            foreach (EnemyDFHiveSystem h in ruches)
                for (Int32 i = 1; i < h.relays.cursor; i++)
                {
                    DFRelayComponent r = h.relays.buffer[i];
                    // Empty or reused slots are skipped. The total counts relays of every stage,
                    // and only stage 2 is counted per target astro.
                    if (r == null || r.id != i) continue;
                    relais++;
                    if (r.stage != 2) continue;
                    Int32 n;
                    poses.TryGetValue(r.targetAstroId, out n);
                    poses[r.targetAstroId] = n + 1;
                }
            return poses;
        }

        // Planètes du système où il reste des bases ou des relais : celle où je suis d'abord,
        // puis la plus proche.
        static List<Sale> PlanetesSales(StarData s, Dictionary<Int32, Int32> poses)
        {
            List<Sale> sales = new List<Sale>();
            foreach (PlanetData p in s.planets)
            {
                if (p == null) continue;
                Sale x = new Sale();
                x.Planete = p;
                x.Bases = BasesDe(p);
                // A planet with no landed relay gets 0, since TryGetValue writes the default.
                poses.TryGetValue(p.astroId, out x.Relais);
                if (x.Total > 0) sales.Add(x);
            }
            VectorLF3 moi = GameMain.mainPlayer.uPosition;
            PlanetData ici = GameMain.mainPlayer.sailing ? null : GameMain.localPlanet;
            // The player's own planet gets key -1 and so sorts before any distance. While sailing,
            // no planet is treated as the current one.
            return sales.OrderBy(x => x.Planete == ici ? -1d : (x.Planete.uPosition - moi).magnitude).ToList();
        }

        // Départ de la purge : « ruche », « planetes » ou au choix.
        static String Purge(String depart, Boolean fin)
        {
            // Stopping clears the purge system, which makes SuivrePurge and SuivreNettoyage stop
            // proposing targets.
            if (fin) { purgeSysteme = -1; return "PURGE\n" + T("Purge arrêtée"); }
            StarData s = GameMain.localStar;
            if (s == null) return "PURGE\n" + T("Il faut être dans un système");
            if (!GameMain.data.spaceSector.isCombatMode) return "PURGE\n" + T("La Nuée des ombres est désactivée dans cette partie");
            List<EnemyDFHiveSystem> ruches = Ruches(s).ToList();
            List<EnemyDFHiveSystem> vivantes = ruches.Where(h => h.isAlive).ToList();
            Int32 relais;
            List<Sale> sales = PlanetesSales(s, RelaisPoses(ruches, out relais));
            // A system with no live hive, no occupied planet and no relay at all is already clean,
            // and no purge is armed.
            if (vivantes.Count == 0 && sales.Count == 0 && relais == 0)
            {
                purgeSysteme = -1;
                return "PURGE\n" + T("Système {0} déjà propre", s.displayName);
            }
            // The purge is bound to this star and to this game, so a loaded save does not continue
            // it.
            purgeSysteme = s.index;
            purgePour = GameMain.data;
            List<String> etat = new List<String>();
            foreach (EnemyDFHiveSystem h in vivantes) etat.Add(T("{0} niveau {1}", NomRuche(h), h.evolve.level));
            if (relais > 0) etat.Add(T("{0} relais", relais));
            if (sales.Count > 0) etat.Add(sales.Count > 1 ? T("{0} planètes occupées", sales.Count) : T("{0} planète occupée", sales.Count));
            // The youngest live hive, meaning the one with the lowest evolve level, is the only
            // hive ever proposed.
            EnemyDFHiveSystem jeune = vivantes.OrderBy(h => h.evolve.level).FirstOrDefault();
            PlanetData ici = GameMain.mainPlayer.sailing ? null : GameMain.localPlanet;
            // On site means the first dirty planet, which sorts first when it is the current one,
            // is where the player stands.
            Boolean surPlace = sales.Count > 0 && sales[0].Planete == ici;
            // Une ruche jeune (niveau 5 au plus) passe avant les planètes, sauf si l'on est déjà
            // sur une planète occupée.
            Boolean admirale = depart == "ruche" ? jeune != null
                : depart == "planetes" ? sales.Count == 0 && jeune != null
                : !surPlace && jeune != null && (jeune.evolve.level <= 5 || sales.Count == 0);
            String entete = "PURGE\n" + T("Purge de {0}. ", s.displayName) + String.Join(", ", etat.ToArray()) + ". ";
            // Example with no explicit start, a level 7 hive and two occupied planets, away from
            // them: the hive is not chosen, and the nearest planet is proposed with the "too
            // strong" remark.
            if (admirale)
            {
                purgeCible = jeune.hiveAstroId;
                return entete + (depart == "" && jeune.evolve.level <= 5
                    ? T("Elle est jeune : on commence par {0}", NomRuche(jeune))
                    : T("On commence par {0}", NomRuche(jeune))) + Proposer(jeune.hiveAstroId);
            }
            // Reached only when no hive was chosen and no planet is occupied, which means no live
            // hive remains, so only relays are left.
            if (sales.Count == 0) return entete + T("Il ne reste que des relais en vol");
            Sale c = sales[0];
            purgeCible = c.Planete.astroId;
            // The "too strong" remark is added only when the choice was automatic and a hive
            // exists but was passed over for the planets.
            String raison = depart == "" && !surPlace && jeune != null
                ? T("{0} est trop forte pour l'instant. ", NomRuche(jeune)) : "";
            return entete + raison + (surPlace
                ? T("On commence ici, {0} : {1}", c.Planete.displayName, Cibles(c))
                : T("On commence par {0} : {1}", c.Planete.displayName, Cibles(c))) + Proposer(c.Planete.astroId);
        }

        static String Cibles(Sale c)
        {
            List<String> part = new List<String>();
            if (c.Bases > 0) part.Add(c.Bases > 1 ? T("{0} bases", c.Bases) : T("{0} base", c.Bases));
            if (c.Relais > 0) part.Add(T("{0} relais", c.Relais));
            // Parts are joined with "et", and a part that is zero is left out.
            return String.Join(" et ", part.ToArray());
        }

        // Pendant une purge, propose la cible suivante quand la précédente est nettoyée.
        static void SuivrePurge(StarData s, List<EnemyDFHiveSystem> vivantes, List<Sale> sales, Action<Int32, String, String> dire)
        {
            // Only the armed purge of this star in the current game is followed.
            if (purgeSysteme != s.index || purgePour != GameMain.data) return;
            // Once no live hive and no occupied planet remain, the purge disarms itself.
            if (vivantes.Count == 0 && sales.Count == 0) { purgeSysteme = -1; return; }
            // La proposition vaut tant que la cible est là : on ne passe à la suivante qu'une fois
            // celle-ci nettoyée.
            Boolean encore = purgeCible >= 1000000
                ? vivantes.Any(h => h.hiveAstroId == purgeCible)
                : sales.Any(x => x.Planete.astroId == purgeCible);
            // Targets of at least 1000000 are treated as hives and smaller ones as planets.
            // Nothing is proposed while the current target is still there.
            if (encore) return;
            EnemyDFHiveSystem jeune = vivantes.OrderBy(h => h.evolve.level).FirstOrDefault();
            // This applies the default rule of Purge again: the young hive goes first unless the
            // nearest occupied planet is the player's own.
            Boolean admirale = sales.Count == 0 || (jeune != null && jeune.evolve.level <= 5
                && sales[0].Planete != (GameMain.mainPlayer.sailing ? null : GameMain.localPlanet));
            if (admirale)
            {
                if (jeune == null) return;
                purgeCible = jeune.hiveAstroId;
                Proposer(purgeCible);
                dire(177, NomRuche(jeune), "nombre=" + jeune.evolve.level);
                return;
            }
            purgeCible = sales[0].Planete.astroId;
            // The message code depends on whether Proposer returned text, and the extra field
            // carries the planet's total of bases and relays.
            dire(Proposer(purgeCible) == "" ? 176 : 175, sales[0].Planete.displayName, "nombre=" + sales[0].Total);
        }

        // 168 « système nettoyé » seulement quand le système avait vraiment quelque chose et que
        // rien ne reste.
        public static void SuivreNettoyage(Action<Int32, String, String> dire)
        {
            // The cleanup watcher runs once every five calls, and it resets on a new game or when
            // time goes backwards, as SuivreGraines does.
            if ((tourNettoyage = tourNettoyage + 1) % 5 != 0) return;
            Double temps = GameMain.gameTick / 60d;
            if (occupeesPour != GameMain.data || temps < occupeesTemps) { occupees.Clear(); sales.Clear(); occupeesPour = GameMain.data; }
            occupeesTemps = temps;
            StarData s = GameMain.localStar;
            if (s == null || !GameMain.data.spaceSector.isCombatMode) return;
            List<EnemyDFHiveSystem> ruches = Ruches(s).ToList();
            Int32 relais;
            Int32 enCours = 0;
            Dictionary<Int32, Int32> poses = RelaisPoses(ruches, out relais);
            List<EnemyDFHiveSystem> vivantes = ruches.Where(h => h.isAlive).ToList();
            foreach (PlanetData p in s.planets)
            {
                if (p == null) continue;
                Occupation x = new Occupation();
                poses.TryGetValue(p.astroId, out x.Relais);
                x.Bases = BasesDe(p);
                // The number of bases and landed relays over all planets. Zero means the planets
                // themselves are clear.
                enCours += x.Relais + x.Bases;
                Occupation ancien;
                // Changes are announced only against a previous reading, so the first pass after a
                // reset stays silent.
                if (occupees.TryGetValue(p.astroId, out ancien))
                {
                    // Relais partis en laissant des bases, ou planète libérée.
                    if (ancien.Relais > 0 && x.Relais == 0 && x.Bases > 0) dire(165, p.displayName, "nombre=" + x.Bases);
                    else if (ancien.Relais + ancien.Bases > 0 && x.Relais + x.Bases == 0) dire(166, p.displayName, "");
                }
                // The reading is stored for every planet, including empty ones, so a planet that
                // empties later can be compared.
                occupees[p.astroId] = x;
            }
            // SuivrePurge gets a freshly sorted list of dirty planets built from the same relay
            // counts.
            if (purgeSysteme == s.index) SuivrePurge(s, vivantes, PlanetesSales(s, poses), dire);
            // Two markers are kept in sales: the star index means planets were occupied, and 1000
            // plus the index means the system had something.
            if (enCours > 0 || relais > 0 || vivantes.Count > 0)
            {
                // Planètes nettoyées alors qu'une ruche vit encore.
                if (enCours == 0 && vivantes.Count > 0 && sales.Contains(s.index)) { sales.Remove(s.index); dire(167, NomRuche(vivantes[0]), ""); }
                else if (enCours > 0) sales.Add(s.index);
                // The system marker is set on every pass while anything remains, so the cleaned
                // announcement can follow later.
                sales.Add(1000 + s.index);
            }
            else
            {
                sales.Remove(s.index);
                // Code 168 is sent only if the system marker was present. A system that was clean
                // from the start is never announced.
                if (sales.Remove(1000 + s.index)) dire(168, s.displayName, "");
            }
        }

        static Vector3 PosBalise(MarkerComponent m)
        {
            // Assumes the marker's planet resolves and has a loaded factory. Otherwise
            // PlaneteBalise returns null or factory is null, and this line throws.
            return PlaneteBalise(m).factory.entityPool[m.entityId].pos;
        }

        /// <summary>
        /// An astro id that is zero or below, or a multiple of 100, gives no planet. Other ids are
        /// looked up through the galaxy.
        /// </summary>
        static PlanetData PlaneteBalise(MarkerComponent m) { return m.astroId <= 0 || m.astroId % 100 == 0 ? null : GameMain.galaxy.PlanetById(m.astroId); }
    }
}
