/*
 * Builds plain-text reports from live game state, each starting with a heading line and adding one
 * "- " line per item, and it also fills a flight-state object for navigation. The report methods
 * read the game's pools (veins, miners, turrets, bases, power networks, production stats, hives,
 * Dyson spheres) and skip slots whose id does not match their index. They format numbers through
 * the shared helpers N, W, Pct and Duree. Resume chains several reports into one text, and
 * Instantane sends the same kinds of data through Historique.Ajouter instead of prose. LireVol
 * keeps one piece of state between calls: the field devinee holds a guessed warp target.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using UnityEngine;

namespace JarvisDSP
{
    /// <summary>
    /// Les rapports à lire, tirés du jeu : menace, recherche, gisements, sphère de Dyson,
    /// relevés pour l'historique, résumé de partie, lieux et état du vol.
    /// Tout en lecture seule.
    /// </summary>
    internal static partial class Rapport
    {
        /// <summary>
        /// NUÉE DES OMBRES : mode pacifique, ennemi passif, trêve, ruches de chaque système,
        /// bases au sol (rasées comprises), tourelles à court de munitions.
        /// </summary>
        static string Menace(bool detail)
        {
            // Without a space sector or with combat mode off, the report is only the heading plus
            // the peaceful-mode line; nothing else is read.
            SpaceSector sp = GameMain.data.spaceSector;
            StringBuilder sb = new StringBuilder("NUÉE DES OMBRES\n");
            if (sp == null || !sp.isCombatMode) return sb.Append(T("mode pacifique")).Append('\n').ToString();
            if (GameMain.history.combatSettings.isEnemyPassive) sb.Append(T("ennemi passif")).Append('\n');
            // The truce timer is divided by 3600 because Duree takes minutes, so 3600 timer units
            // count as one minute here.
            if (GameMain.history.dfTruceTimer > 0)
                sb.Append(T("trêve : encore {0}", Duree(GameMain.history.dfTruceTimer / 3600d))).Append('\n');
            // Star indices of every system that has a factory; hives in other systems are reported
            // more briefly.
            HashSet<int> systèmesMiens = new HashSet<int>(Usines("").Select(f => f.planet.star.index));
            int paisibles = 0;
            int nidsSansListe = 0;
            // dfHives is indexed by star index, and each slot holds a linked list of hives
            // followed through nextSibling, so i is compared with the star indices gathered above.
            for (int i = 0; i < sp.dfHives.Length; i++)
            {
                for (EnemyDFHiveSystem h = sp.dfHives[i]; h != null; h = h.nextSibling)
                {
                    if (!h.isAlive) continue;
                    // Threat ratio in 0..1, with maxThreat floored at 1 so an empty maximum cannot
                    // divide by zero. Example: threat 300 of 1000 gives 0.3, shown as "30%".
                    double menK = (double)h.evolve.threat / Math.Max(1, h.evolve.maxThreat);
                    bool attaque = h.hasAssaultingUnit || h.hasIncomingAssaultingUnit;
                    // Three outcomes, tested in order. A calm hive (under 1% threat, no assault)
                    // in a system without a factory is only counted. Outside detail mode, a hive
                    // under 50% with no assault is counted as peaceful. Every other hive gets its
                    // own line, always including those that are attacking.
                    if (!systèmesMiens.Contains(i) && menK < 0.01 && !attaque) nidsSansListe++;
                    else if (!detail && menK < 0.5 && !attaque) paisibles++;
                    else sb.Append("- ").Append(T("Ruche {0} ({1}) : niveau {2}, menace {3}, vagues {4}, unités {5}",
                        Lettres[h.hiveOrbitIndex % Lettres.Length], h.starData.displayName, h.evolve.level, Pct(menK),
                        h.evolve.waves, h.totalUnitCount)).Append(attaque ? T(", ATTAQUE EN COURS") : "").Append('\n');
                }
            }
            // Ground bases and turrets are checked on each factory planet, with the same detail
            // and 50% rules as the hives.
            foreach (PlanetFactory f in Usines(""))
            {
                ObjectPool<DFGBaseComponent> bases = f.enemySystem.bases;
                // Slot 0 is skipped, and a slot whose id differs from its index is an unused pool
                // entry.
                for (int b = 1; b < bases.cursor; b++)
                {
                    DFGBaseComponent dfb = bases.buffer[b];
                    if (dfb == null || dfb.id != b) continue;
                    // Razed bases are listed only in detail mode and never count toward the
                    // peaceful total.
                    if (BaseRasee(f, dfb))
                    {
                        if (detail) sb.Append("- ").Append(T("Base au sol numéro {0} sur {1} : rasée, trou ouvert",
                                dfb.id, NomPlanete(f))).Append('\n');
                        continue;
                    }
                    double menP = (double)dfb.evolve.threat / Math.Max(1, dfb.evolve.maxThreat);
                    bool attaque = dfb.hasAssaultingUnit || dfb.hasIncomingAssaultingUnit;
                    // With detail off, a calm base adds to the same paisibles counter as the
                    // hives, so the closing total mixes both.
                    if (!detail && menP < 0.5 && !attaque) { paisibles++; continue; }
                    sb.Append("- ").Append(T("Base au sol numéro {0} sur {1} : niveau {2}, menace {3}, vagues {4}, unités {5}",
                        dfb.id, NomPlanete(f), dfb.evolve.level, Pct(menP), dfb.evolve.waves, dfb.totalUnitCount))
                      .Append(attaque ? T(", ATTAQUE EN COURS") : "").Append('\n');
                }
                int vides, tourelles = Tourelles(f, out vides);
                // A planet's defense line appears when some turret is out of ammunition, or in
                // detail mode whenever it has turrets.
                if (vides > 0 || (detail && tourelles > 0))
                    sb.Append("- ").Append(T("Défense {0} : {1} tourelles, {2} sans munitions", NomPlanete(f), tourelles, vides)).Append('\n');
            }
            if (paisibles > 0) sb.Append(T("{0} ruche(s)/base(s) proches sous 50% de menace", paisibles)).Append('\n');
            if (nidsSansListe > 0) sb.Append(T("{0} ruche(s) sans menace dans d'autres systèmes", nidsSansListe)).Append('\n');
            return sb.ToString();
        }

        /// <summary>État actuel de la recherche : avancement, débit, temps restant estimé.</summary>
        static string Recherche()
        {
            GameHistoryData h = GameMain.history;
            StringBuilder sb = new StringBuilder("RECHERCHE\n");
            // A currentTech of zero or less means nothing is being researched, so the report stops
            // after one line.
            if (h.currentTech <= 0) return sb.Append(T("AUCUNE recherche en cours")).Append('\n').ToString();
            GameStatData stat = GameMain.statistics;
            // The average covers the recorded history length, at least one entry, and is bounded
            // by the array length.
            int période = Math.Max(1, stat.techHashedRecorded);
            double débit = 0;
            for (int i = 0; i < période && i < stat.techHashedHistory.Length; i++) débit += stat.techHashedHistory[i];
            // The mean per history entry is multiplied by 3600 to give the hash/min figure shown.
            débit = débit / période * 3600;
            TechState v = h.TechState(h.currentTech);
            TechProto p = LDB.techs.Select(h.currentTech);
            // The level is shown only for multi-level techs. Progress uses hashNeeded floored at
            // 1, so a zero need gives no division by zero.
            sb.Append(p.name).Append(v.maxLevel > 1 ? T(" niv. {0}", v.curLevel) : "").Append(" : ")
              .Append(Pct(v.hashUploaded / (double)Math.Max(1, v.hashNeeded))).Append(", ").Append(N(débit)).Append(" hash/min");
            // Remaining time is (needed - uploaded) / rate in minutes. Example: 36000 hashes left
            // at 1200 hash/min is 30 min. With no throughput, the tech is marked stopped instead.
            if (débit > 0) sb.Append(T(", reste {0}", Duree((v.hashNeeded - v.hashUploaded) / débit)));
            else sb.Append(T(", À L'ARRÊT"));
            sb.Append('\n').Append(T("Cubes : {0}", string.Join(", ", p.Items.Select(i => NomObjet(i)).ToArray()))).Append('\n');
            List<string> file = new List<string>();
            // The queue is listed from index 1 and stops at the first non-positive entry.
            for (int i = 1; i < h.techQueue.Length && h.techQueue[i] > 0; i++) file.Add(LDB.techs.Select(h.techQueue[i]).name);
            sb.Append(T("File : {0}", file.Count == 0 ? T("vide") : string.Join(", ", file.ToArray()))).Append('\n');
            return sb.ToString();
        }

        /// <summary>
        /// Combien de temps avant qu'un minerai exploité ne soit épuisé, pour chaque planète :
        /// réserve des filons exploités divisée par l'extraction actuelle, multipliée par le
        /// coût de minage de la recherche.
        /// </summary>
        static string Minerais(string planete, int max)
        {
            // Each line is stored with its minutes-to-depletion, so the final list can be sorted
            // with the most urgent first.
            List<KeyValuePair<double, string>> lignes = new List<KeyValuePair<double, string>>();
            foreach (PlanetFactory f in Usines(planete))
            {
                Dictionary<int, double> reste = new Dictionary<int, double>();
                // Sums the remaining amount of each mined product on this planet, counting only
                // veins with at least one miner and leaving oil out.
                for (int i = 1; i < f.veinCursor; i++)
                {
                    VeinData v = f.veinPool[i];
                    if (v.id != i || v.minerCount <= 0 || v.type == EVeinType.Oil) continue;
                    reste.TryGetValue(v.productId, out double a); reste[v.productId] = a + v.amount;
                }
                FactoryProductionStat fps = GameMain.statistics.production.factoryStatPool[f.index];
                foreach (KeyValuePair<int, double> m in reste)
                {
                    // productIndices maps an item id to its slot in productPool. An index of 0
                    // means no stats exist, and then the rate is zero.
                    int idx = fps.productIndices[m.Key];
                    // total[2] is divided by 10 to get the per-minute figure printed as "/min".
                    double par_min = idx > 0 ? fps.productPool[idx].total[2] / 10d : 0;
                    double prel_min = par_min * GameMain.history.miningCostRate;
                    // The extraction rate is multiplied by miningCostRate, so research that lowers
                    // the cost stretches the time. With no extraction the key is double.MaxValue,
                    // which puts these lines last. Example: 60000 left, 100/min, cost 0.5 gives
                    // 1200 min.
                    double min = prel_min > 0 ? m.Value / prel_min : double.MaxValue;
                    lignes.Add(new KeyValuePair<double, string>(min, "- " + T("{0} sur {1} : {2} restants, {3}/min", NomObjet(m.Key), NomPlanete(f), N(m.Value), N(par_min))
                        + (prel_min > 0 ? T(", épuisé dans {0}", Duree(min)) : T(", pas d'extraction"))));
                }
            }
            StringBuilder sb = new StringBuilder("FILONS EXPLOITÉS (les plus proches de l'épuisement d'abord)\n");
            // Only the first max lines by time are printed. The rest are summed as "+n": with 7
            // lines and max 4, "(+3 autres)".
            foreach (KeyValuePair<double, string> l in lignes.OrderBy(x => x.Key).Take(max)) sb.Append(l.Value).Append('\n');
            if (lignes.Count > max) sb.Append(T("(+{0} autres)", lignes.Count - max)).Append('\n');
            return sb.ToString();
        }

        /// <summary>
        /// Les gisements de la planète où se trouve Icarus, triés du plus proche
        /// au plus lointain, avec la distance depuis Icarus et combien de temps avant
        /// épuisement (réserve divisée par le débit des foreuses posées, multiplié par
        /// le coût de minage de la recherche). Les foreuses à l'arrêt faute de courant
        /// ou parce qu'elles sont pleines sont comptées à part.
        /// </summary>
        static string Filon(int max)
        {
            PlanetData p = GameMain.localPlanet;
            // Needs Icarus on a planet that has a factory, and a main player, because both the
            // vein pool and the player position are used.
            if (p == null || p.factory == null || GameMain.mainPlayer == null) return T("Icarus n'est pas sur une planète exploitée.");
            PlanetFactory f = p.factory;
            Vector3 moi = GameMain.mainPlayer.position;
            Dictionary<int, Gisement> map = new Dictionary<int, Gisement>();
            // Groups veins by groupIndex into one Gisement per deposit. Distance is the smallest
            // vein-to-player distance, and amounts are summed both overall and for the veins that
            // have miners.
            for (int i = 1; i < f.veinCursor; i++)
            {
                VeinData v = f.veinPool[i];
                if (v.id != i) continue;
                Gisement g;
                if (!map.TryGetValue(v.groupIndex, out g))
                {
                    g = new Gisement { Groupe = v.groupIndex, Produit = v.productId, Type = v.type };
                    map[v.groupIndex] = g;
                }
                g.Distance = Math.Min(g.Distance, (v.pos - moi).magnitude);
                g.Filons++;
                g.Reste += v.amount;
                if (v.minerCount > 0) { g.Exploites++; g.ResteExploite += v.amount; }
            }
            FactorySystem fs = f.factorySystem;
            // Only vein miners with veins and a positive period count. Each one is tied to a
            // deposit through its first vein's groupIndex, and a miner whose group is not in the
            // map is ignored.
            for (int i = 1; i < fs.minerCursor; i++)
            {
                MinerComponent m = fs.minerPool[i];
                if (m.id != i || m.type != EMinerType.Vein || m.veinCount <= 0 || m.veins == null || m.period <= 0) continue;
                Gisement g;
                if (!map.TryGetValue(f.veinPool[m.veins[0]].groupIndex, out g)) continue;
                // Full rate per minute: 3600 * speed * research speed scale * veins covered /
                // period. It is added to DebitMax whatever the miner's state.
                double full = 3600d * m.speed * GameMain.history.miningSpeedScale * m.veinCount / m.period;
                g.Foreuses++;
                g.DebitMax += full;
                // A miner that is not powered or holds 50 or more products counts as stopped and
                // adds nothing to Debit. A running miner's rate is scaled by speedDamper and by
                // its network's service ratio capped at 1, so a network served at 80% gives 80% of
                // the rate.
                if (!Alimente(f.powerSystem, m.pcId) || m.productCount >= 50) g.Arretees++;
                else g.Debit += full * m.speedDamper * Math.Min(1f, f.powerSystem.networkServes[f.powerSystem.consumerPool[m.pcId].networkId]);
            }
            double couts = GameMain.history.miningCostRate;
            StringBuilder sb = new StringBuilder("FILONS PROCHES sur " + NomPlanete(f) + "\n");
            // The closest max deposits are printed, nearest first, whatever their type.
            foreach (Gisement g in map.Values.OrderBy(x => x.Distance).Take(max))
            {
                sb.Append("- ").Append(T("{0} à {1} m : ", NomObjet(g.Produit), N(g.Distance)));
                // Oil deposits get a fixed note and skip the amount and time figures.
                if (g.Type == EVeinType.Oil)
                {
                    sb.Append(T("pétrole, ne s'épuise pas complètement (le débit baisse)")).Append('\n');
                    continue;
                }
                sb.Append(T("{0} restants, {1}/{2} filons exploités, {3} foreuse(s)", N(g.Reste), g.Exploites, g.Filons, g.Foreuses));
                if (g.Arretees > 0) sb.Append(T(" dont {0} à l'arrêt (pleine ou sans courant)", g.Arretees));
                // Depletion time is shown only for deposits with miners and a positive cost rate.
                // A cost rate of zero or less is reported as never running out.
                if (g.Foreuses == 0) sb.Append(T(", pas exploité"));
                else if (couts <= 0) sb.Append(T(", inépuisable avec tes recherches"));
                else
                {
                    sb.Append(", ").Append(N(g.Debit)).Append("/min");
                    // Time to empty the mined veins = ResteExploite / (Debit * cost). Example:
                    // 9000 left, 300/min, cost 1 gives 30 min. When miners are stopped, a second
                    // figure at full rate shows what the time would be if they were all running.
                    if (g.Debit > 0) sb.Append(T(" -> partie exploitée vidée dans {0}", Duree(g.ResteExploite / (g.Debit * couts))));
                    if (g.Arretees > 0) sb.Append(T(" (à plein régime {0}/min : {1})", N(g.DebitMax), Duree(g.ResteExploite / (g.DebitMax * couts))));
                }
                sb.Append('\n');
            }
            return sb.ToString();
        }

        /// <summary>Sphère de Dyson de chaque système : énergie produite et demandée, voiles, structure et cellules construites.</summary>
        static string Sphere()
        {
            StringBuilder sb = new StringBuilder("SPHÈRE DYSON\n");
            bool rien = true;
            foreach (DysonSphere ds in GameMain.data.dysonSpheres)
            {
                // A sphere counts only when it has structure or at least one sail; the others are
                // skipped.
                if (ds == null || (ds.isEmpty && ds.swarm.sailCount == 0)) continue;
                rien = false;
                // Per-tick energy values are multiplied by 60 before W formats them as watts.
                sb.Append("- ").Append(T("{0} : produit {1}, demandé {2}, voiles {3}, structure {4}/{5}, cellules {6}/{7}",
                    ds.starData.displayName, W(ds.energyGenCurrentTick * 60), W(ds.energyReqCurrentTick * 60),
                    N(ds.swarm.sailCount), N(ds.totalConstructedStructurePoint), N(ds.totalStructurePoint),
                    N(ds.totalConstructedCellPoint), N(ds.totalCellPoint))).Append('\n');
            }
            // "aucune" is printed only when no sphere passed the filter.
            if (rien) sb.Append(T("aucune")).Append('\n');
            return sb.ToString();
        }

        /// <summary>
        /// Relevé de la partie pour l'historique : goulots, objets par planète, énergie,
        /// filons exploités, bases et ruches, recherche et sphères de Dyson.
        /// </summary>
        public static string Instantane()
        {
            StringBuilder sb = new StringBuilder();
            // objets attendus
            foreach (Objet o in Analyser("").Values.Where(x => x.Attendu > 0))
                Historique.Ajouter(sb, "goulot", "", o.Nom, o.Attendu);
            ProductionStatistics prod = GameMain.statistics.production;
            foreach (PlanetFactory f in Usines(""))
            {
                string nom = NomPlanete(f);
                FactoryProductionStat fps = prod.factoryStatPool[f.index];
                for (int i = 1; i < fps.productCursor; i++)
                {
                    ProductStat p = fps.productPool[i];
                    if (p == null || p.itemId <= 0) continue;
                    // A product is recorded only when total[6], total[13] or its stored count is
                    // non-zero.
                    if (p.total[6] == 0 && p.total[13] == 0 && p.storageCount == 0) continue;
                    Historique.Ajouter(sb, "objet", nom, NomObjet(p.itemId),
                        p.total[6], p.total[13], p.refProductSpeed, p.refConsumeSpeed, p.storageCount);
                }
                // énergie demandée, capacité et taux de service des réseaux
                double besoin = 0, besoinBrut = 0, servi = 1;
                PowerSystem ps = f.powerSystem;
                for (int i = 1; i < ps.netCursor; i++)
                {
                    PowerNetwork n = ps.netPool[i];
                    if (n == null || n.id != i) continue;
                    besoin += n.energyRequired * 60;
                    besoinBrut += (n.energyCapacity + n.energyExchangedOutputTotal) * 60;
                    if (n.energyRequired > 0) servi = Math.Min(servi, ps.networkServes[i]);
                }
                // A planet whose networks report neither demand nor capacity gets no energy entry.
                if (besoin > 0 || besoinBrut > 0) Historique.Ajouter(sb, "energie", nom, "", besoin, besoinBrut, servi);
                // réserve restante des filons exploités, par minerai
                Dictionary<int, double> reste = new Dictionary<int, double>();
                for (int i = 1; i < f.veinCursor; i++)
                {
                    VeinData v = f.veinPool[i];
                    if (v.id != i || v.minerCount <= 0 || v.type == EVeinType.Oil) continue;
                    reste.TryGetValue(v.productId, out double a); reste[v.productId] = a + v.amount;
                }
                foreach (KeyValuePair<int, double> m in reste) Historique.Ajouter(sb, "filon", nom, NomObjet(m.Key), m.Value);
                // et la menace de chaque base locale
                ObjectPool<DFGBaseComponent> bases = f.enemySystem.bases;
                // Every live base is recorded, razed or not, with its threat ratio computed the
                // same way as in Menace.
                for (int b = 1; b < bases.cursor; b++)
                {
                    DFGBaseComponent dfb = bases.buffer[b];
                    if (dfb == null || dfb.id != b) continue;
                    Historique.Ajouter(sb, "base", nom, "#" + b, dfb.evolve.level,
                        (double)dfb.evolve.threat / Math.Max(1, dfb.evolve.maxThreat), dfb.evolve.waves, dfb.totalUnitCount);
                }
            }
            // les ruches des systèmes exploités, ou menaçantes ailleurs
            SpaceSector sp = GameMain.data.spaceSector;
            HashSet<int> systèmesMiens = new HashSet<int>(Usines("").Select(f => f.planet.star.index));
            // Hives are recorded only in combat mode. Those in systems with a factory are always
            // included; elsewhere only those with threat above zero, a stricter filter than the 1%
            // cutoff in Menace.
            if (sp != null && sp.isCombatMode)
            {
                for (int i = 0; i < sp.dfHives.Length; i++)
                    for (EnemyDFHiveSystem h = sp.dfHives[i]; h != null; h = h.nextSibling)
                    {
                        if (!h.isAlive) continue;
                        if (!systèmesMiens.Contains(i) && h.evolve.threat <= 0) continue;
                        Historique.Ajouter(sb, "ruche", h.starData.displayName, h.displayName, h.evolve.level,
                            (double)h.evolve.threat / Math.Max(1, h.evolve.maxThreat), h.evolve.waves, h.totalUnitCount);
                    }
            }
            // la recherche et les sphères de Dyson
            GameHistoryData h2 = GameMain.history;
            if (h2.currentTech > 0)
            {
                TechState t = h2.TechState(h2.currentTech);
                // The research rate is techHashedFor10Frames * 360, which scales ten frames up to
                // 3600, the same per-minute factor used in Recherche.
                Historique.Ajouter(sb, "recherche", "", LDB.techs.Select(h2.currentTech).name,
                    (double)t.hashUploaded / Math.Max(1, t.hashNeeded), GameMain.statistics.techHashedFor10Frames * 360);
            }
            foreach (DysonSphere ds in GameMain.data.dysonSpheres)
            {
                // The same sphere filter as in Sphere, so both list the same systems.
                if (ds == null || (ds.isEmpty && ds.swarm.sailCount == 0)) continue;
                Historique.Ajouter(sb, "sphere", ds.starData.displayName, "",
                    ds.energyGenCurrentTick * 60, ds.swarm.sailCount, ds.totalConstructedStructurePoint, ds.totalConstructedCellPoint);
            }
            return sb.ToString();
        }

        /// <summary>Résumé de la partie : durée, planètes, goulots, déficits, énergie, stations, recherche, minerais et menace.</summary>
        static string Resume()
        {
            // Analyser is called once and its result is passed to both Goulots and Production.
            Dictionary<int, Objet> objets = Analyser("");
            StringBuilder sb = new StringBuilder();
            // gameTick / 216000 (60 * 3600) gives whole hours of play. The planet list is cut
            // after 15 names.
            sb.Append("PARTIE « ").Append(GameMain.gameName).Append(" », ").Append(N(Math.Floor(GameMain.gameTick / 216000d))).Append(" h de jeu, ")
              .Append(GameMain.data.factoryCount).Append(" planète(s) : ")
              .Append(string.Join(", ", Usines("").Select(f => NomPlanete(f)).Take(15).ToArray())).Append('\n');
            // Sections are added in a fixed order. Minerais is limited to 4 lines, and Menace runs
            // in non-detail mode, so calm hives and bases are only counted.
            sb.Append(Goulots(objets, 10)).Append(Production(objets, "10", "deficit", 10)).Append(Energie("", false))
              .Append(AlertesStations("")).Append(Recherche()).Append(Minerais("", 4)).Append(Menace(false));
            return sb.ToString();
        }

        /// <summary>Texte sans accents, en minuscules, apostrophes typographiques ramenées à l'apostrophe simple.</summary>
        internal static string Simple(string s)
        {
            StringBuilder sb = new StringBuilder();
            // A null string is treated as empty. FormD splits accented letters into a base letter
            // plus combining marks, which the loop then drops: "Été" becomes "ete".
            string d = (s ?? "").Normalize(NormalizationForm.FormD);
            for (int i = 0; i < d.Length; i++)
            {
                char c = d[i];
                if (CharUnicodeInfo.GetUnicodeCategory(c) != UnicodeCategory.NonSpacingMark) sb.Append(char.ToLowerInvariant(c));
            }
            // The curly apostrophe is mapped to ' and the result is trimmed, so "l’Usine " and
            // "l'usine" end up the same.
            return sb.ToString().Replace('’', '\'').Trim();
        }

        /// <summary>Le texte contient-il ce qu'on cherche, sans tenir compte des accents ni de la casse.</summary>
        internal static bool Contient(string texte, string cherche) { return cherche == "" || Simple(texte).Contains(Simple(cherche)); }

        /// <summary>
        /// Short number for reports. Example: 12345 gives "12.3k", 2500000 gives "2.5M", and 150.4
        /// gives "150". The decimal separator comes from Affichage, and the sign is kept.
        /// </summary>
        internal static string N(double v)
        {
            double a = Math.Abs(v);
            if (a >= 1e9) return (v / 1e9).ToString("0.##", Affichage) + "G";
            if (a >= 1e6) return (v / 1e6).ToString("0.##", Affichage) + "M";
            if (a >= 10000) return (v / 1000).ToString("0.#", Affichage) + "k";
            return v.ToString(a >= 100 ? "0" : "0.#", Affichage);
        }

        /// <summary>
        /// Power in watts scaled to TW, GW, MW or kW. Below one megawatt it is rounded to whole kW:
        /// 2.5e9 gives "2.5 GW", 400 gives "0 kW".
        /// </summary>
        internal static string W(double w)
        {
            double a = Math.Abs(w);
            if (a >= 1e12) return (w / 1e12).ToString("0.##", Affichage) + " TW";
            if (a >= 1e9) return (w / 1e9).ToString("0.##", Affichage) + " GW";
            if (a >= 1e6) return (w / 1e6).ToString("0.#", Affichage) + " MW";
            return (w / 1000).ToString("0", Affichage) + " kW";
        }

        /// <summary>
        /// Turns a ratio into a percentage with one decimal at most: 0.123 gives "12.3%". Values
        /// are not clamped, so 1.5 gives "150%".
        /// </summary>
        internal static string Pct(double r) { return (r * 100).ToString("0.#", Affichage) + "%"; }

        /// <summary>
        /// Takes minutes. Under 60 it prints whole minutes, under 6000 hours with one decimal (90
        /// gives "1.5 h"), and 6000 or more gives "&gt;100 h". Negative input falls in the minutes
        /// branch.
        /// </summary>
        internal static string Duree(double minutes)
        {
            if (minutes < 60) return minutes.ToString("0", Affichage) + " min";
            if (minutes < 6000) return (minutes / 60).ToString("0.#", Affichage) + " h";
            return ">100 h";
        }

        static string ListeLieux()
        {
            // miens holds the astroIds of planets that have entities; connus holds star indices that
            // matter: systems with a factory, the current star, and stars where the star or one of
            // its planets has a custom name.
            HashSet<int> miens = new HashSet<int>(Usines("").Where(f => f.entityCount > 0).Select(f => f.planet.astroId));
            HashSet<int> connus = new HashSet<int>(Usines("").Select(f => f.planet.star.index));
            if (GameMain.localStar != null) connus.Add(GameMain.localStar.index);
            foreach (StarData a in GameMain.galaxy.stars)
                if (a != null && (!string.IsNullOrEmpty(a.overrideName) || a.planets.Any(p => p != null && !string.IsNullOrEmpty(p.overrideName)))) connus.Add(a.index);
            // Lines for planets with entities start with "**", and places whose astroId / 100 - 1
            // is in connus start with "*". For example 305 gives 3 - 1 = 2. Distinct drops repeated
            // lines once the prefix is added.
            return "LIEUX\n" + string.Join("\n", Lieux().Select(x => (miens.Contains(x.Key) ? "**" : connus.Contains(x.Key / 100 - 1) ? "*" : "") + x.Value).Distinct().ToArray());
        }

        static string NomRuche(EnemyDFHiveSystem h)
        {
            // The letter comes from the hive's orbit index wrapped by the length of Lettres, as in
            // the Menace lines.
            return T("la ruche {0}", Lettres[h.hiveOrbitIndex % Lettres.Length]);
        }

        static VectorLF3 PosRuche(EnemyDFHiveSystem h)
        {
            // Hive astroIds are offset by 1000000 from their index in spaceSector.astros.
            return GameMain.data.spaceSector.astros[h.hiveAstroId - 1000000].uPos;
        }

        /// <summary>Un astre situé par rapport à Icarus.</summary>
        static Astre NouvelAstre(int genre, int id, VectorLF3 pos, double rayon)
        {
            // Positions are stored relative to Icarus, so the player's position must be readable
            // when this is called.
            VectorLF3 rel = pos - GameMain.mainPlayer.uPosition;
            return new Astre { Genre = genre, Id = id, X = rel.x, Y = rel.y, Z = rel.z, Rayon = rayon };
        }

        /// <summary>L'étoile d'un système, ses planètes et ses ruches.</summary>
        static void AjouterSysteme(EtatVol e, StarData s)
        {
            if (s == null) return;
            // Genre 0 is a star, 1 a planet and 2 a hive, the same codes LireVol uses for
            // CibleGenre.
            e.Astres.Add(NouvelAstre(0, s.astroId, s.uPosition, 0));
            foreach (PlanetData p in s.planets)
                if (p != null) e.Astres.Add(NouvelAstre(1, p.astroId, p.uPosition, p.realRadius));
            foreach (EnemyDFHiveSystem h in Ruches(s))
            {
                Astre r = NouvelAstre(2, h.hiveAstroId, PosRuche(h), 0);
                r.Nom = NomRuche(h);
                // A hive is marked alive only if it is alive and either not realized or still has
                // a builder in slot 1 or some turrets.
                r.Vivante = h.isAlive && (!h.realized || h.pbuilders[1].instId != 0 || h.turrets.count != 0);
                e.Astres.Add(r);
            }
        }

        /// <summary>Le nom d'un lieu à partir d'un astroId : ruche au-delà de 1000000, étoile pour un multiple de 100, planète sinon.</summary>
        public static string NomAstre(int id)
        {
            // Ids above 1000000 are hives. An id that matches no hive gives an empty name.
            if (id > 1000000)
            {
                EnemyDFHiveSystem h = GameMain.data.spaceSector.GetHiveByAstroId(id);
                return h != null ? NomRuche(h) : "";
            }
            // Zero, negative and exactly 1000000 have no name. An id that is not a multiple of 100
            // is looked up as a planet, and a multiple of 100 as star id / 100 (300 gives star 3).
            // An empty string always means the id did not resolve, which LireVol relies on.
            if (id <= 0 || id == 1000000) return "";
            PlanetData pl = id % 100 != 0 ? GameMain.galaxy.PlanetById(id) : null;
            StarData st = pl == null ? GameMain.galaxy.StarById(id / 100) : null;
            return pl != null ? pl.displayName : st != null ? st.displayName : "";
        }

        /// <summary>
        /// État du vol d'Icarus : vitesse, cap, distorsion, énergie, cible et astres
        /// des systèmes concernés.
        /// </summary>
        public static EtatVol LireVol()
        {
            Player p = GameMain.mainPlayer;
            // Returns null, not an empty state, when the player, mecha, controller or sail action
            // is missing.
            if (p == null || p.mecha == null || p.controller == null || p.controller.actionSail == null) return null;
            Mecha m = p.mecha;
            PlayerMove_Sail s = p.controller.actionSail;
            EtatVol e = new EtatVol();
            // Game ticks divided by 60 give seconds.
            e.Temps = GameMain.gameTick / 60.0;
            e.EnVol = p.sailing;
            e.Distorsion = p.sailing && p.warping;
            e.Systeme = GameMain.localStar != null ? GameMain.localStar.displayName : "";
            e.DistorsionPossible = m.thrusterLevel >= 3;

            // vitesse includes the warp velocity and is used for heading, target guessing and
            // approach. Vitesse reports only the normal sail speed, and is 0 when not flying.
            VectorLF3 vitesse = p.uVelocity + s.currentWarpVelocity;
            e.Vitesse = e.EnVol ? p.uVelocity.magnitude : 0;
            e.VMaxVoile = m.maxSailSpeed;
            double v = vitesse.magnitude;
            // The heading is normalized only when flying faster than 1; otherwise VX, VY and VZ
            // keep the EtatVol defaults.
            if (e.EnVol && v > 1) { e.VX = vitesse.x / v; e.VY = vitesse.y / v; e.VZ = vitesse.z / v; }
            Vector3 cap = Maths.Forward(p.uRotation);
            e.FX = cap.x; e.FY = cap.y; e.FZ = cap.z;

            // Distorsion : le réglage du curseur (0.05 à 1), la vitesse atteinte et ce qu'elle coûte
            e.Reglage = e.Distorsion ? Math.Max(0.05, Math.Min(1d, s.warpSpeedControl)) : 1;
            e.VDistorsion = m.maxWarpSpeed;
            e.EtatDistorsion = p.warpState;
            // facteur is shared by the warp upkeep and the thrust cost, but not by the warp start
            // cost. The upkeep scales with the clamped slider: at setting 0.5 it is half the
            // full-speed figure.
            double facteur = s.energy_scale * m.reactorPowerConsRatio;
            e.ConsoDistorsion = m.warpKeepingPowerPerSpeed * m.maxWarpSpeed * e.Reglage * facteur;
            e.CoutDepart = m.warpStartPowerPerSpeed * m.maxWarpSpeed;
            e.CoutVitesse = m.thrustPowerPerAcc * 3 * facteur;

            // énergie du noyau et combustible du réacteur
            e.Energie = m.coreEnergy;
            e.Capacite = m.coreEnergyCap;
            // Stored fuel energy is the reactor's current energy plus the heat value of every item
            // in reactor storage, times its count.
            double liée = m.reactorEnergy;
            if (m.reactorStorage != null)
                foreach (StorageComponent.GRID g in m.reactorStorage.grids)
                {
                    ItemProto ip = g.itemId > 0 && g.count > 0 ? LDB.items.Select(g.itemId) : null;
                    if (ip != null) liée += (double)ip.HeatValue * g.count;
                }
            // Autonomy is fuel energy divided by reactor power, with power floored at 1. The
            // enhanced reactor output is added to Recharge only while fuel remains.
            e.Autonomie = liée / Math.Max(1d, m.reactorPowerGen);
            e.Recharge = m.corePowerGen + (liée > 0 ? m.reactorPowerGenEnhanced : 0d);
            if (m.warpStorage != null) e.Distorseurs = m.warpStorage.grids.Where(g => g.itemId == Chantier.Distorteur).Sum(g => g.count);

            // When VolVersGraine returns true, the guess is cleared and only the local system is
            // added, with no target set.
            if (VolVersGraine(e, vitesse)) { devinee = 0; AjouterSysteme(e, GameMain.localStar); return e; }
            // When the navigation indicator does not resolve to a name, a target is guessed only
            // during warp. devinee is set once by EtoileDevant and kept on later calls until warp
            // ends or a real target appears, so the guess does not jump during a warp.
            int cible = p.navigation.indicatorAstroId;
            if (NomAstre(cible) == "")
            {
                if (!e.Distorsion) devinee = 0;
                else if (devinee == 0) devinee = EtoileDevant(p.uPosition, vitesse, 2);
                cible = devinee;
            }
            else devinee = 0;
            e.Cible = NomAstre(cible);
            AjouterSysteme(e, GameMain.localStar);
            // With no target, the state holds only the local system.
            if (e.Cible == "") return e;

            // A non-empty name means the hive lookup already succeeded in NomAstre, so starData is
            // read from an existing hive here.
            StarData ou = cible > 1000000 ? GameMain.data.spaceSector.GetHiveByAstroId(cible).starData : GameMain.galaxy.StarById(cible / 100);
            // The target's system is added only if it is not the current one, so no system is
            // listed twice.
            if (ou != GameMain.localStar) AjouterSysteme(e, ou);
            e.CibleId = cible; e.CibleGenre = cible > 1000000 ? 2 : cible % 100 == 0 ? 0 : 1;
            AstroData cibleData = cible > 1000000 ? GameMain.data.spaceSector.astros[cible - 1000000] : GameMain.spaceSector.galaxyAstros[cible];
            VectorLF3 vers = cibleData.uPos - p.uPosition;
            // The distance is floored at 1 before it is used as a divisor. Distance is measured to
            // the surface and never goes below 0.
            double lointain = Math.Max(1, vers.magnitude);
            e.CX = vers.x; e.CY = vers.y; e.CZ = vers.z; e.CibleRayon = cibleData.uRadius; e.Distance = Math.Max(0, lointain - cibleData.uRadius);
            // The target's velocity is estimated as (uPosNext - uPos) * 60, and the relative
            // velocity is projected on the direction to the target. A positive Approche means
            // Icarus is closing in, and it is 0 when not flying.
            VectorLF3 décalage = vitesse - (cibleData.uPosNext - cibleData.uPos) * 60;
            e.Approche = e.EnVol ? (décalage.x * vers.x + décalage.y * vers.y + décalage.z * vers.z) / lointain : 0;
            e.MemeSysteme = ou != null && ou == GameMain.localStar;
            return e;
        }
    }
}
