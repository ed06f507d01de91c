/*
 * Builds the plain-text reports that the player reads (enemy threat, research, ore depletion,
 * nearby deposits, Dyson spheres, a game summary, the place list), plus one compact history
 * snapshot and the flight state used for navigation. Each report reads the live game state
 * directly and writes a header line followed by "- " entries into a StringBuilder; numbers go
 * through the shared N, W, Pct and Duree formatters and text through T. Resume chains several
 * reports into one text and computes Analyser once for the two sections that need it. LireVol
 * keeps its guessed warp target in the static devinee between calls, so its result depends on the
 * previous call.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

namespace JarvisDSP
{
    internal static partial class Rapport
    {
        /// <summary>
        /// With detail false, only the threats worth acting on get their own line: hives and bases
        /// at 50% threat or more, or with units attacking or on the way. The rest are only counted.
        /// With detail true, every live hive and base near a factory gets a line, and so does every
        /// razed base.
        /// </summary>
        private static string Menace(bool detail)
        {
            var secteur = GameMain.data.spaceSector;
            var s = new StringBuilder("NUÉE DES OMBRES\n");
            if (secteur == null || !secteur.isCombatMode)
            {
                return s.Append(T("mode pacifique")).Append('\n').ToString();
            }
            if (GameMain.history.combatSettings.isEnemyPassive)
            {
                s.Append(T("ennemi passif")).Append('\n');
            }
            if (GameMain.history.dfTruceTimer > 0)
            {
                // The timer is divided by 3600 because Duree takes minutes, and 3600 ticks make
                // one minute at the 60 ticks per second used elsewhere in this class (gameTick /
                // 60.0 gives seconds). For example, 216000 ticks are shown as "1 h".
                s.Append(T("trêve : encore {0}", Duree(GameMain.history.dfTruceTimer / 3600.0))).Append('\n');
            }
            // Each slot i of dfHives is compared with these star indices, so each slot holds the
            // hives of the star with that index. A star is in the set when it has at least one
            // factory planet.
            var usines = new HashSet<int>(Usines().Select(f => f.planet.star.index));
            int proches = 0, lointaines = 0;
            for (int i = 0; i < secteur.dfHives.Length; i++)
            {
                // Each slot is a linked list of hives chained through nextSibling, so every hive
                // of the star is visited.
                for (var h = secteur.dfHives[i]; h != null; h = h.nextSibling)
                {
                    if (!h.isAlive)
                    {
                        continue;
                    }
                    // Math.Max(1, ...) keeps a maxThreat of zero from dividing by zero. For
                    // example, a threat of 300 with a maxThreat of 1000 gives 0.3, which is below
                    // the 0.5 threshold for the compact report.
                    double menace = h.evolve.threat / (double)Math.Max(1, h.evolve.maxThreat);
                    bool attaque = h.hasAssaultingUnit || h.hasIncomingAssaultingUnit;
                    // A hive in a system with no factory, under 1% threat and not attacking, is
                    // only counted as distant, even in detail mode.
                    if (!usines.Contains(i) && menace < 0.01 && !attaque)
                    {
                        lointaines++;
                        continue;
                    }
                    if (!detail && menace < 0.5 && !attaque)
                    {
                        proches++;
                        continue;
                    }
                    // The modulo keeps the orbit index inside Lettres, so two hives whose orbit
                    // indices differ by Lettres.Length get the same letter.
                    s.Append("- ").Append(T("Ruche {0} ({1}) : niveau {2}, menace {3}, vagues {4}, unités {5}",
                        Lettres[h.hiveOrbitIndex % Lettres.Length], h.starData.displayName, h.evolve.level,
                        Pct(menace), h.evolve.waves, h.totalUnitCount));
                    s.Append(attaque ? T(", ATTAQUE EN COURS") : "").Append('\n');
                }
            }
            foreach (var f in Usines())
            {
                var bases = f.enemySystem.bases;
                // Pool slots start at 1, and a slot whose id differs from its index is free or
                // reused, so it is skipped. The turret and vein loops below follow the same rule.
                for (int i = 1; i < bases.cursor; i++)
                {
                    var b = bases.buffer[i];
                    if (b == null || b.id != i)
                    {
                        continue;
                    }
                    // Razed bases are never counted in the summary totals, and they are listed
                    // only in detail mode.
                    if (BaseRasee(f, b))
                    {
                        if (detail)
                        {
                            s.Append("- ").Append(T("Base au sol numéro {0} sur {1} : rasée, trou ouvert", b.id, NomPlanete(f))).Append('\n');
                        }
                        continue;
                    }
                    double menace = b.evolve.threat / (double)Math.Max(1, b.evolve.maxThreat);
                    bool attaque = b.hasAssaultingUnit || b.hasIncomingAssaultingUnit;
                    if (!detail && menace < 0.5 && !attaque)
                    {
                        proches++;
                        continue;
                    }
                    s.Append("- ").Append(T("Base au sol numéro {0} sur {1} : niveau {2}, menace {3}, vagues {4}, unités {5}",
                        b.id, NomPlanete(f), b.evolve.level, Pct(menace), b.evolve.waves, b.totalUnitCount));
                    s.Append(attaque ? T(", ATTAQUE EN COURS") : "").Append('\n');
                }
                int tourelles = 0, vides = 0;
                var t = f.defenseSystem.turrets;
                for (int i = 1; i < t.cursor; i++)
                {
                    if (t.buffer[i].id != i)
                    {
                        continue;
                    }
                    tourelles++;
                    // Laser turrets are never counted as empty. Any other turret counts as empty
                    // only when it holds neither items nor loaded bullets.
                    if (t.buffer[i].type != ETurretType.Laser && t.buffer[i].itemCount <= 0 && t.buffer[i].bulletCount <= 0)
                    {
                        vides++;
                    }
                }
                // A defense line appears whenever a turret is empty. In detail mode it also
                // appears for any planet that has turrets.
                if (vides > 0 || (detail && tourelles > 0))
                {
                    s.Append("- ").Append(T("Défense {0} : {1} tourelles, {2} sans munitions", NomPlanete(f), tourelles, vides)).Append('\n');
                }
            }
            if (proches > 0)
            {
                s.Append(T("{0} ruche(s)/base(s) proches sous 50% de menace", proches)).Append('\n');
            }
            if (lointaines > 0)
            {
                s.Append(T("{0} ruche(s) sans menace dans d'autres systèmes", lointaines)).Append('\n');
            }
            return s.ToString();
        }

        /// <summary>
        /// The speed is the mean of the first techHashedRecorded entries of techHashedHistory,
        /// scaled by 3600 and shown as hash/min. For example, entries averaging 2 give 7200, and
        /// 72000 remaining hash then reads "20 min".
        /// </summary>
        private static string Recherche()
        {
            var h = GameMain.history;
            var s = new StringBuilder("RECHERCHE\n");
            if (h.currentTech <= 0)
            {
                return s.Append(T("AUCUNE recherche en cours")).Append('\n').ToString();
            }
            var stats = GameMain.statistics;
            // Math.Max(1, ...) prevents a division by zero when nothing has been recorded yet. The
            // loop also stops at the array length in case the recorded count is larger.
            int n = Math.Max(1, stats.techHashedRecorded);
            double vitesse = 0;
            for (int i = 0; i < n && i < stats.techHashedHistory.Length; i++)
            {
                vitesse += stats.techHashedHistory[i];
            }
            vitesse = vitesse / n * 3600;
            var etat = h.TechState(h.currentTech);
            var proto = LDB.techs.Select(h.currentTech);
            // The level is shown only for techs with more than one level. Progress is uploaded
            // hash over needed hash, with Math.Max(1L, ...) keeping a zero requirement from
            // dividing.
            s.Append(proto.name).Append(etat.maxLevel > 1 ? T(" niv. {0}", etat.curLevel) : "")
                .Append(" : ").Append(Pct(etat.hashUploaded / (double)Math.Max(1L, etat.hashNeeded)))
                .Append(", ").Append(N(vitesse)).Append(" hash/min");
            // A zero speed cannot give a remaining time, so the research is reported as stopped
            // instead.
            if (vitesse > 0)
            {
                s.Append(T(", reste {0}", Duree((etat.hashNeeded - etat.hashUploaded) / vitesse)));
            }
            else
            {
                s.Append(T(", À L'ARRÊT"));
            }
            s.Append('\n').Append(T("Cubes : {0}", string.Join(", ", proto.Items.Select(i => NomObjet(i)).ToArray()))).Append('\n');
            var file = new List<string>();
            // The listing starts at queue position 1 and stops at the first entry that is not
            // positive, so a gap ends the list.
            for (int i = 1; i < h.techQueue.Length && h.techQueue[i] > 0; i++)
            {
                file.Add(LDB.techs.Select(h.techQueue[i]).name);
            }
            s.Append(T("File : {0}", file.Count == 0 ? T("vide") : string.Join(", ", file.ToArray()))).Append('\n');
            return s.ToString();
        }

        /// <summary>
        /// Rows are sorted across all planets by minutes left, and only max of them are written,
        /// followed by a count of the rest. An empty or unmatched planete lists whatever
        /// Usines(planete) returns.
        /// </summary>
        private static string Minerais(string planete, int max)
        {
            var par = new List<KeyValuePair<double, string>>();
            foreach (var f in Usines(planete))
            {
                var restes = new Dictionary<int, double>();
                // Only veins with at least one miner are summed, and oil is excluded. Remaining
                // amounts are added up per product, so several veins of the same ore on one planet
                // form a single row.
                for (int i = 1; i < f.veinCursor; i++)
                {
                    var v = f.veinPool[i];
                    if (v.id != i || v.minerCount <= 0 || v.type == EVeinType.Oil)
                    {
                        continue;
                    }
                    double r;
                    restes.TryGetValue(v.productId, out r);
                    restes[v.productId] = r + v.amount;
                }
                var stats = GameMain.statistics.production.factoryStatPool[f.index];
                foreach (var kv in restes)
                {
                    var id = stats.productIndices[kv.Key];
                    // The value at index 2 of the product's total, divided by 10, is shown as the
                    // per-minute rate. A product with no statistics slot (index 0) gets a rate of
                    // 0.
                    double debit = id > 0 ? stats.productPool[id].total[2] / 10.0 : 0;
                    // The rate is multiplied by miningCostRate to get the vein amount used per
                    // minute. For example, 5000 left at 50/min with a cost rate of 0.5 gives 25
                    // per minute, so 200 min, shown as "3.3 h".
                    double besoin = debit * GameMain.history.miningCostRate;
                    // double.MaxValue places unmined products at the end of the sort.
                    double minutes = besoin > 0 ? kv.Value / besoin : double.MaxValue;
                    par.Add(new KeyValuePair<double, string>(minutes, "- " + T("{0} sur {1} : {2} restants, {3}/min",
                        NomObjet(kv.Key), NomPlanete(f), N(kv.Value), N(debit))
                        + (besoin > 0 ? T(", épuisé dans {0}", Duree(minutes)) : T(", pas d'extraction"))));
                }
            }
            var s = new StringBuilder("FILONS EXPLOITÉS (les plus proches de l'épuisement d'abord)\n");
            foreach (var x in par.OrderBy(x => x.Key).Take(max))
            {
                s.Append(x.Value).Append('\n');
            }
            if (par.Count > max)
            {
                s.Append(T("(+{0} autres)", par.Count - max)).Append('\n');
            }
            return s.ToString();
        }

        /// <summary>
        /// Works only on the planet where the player stands. Veins are grouped by groupIndex into
        /// Gisement entries. The miners are then assigned to the group of their first vein, and
        /// groups are listed nearest first.
        /// </summary>
        private static string Filon(int max)
        {
            var local = GameMain.localPlanet;
            if (local == null || (object)local.factory == null || GameMain.mainPlayer == null)
            {
                return T("Icarus n'est pas sur une planète exploitée.");
            }
            var usine = local.factory;
            var pos = GameMain.mainPlayer.position;
            var gisements = new Dictionary<int, Gisement>();
            for (int i = 1; i < usine.veinCursor; i++)
            {
                var v = usine.veinPool[i];
                if (v.id != i)
                {
                    continue;
                }
                Gisement g;
                if (!gisements.TryGetValue(v.groupIndex, out g))
                {
                    g = new Gisement();
                    g.Groupe = v.groupIndex;
                    g.Produit = v.productId;
                    g.Type = v.type;
                    gisements[v.groupIndex] = g;
                }
                // The group's distance is the smallest distance from any of its veins to the
                // player. This only works if a new Gisement starts with a Distance no smaller than
                // any real one.
                g.Distance = Math.Min(g.Distance, (v.pos - pos).magnitude);
                g.Filons++;
                g.Reste += v.amount;
                if (v.minerCount > 0)
                {
                    g.Exploites++;
                    g.ResteExploite += v.amount;
                }
            }
            var f = usine.factorySystem;
            for (int i = 1; i < f.minerCursor; i++)
            {
                var m = f.minerPool[i];
                // Only vein miners that have veins and a positive period are counted. A miner
                // whose first vein's group is not in the dictionary is skipped.
                if (m.id != i || m.type != EMinerType.Vein || m.veinCount <= 0 || m.veins == null || m.period <= 0)
                {
                    continue;
                }
                Gisement g;
                if (!gisements.TryGetValue(usine.veinPool[m.veins[0]].groupIndex, out g))
                {
                    continue;
                }
                // Full-speed output per minute is 3600 times speed, miningSpeedScale and the vein
                // count, divided by the period. For example, speed 1, scale 1, 4 veins and period
                // 120 give 120/min.
                double brut = 3600.0 * m.speed * GameMain.history.miningSpeedScale * m.veinCount / m.period;
                g.Foreuses++;
                g.DebitMax += brut;
                // A miner that fails Alimente for its power consumer, or that holds 50 or more
                // products, counts as stopped. It adds to DebitMax but not to Debit.
                if (!Alimente(usine.powerSystem, m.pcId) || m.productCount >= 50)
                {
                    g.Arretees++;
                    continue;
                }
                // The actual rate is reduced by speedDamper and by how well its power network is
                // served, capped at 1, so an underpowered network lowers the estimate in
                // proportion.
                g.Debit += brut * m.speedDamper * Math.Min(1f, usine.powerSystem.networkServes[usine.powerSystem.consumerPool[m.pcId].networkId]);
            }
            double cout = GameMain.history.miningCostRate;
            var s = new StringBuilder("FILONS PROCHES sur " + NomPlanete(usine) + "\n");
            foreach (var g in gisements.Values.OrderBy(x => x.Distance).Take(max))
            {
                s.Append("- ").Append(T("{0} à {1} m : ", NomObjet(g.Produit), N(g.Distance)));
                // Oil groups get a fixed message without figures.
                if (g.Type == EVeinType.Oil)
                {
                    s.Append(T("pétrole, ne s'épuise pas complètement (le débit baisse)")).Append('\n');
                    continue;
                }
                s.Append(T("{0} restants, {1}/{2} filons exploités, {3} foreuse(s)", N(g.Reste), g.Exploites, g.Filons, g.Foreuses));
                if (g.Arretees > 0)
                {
                    s.Append(T(" dont {0} à l'arrêt (pleine ou sans courant)", g.Arretees));
                }
                if (g.Foreuses == 0)
                {
                    s.Append(T(", pas exploité"));
                }
                else if (cout <= 0)
                {
                    s.Append(T(", inépuisable avec tes recherches"));
                }
                else
                {
                    s.Append(", ").Append(N(g.Debit)).Append("/min");
                    if (g.Debit > 0)
                    {
                        // Only the amount in mined veins is used, divided by the actual use per
                        // minute (rate times cost).
                        s.Append(T(" -> partie exploitée vidée dans {0}", Duree(g.ResteExploite / (g.Debit * cout))));
                    }
                    if (g.Arretees > 0)
                    {
                        // When some miners are stopped, a second estimate is added for the case
                        // where every miner runs at full rate.
                        s.Append(T(" (à plein régime {0}/min : {1})", N(g.DebitMax), Duree(g.ResteExploite / (g.DebitMax * cout))));
                    }
                }
                s.Append('\n');
            }
            return s.ToString();
        }

        private static string Sphere()
        {
            var s = new StringBuilder("SPHÈRE DYSON\n");
            bool rien = true;
            foreach (var d in GameMain.data.dysonSpheres)
            {
                // A sphere is skipped when it is null, or when it has no structure and no sails.
                if (d == null || (d.isEmpty && d.swarm.sailCount == 0))
                {
                    continue;
                }
                rien = false;
                // The per-tick energy values are multiplied by 60 to give per-second figures in
                // watts for W.
                s.Append("- ").Append(T("{0} : produit {1}, demandé {2}, voiles {3}, structure {4}/{5}, cellules {6}/{7}",
                    d.starData.displayName, W(d.energyGenCurrentTick * 60), W(d.energyReqCurrentTick * 60),
                    N(d.swarm.sailCount), N(d.totalConstructedStructurePoint), N(d.totalStructurePoint),
                    N(d.totalConstructedCellPoint), N(d.totalCellPoint))).Append('\n');
            }
            if (rien)
            {
                s.Append(T("aucune")).Append('\n');
            }
            return s.ToString();
        }

        /// <summary>
        /// Produces one history record per item through Historique.Ajouter. The first argument
        /// names the kind of record ("goulot", "objet", "energie", "filon", "base", "ruche",
        /// "recherche", "sphere"), the next two give place and name, and the rest are figures. The
        /// collected text is returned.
        /// </summary>
        public static string Instantane()
        {
            var l = new StringBuilder();
            foreach (var o in Analyser().Values.Where(x => x.Attendu > 0))
            {
                Historique.Ajouter(l, "goulot", "", o.Nom, o.Attendu);
            }
            var stats = GameMain.statistics.production;
            foreach (var f in Usines())
            {
                string planete = NomPlanete(f);
                var fs = stats.factoryStatPool[f.index];
                for (int i = 1; i < fs.productCursor; i++)
                {
                    var p = fs.productPool[i];
                    // Empty product slots are skipped, as are products whose totals at indices 6
                    // and 13 and whose storage count are all zero.
                    if (p == null || p.itemId <= 0 || (p.total[6] == 0 && p.total[13] == 0 && p.storageCount == 0))
                    {
                        continue;
                    }
                    Historique.Ajouter(l, "objet", planete, NomObjet(p.itemId),
                        p.total[6], p.total[13], p.refProductSpeed, p.refConsumeSpeed, p.storageCount);
                }
                // service starts at 1 and becomes the worst satisfaction among networks that
                // demand energy. A planet where nothing draws power therefore records 1.
                double besoin = 0, dispo = 0, service = 1;
                var pow = f.powerSystem;
                for (int i = 1; i < pow.netCursor; i++)
                {
                    var net = pow.netPool[i];
                    if (net == null || net.id != i)
                    {
                        continue;
                    }
                    besoin += net.energyRequired * 60;
                    // Available energy counts both capacity and exchanged output, scaled by 60
                    // like the demand.
                    dispo += (net.energyCapacity + net.energyExchangedOutputTotal) * 60;
                    if (net.energyRequired > 0)
                    {
                        service = Math.Min(service, pow.networkServes[i]);
                    }
                }
                if (besoin > 0 || dispo > 0)
                {
                    Historique.Ajouter(l, "energie", planete, "", besoin, dispo, service);
                }
                // Uses the same per-product sum of mined, non-oil veins as Minerais, so the two
                // stay comparable.
                var filons = new Dictionary<int, double>();
                for (int i = 1; i < f.veinCursor; i++)
                {
                    var v = f.veinPool[i];
                    if (v.id != i || v.minerCount <= 0 || v.type == EVeinType.Oil)
                    {
                        continue;
                    }
                    double r;
                    filons.TryGetValue(v.productId, out r);
                    filons[v.productId] = r + v.amount;
                }
                foreach (var kv in filons)
                {
                    Historique.Ajouter(l, "filon", planete, NomObjet(kv.Key), kv.Value);
                }
                var bases = f.enemySystem.bases;
                for (int i = 1; i < bases.cursor; i++)
                {
                    var b = bases.buffer[i];
                    if (b != null && b.id == i)
                    {
                        Historique.Ajouter(l, "base", planete, "#" + i, b.evolve.level,
                            b.evolve.threat / (double)Math.Max(1, b.evolve.maxThreat),
                            b.evolve.waves, b.totalUnitCount);
                    }
                }
            }
            var secteur = GameMain.data.spaceSector;
            var habitees = new HashSet<int>(Usines().Select(f => f.planet.star.index));
            if (secteur != null && secteur.isCombatMode)
            {
                for (int i = 0; i < secteur.dfHives.Length; i++)
                {
                    for (var h = secteur.dfHives[i]; h != null; h = h.nextSibling)
                    {
                        // The filter differs from Menace's: a hive is recorded when its star has a
                        // factory or when its threat is above zero, whatever the level.
                        if (h.isAlive && (habitees.Contains(i) || h.evolve.threat > 0))
                        {
                            Historique.Ajouter(l, "ruche", h.starData.displayName, h.displayName,
                                h.evolve.level, h.evolve.threat / (double)Math.Max(1, h.evolve.maxThreat),
                                h.evolve.waves, h.totalUnitCount);
                        }
                    }
                }
            }
            var hi = GameMain.history;
            if (hi.currentTech > 0)
            {
                var etat = hi.TechState(hi.currentTech);
                Historique.Ajouter(l, "recherche", "", LDB.techs.Select(hi.currentTech).name,
                    etat.hashUploaded / (double)Math.Max(1L, etat.hashNeeded),
                    GameMain.statistics.techHashedFor10Frames * 360);
            }
            foreach (var d in GameMain.data.dysonSpheres)
            {
                if (d == null || (d.isEmpty && d.swarm.sailCount == 0))
                {
                    continue;
                }
                Historique.Ajouter(l, "sphere", d.starData.displayName, "",
                    d.energyGenCurrentTick * 60, d.swarm.sailCount,
                    d.totalConstructedStructurePoint, d.totalConstructedCellPoint);
            }
            return l.ToString();
        }

        /// <summary>
        /// Analyser runs once, and its result feeds both Goulots and Production. The threat section
        /// uses the compact mode, and at most 15 planet names are listed.
        /// </summary>
        private static string Resume()
        {
            var goulots = Analyser();
            var s = new StringBuilder();
            s.Append("PARTIE « ").Append(GameMain.gameName).Append(" », ")
                .Append(N(Math.Floor(GameMain.gameTick / 216000.0))).Append(" h de jeu, ")
                .Append(GameMain.data.factoryCount).Append(" planète(s) : ")
                .Append(string.Join(", ", Usines().Select(f => NomPlanete(f)).Take(15).ToArray())).Append('\n');
            s.Append(Goulots(goulots, 10)).Append(Production(goulots, "10", "deficit", 10))
                .Append(Energie("", false)).Append(AlertesStations("")).Append(Recherche())
                .Append(Minerais("", 4)).Append(Menace(false));
            return s.ToString();
        }

        // minuscule et sans accents ni casse
        internal static string Simple(string s)
        {
            // Canonical decomposition splits accented letters into a base letter plus combining
            // marks, which the loop then drops. For example, " Énergie’s" becomes "energie's". A
            // null input gives "".
            var d = (s ?? "").Normalize(NormalizationForm.FormD);
            var r = new StringBuilder();
            foreach (var c in d)
            {
                if (CharUnicodeInfo.GetUnicodeCategory(c) != UnicodeCategory.NonSpacingMark)
                {
                    r.Append(char.ToLowerInvariant(c));
                }
            }
            return r.ToString().Replace('’', '\'').Trim();
        }

        internal static bool Contient(string texte, string cherche)
        {
            // An empty search always matches. A search of only spaces also matches, because Simple
            // trims it to "" and every string contains "".
            return cherche == "" || Simple(texte).Contains(Simple(cherche));
        }

        /// <summary>
        /// Keeps figures short. For example, 12345 gives "12.3k", 2500000 gives "2.5M", 150.7 gives
        /// "151" and 3.14 gives "3.1". Values from 1000 to 9999 stay in full because the k suffix
        /// starts at 10000.
        /// </summary>
        internal static string N(double v)
        {
            double a = Math.Abs(v);
            if (a >= 1e9)
            {
                return (v / 1e9).ToString("0.##", Affichage) + "G";
            }
            if (a >= 1e6)
            {
                return (v / 1e6).ToString("0.##", Affichage) + "M";
            }
            if (a >= 1e4)
            {
                return (v / 1e3).ToString("0.#", Affichage) + "k";
            }
            return v.ToString(a >= 100 ? "0" : "0.#", Affichage);
        }

        /// <summary>
        /// Takes watts. For example, 1.5e9 gives "1.5 GW" and 420000 gives "420 kW". Anything under
        /// 1 MW is shown in whole kW.
        /// </summary>
        internal static string W(double w)
        {
            double a = Math.Abs(w);
            if (a >= 1e12)
            {
                return (w / 1e12).ToString("0.##", Affichage) + " TW";
            }
            if (a >= 1e9)
            {
                return (w / 1e9).ToString("0.##", Affichage) + " GW";
            }
            if (a >= 1e6)
            {
                return (w / 1e6).ToString("0.#", Affichage) + " MW";
            }
            return (w / 1000).ToString("0", Affichage) + " kW";
        }

        internal static string Pct(double r)
        {
            // Takes a ratio, so 0.1234 gives "12.3%".
            return (r * 100).ToString("0.#", Affichage) + "%";
        }

        /// <summary>
        /// Takes minutes. For example, 45 gives "45 min", 90 gives "1.5 h", and anything from 6000
        /// (100 h) up, including double.MaxValue, gives "&gt;100 h".
        /// </summary>
        internal static string Duree(double minutes)
        {
            if (minutes < 60)
            {
                return minutes.ToString("0", Affichage) + " min";
            }
            if (minutes < 6000)
            {
                return (minutes / 60).ToString("0.#", Affichage) + " h";
            }
            return ">100 h";
        }

        /// <summary>
        /// Marks each place from Lieux: "**" for a planet with built entities and "*" for a place
        /// in a known system. A system counts as known when it has a factory, is the current
        /// system, or has a renamed star or planet.
        /// </summary>
        private static string ListeLieux()
        {
            var miens = new HashSet<int>(Usines().Where(f => f.entityCount > 0).Select(f => f.planet.astroId));
            var connus = new HashSet<int>(Usines().Select(f => f.planet.star.index));
            if (GameMain.localStar != null)
            {
                connus.Add(GameMain.localStar.index);
            }
            foreach (var s in GameMain.galaxy.stars)
            {
                if (s != null && (!string.IsNullOrEmpty(s.overrideName)
                    || s.planets.Any(p => p != null && !string.IsNullOrEmpty(p.overrideName))))
                {
                    connus.Add(s.index);
                }
            }
            return "LIEUX\n" + string.Join("\n", Lieux()
                .Select(x => (miens.Contains(x.Key) ? "**" : connus.Contains(x.Key / 100 - 1) ? "*" : "") + x.Value)
                .Distinct().ToArray());
        }

        private static string NomRuche(EnemyDFHiveSystem h)
        {
            return T("la ruche {0}", Lettres[h.hiveOrbitIndex % Lettres.Length]);
        }

        private static VectorLF3 PosRuche(EnemyDFHiveSystem h)
        {
            // Hive astro ids are offset by 1000000, and the remainder indexes spaceSector.astros.
            return GameMain.data.spaceSector.astros[h.hiveAstroId - 1000000].uPos;
        }

        /// <summary>
        /// The position is stored relative to the player's current universe position. Genre is 0
        /// for a star, 1 for a planet and 2 for a hive, as in AjouterSysteme and CibleGenre.
        /// </summary>
        private static Astre NouvelAstre(int genre, int id, VectorLF3 pos, double rayon)
        {
            var rel = pos - GameMain.mainPlayer.uPosition;
            return new Astre { Genre = genre, Id = id, X = rel.x, Y = rel.y, Z = rel.z, Rayon = rayon };
        }

        // le système et ses planètes, connus sans jamais y être allé
        private static void AjouterSysteme(EtatVol e, StarData s)
        {
            if (s == null)
            {
                return;
            }
            e.Astres.Add(NouvelAstre(0, s.astroId, s.uPosition, 0));
            foreach (var p in s.planets)
            {
                if (p != null)
                {
                    e.Astres.Add(NouvelAstre(1, p.astroId, p.uPosition, p.realRadius));
                }
            }
            foreach (var h in Ruches(s))
            {
                var a = NouvelAstre(2, h.hiveAstroId, PosRuche(h), 0);
                a.Nom = NomRuche(h);
                // A hive counts as live when it is alive and is either not realized, or has a
                // nonzero instance at pbuilders[1], or has turrets.
                a.Vivante = h.isAlive && (!h.realized || h.pbuilders[1].instId != 0 || h.turrets.count != 0);
                e.Astres.Add(a);
            }
        }

        /// <summary>
        /// Maps an astro id to a display name, and returns "" when nothing matches, which callers
        /// use as "no target". Ids above 1000000 are hives and 1000000 itself is nothing. Other ids
        /// not ending in 00 are planets, and ids ending in 00 are stars found through id / 100. For
        /// example, 200 gives star 2.
        /// </summary>
        public static string NomAstre(int id)
        {
            if (id > 1000000)
            {
                var hive = GameMain.data.spaceSector.GetHiveByAstroId(id);
                return hive != null ? NomRuche(hive) : "";
            }
            if (id <= 0 || id == 1000000)
            {
                return "";
            }
            var p = id % 100 != 0 ? GameMain.galaxy.PlanetById(id) : null;
            var s = p == null ? GameMain.galaxy.StarById(id / 100) : null;
            return p != null ? p.displayName : s == null ? "" : s.displayName;
        }

        /// <summary>
        /// Returns null when the player, mecha, controller or sail action is missing. Otherwise it
        /// fills an EtatVol with speed, direction, energy, the nearby bodies and, when there is a
        /// target, its relative position and approach speed.
        /// </summary>
        public static EtatVol LireVol()
        {
            var p = GameMain.mainPlayer;
            if (p == null || p.mecha == null || p.controller == null || p.controller.actionSail == null)
            {
                return null;
            }
            var m = p.mecha;
            var action = p.controller.actionSail;
            var e = new EtatVol();
            e.Temps = GameMain.gameTick / 60.0;
            e.EnVol = p.sailing;
            e.Distorsion = p.sailing && p.warping;
            e.Systeme = GameMain.localStar != null ? GameMain.localStar.displayName : "";
            e.DistorsionPossible = m.thrusterLevel >= 3;
            // The working velocity adds the current warp velocity to the normal velocity. It is
            // used both for the direction of travel and for the approach speed.
            var cur = p.uVelocity + action.currentWarpVelocity;
            e.Vitesse = e.EnVol ? p.uVelocity.magnitude : 0;
            e.VMaxVoile = m.maxSailSpeed;
            double n = cur.magnitude;
            // The direction is normalized only while sailing and above 1, so VX, VY and VZ keep
            // their initial values otherwise.
            if (e.EnVol && n > 1)
            {
                e.VX = cur.x / n;
                e.VY = cur.y / n;
                e.VZ = cur.z / n;
            }
            var avant = Maths.Forward(p.uRotation);
            e.FX = avant.x;
            e.FY = avant.y;
            e.FZ = avant.z;
            // The warp setting is clamped between 0.05 and 1, and counts as 1 when not warping, so
            // the warp consumption below scales with it.
            e.Reglage = e.Distorsion ? Math.Max(0.05, Math.Min(1, action.warpSpeedControl)) : 1;
            e.VDistorsion = m.maxWarpSpeed;
            e.EtatDistorsion = p.warpState;
            double alim = action.energy_scale * m.reactorPowerConsRatio;
            e.ConsoDistorsion = m.warpKeepingPowerPerSpeed * m.maxWarpSpeed * e.Reglage * alim;
            e.CoutDepart = m.warpStartPowerPerSpeed * m.maxWarpSpeed;
            e.CoutVitesse = m.thrustPowerPerAcc * 3 * alim;
            e.Energie = m.coreEnergy;
            e.Capacite = m.coreEnergyCap;
            double combustible = m.reactorEnergy;
            if (m.reactorStorage != null)
            {
                foreach (var g in m.reactorStorage.grids)
                {
                    var item = g.itemId > 0 && g.count > 0 ? LDB.items.Select(g.itemId) : null;
                    if (item != null)
                    {
                        combustible += (double)item.HeatValue * g.count;
                    }
                }
            }
            // Autonomy is the energy in the reactor plus the heat value of the fuel in storage,
            // divided by reactor output. Math.Max(1, ...) keeps a zero output from dividing by
            // zero.
            e.Autonomie = combustible / Math.Max(1, m.reactorPowerGen);
            e.Recharge = m.corePowerGen + (combustible > 0 ? m.reactorPowerGenEnhanced : 0);
            if (m.warpStorage != null)
            {
                e.Distorseurs = m.warpStorage.grids.Where(g => g.itemId == 1210).Sum(g => g.count);
            }
            // When VolVersGraine handles the flight, the guessed target is cleared and only the
            // local system is added, with no target data.
            if (VolVersGraine(e, cur))
            {
                devinee = 0;
                AjouterSysteme(e, GameMain.localStar);
                return e;
            }
            // When the indicator names nothing, a star ahead is guessed only during warp. devinee
            // holds that guess across calls until warp ends or a real indicator appears, so it is
            // not guessed again each call.
            int ind = p.navigation.indicatorAstroId;
            if (NomAstre(ind) == "")
            {
                if (!e.Distorsion)
                {
                    devinee = 0;
                }
                else if (devinee == 0)
                {
                    devinee = EtoileDevant(p.uPosition, cur, 2);
                }
                ind = devinee;
            }
            else
            {
                devinee = 0;
            }
            e.Cible = NomAstre(ind);
            AjouterSysteme(e, GameMain.localStar);
            if (e.Cible == "")
            {
                return e;
            }
            // A hive id reaches this line only when NomAstre found the hive, so GetHiveByAstroId
            // is not null here. Otherwise the star comes from id / 100.
            var etoile = ind > 1000000 ? GameMain.data.spaceSector.GetHiveByAstroId(ind).starData : GameMain.galaxy.StarById(ind / 100);
            if (etoile != GameMain.localStar)
            {
                // The target's system is added only when it differs from the current one, so its
                // bodies are not listed twice.
                AjouterSysteme(e, etoile);
            }
            e.CibleId = ind;
            e.CibleGenre = ind > 1000000 ? 2 : ind % 100 == 0 ? 0 : 1;
            var a = ind > 1000000 ? GameMain.data.spaceSector.astros[ind - 1000000] : GameMain.spaceSector.galaxyAstros[ind];
            var rel = a.uPos - p.uPosition;
            double d = Math.Max(1, rel.magnitude);
            e.CX = rel.x;
            e.CY = rel.y;
            e.CZ = rel.z;
            e.CibleRayon = a.uRadius;
            // d is the distance between centers, with a floor of 1 so the division below cannot
            // fail. The reported distance subtracts the target's radius and is clamped at 0 inside
            // it.
            e.Distance = Math.Max(0, d - a.uRadius);
            // The target's motion over one tick, times 60, is removed from the player's velocity
            // to give the relative velocity.
            var next = cur - (a.uPosNext - a.uPos) * 60;
            // The relative velocity is projected onto the direction to the target, so a positive
            // value means closing in. For example, moving at (100,0,0) toward a still target at
            // (1000,0,0) gives 100.
            e.Approche = e.EnVol ? (next.x * rel.x + next.y * rel.y + next.z * rel.z) / d : 0;
            e.MemeSysteme = etoile != null && etoile == GameMain.localStar;
            return e;
        }

    }
}
