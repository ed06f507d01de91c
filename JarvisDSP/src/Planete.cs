/*
 * Builds a plain-text report on one factory planet by scanning the pooled arrays of a
 * PlanetFactory: veins, power nodes, generators, stations, miners and ruins. Decrire is the main
 * entry. It finds the planet with Trouver and computes the power zones once with Couverture. It
 * then counts veins per group and appends its sections in a fixed order, with help from
 * PasEncorePrevu, ForeusesVides, Enterre and Position. Gisement lists the single veins of one
 * group on the local planet. Every pool loop starts at index 1 and skips any slot whose id differs
 * from its index, treating that slot as free.
 */
using BepInEx;
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using UnityEngine;

namespace JarvisDSP
{
    static class Planete
    {
        // Ruine "base 100% raséee" du jeu : le trou rond laissé au sol
        internal const int ModeleTrouDeBase = 406;

        /// <summary>
        /// Short wrappers so that every number and item name in the report goes through the same
        /// JarvisApi formatting.
        /// </summary>
        static string N(double v) { return JarvisApi.Nombre(v); }
        static string NomObjet(int id) { return JarvisApi.NomObjet(id); }

        // Le monde comme il est sous tes pieds.
        internal static string Decrire(string nom)
        {
            if (!JarvisApi.EnPartie()) return "Aucune partie en cours.";
            var fab = Trouver(nom);
            if (fab == null)
                return nom == "" ? "Icarus n'est pas sur une planète exploitée. Donne un nom : /planete?nom=..."
                                 : "Pas de planète exploitée qui s'appelle « " + nom + " ».";
            var p = fab.planet;
            // Distances and nearest-first sorting only happen when the reported planet is the
            // local one and a player exists; otherwise moi stays zero and is never used.
            bool ici = ReferenceEquals(GameMain.localPlanet, p) && GameMain.mainPlayer != null;
            Vector3 moi = ici ? GameMain.mainPlayer.position : Vector3.zero;
            // The zones are built once here and reused for every vein, so the node pool is not
            // scanned again for each vein.
            var zones = Couverture(fab);

            var sb = new StringBuilder(
                "PLANETE " + p.displayName + " (rayon " + N(p.realRadius) + " m, vent " + N(p.windStrength * 100)
                + " %, lumière " + N(p.luminosity * 100) + " %)");
            sb.Append(ici ? ", Icarus en " + Position(moi) : ", Icarus ailleurs").Append('\n');
            sb.Append("Positions : latitude N/S, longitude E/O, comme dans le jeu. « courant » = filons dans la zone d'un pylône ou d'un bâtiment qui distribue le courant.\n");

            // For each vein group there are four counters: [0] live veins, [1] veins with at least
            // one miner, [2] veins inside a power zone, [3] veins that are buried.
            var parGroupe = new Dictionary<int, int[]>();
            for (int i = 1; i < fab.veinCursor; i++)
            {
                var v = fab.veinPool[i];
                if (v.id != i) continue;
                if (!parGroupe.TryGetValue(v.groupIndex, out int[] c)) parGroupe[v.groupIndex] = c = new int[4];
                c[0]++;
                if (v.minerCount > 0) c[1]++;
                if (Couvert(zones, v.pos)) c[2]++;
                if (Enterre(fab, i)) c[3]++;
            }

            // A null veinGroups array gives an empty list. Groups with no veins or type None are
            // left out of the listing.
            var groupes = fab.veinGroups ?? new VeinGroup[0];
            var ids = Enumerable.Range(0, groupes.Length)
                .Where(i => groupes[i].count > 0 && groupes[i].type != EVeinType.None).ToList();
            // The group position is scaled by the planet radius so that it is in the same space as
            // the player position before the distances are compared.
            if (ici) ids = ids.OrderBy(i => (groupes[i].pos * p.realRadius - moi).magnitude).ToList();

            sb.Append("\n").Append(PasEncorePrevu(fab));
            sb.Append("\nGISEMENTS (" + ids.Count + ")" + (ici ? ", du plus proche au plus loin" : "") + " :\n");
            foreach (int id in ids)
            {
                var g = groupes[id];
                var pos = g.pos.normalized * p.realRadius;
                // A group that has no live vein in the pool is shown with all counters at zero.
                if (!parGroupe.TryGetValue(id, out int[] c)) c = new int[4];
                sb.Append("- ").Append(NomFilon(g.type)).Append(" n°").Append(id).Append(" en ").Append(Position(pos));
                if (ici) sb.Append(", à ").Append(N((pos - moi).magnitude)).Append(" m");
                sb.Append(" : ").Append(c[0]).Append(" filons, ").Append(c[1]).Append(" exploités, ");
                sb.Append(g.type == EVeinType.Oil ? "pétrole" : "reste " + N(g.amount));
                // The power wording comes from comparing counters: 0 covered gives no power,
                // covered equal to the vein count gives power everywhere, and otherwise the
                // covered count is shown. For example, 6 veins with 4 covered gives "courant sur 4
                // filons".
                sb.Append(c[2] == 0 ? ", PAS de courant" : c[2] == c[0] ? ", courant partout" : ", courant sur " + c[2] + " filons");
                // Buried veins are reported only when there is at least one. If all of them are
                // buried, the whole deposit is marked as under foundations.
                if (c[3] > 0)
                    sb.Append(c[3] == c[0] ? ", ENTERRÉ sous les fondations" : ", " + c[3] + " filons enterrés");
                sb.Append('\n');
            }

            var ps = fab.powerSystem;
            int distributeurs = 0, reseaux = 0;
            if (ps != null)
            {
                // Only nodes with a positive cover radius count as distributing buildings.
                // Networks count when the slot is non-null and its id matches its index.
                for (int i = 1; i < ps.nodeCursor; i++)
                    if (ps.nodePool[i].id == i && ps.nodePool[i].coverRadius > 0) distributeurs++;
                for (int i = 1; i < ps.netCursor; i++)
                    if (ps.netPool[i] != null && ps.netPool[i].id == i) reseaux++;
            }
            sb.Append("\nCOURANT : ").Append(reseaux).Append(" réseau(x), ").Append(distributeurs)
              .Append(" bâtiments qui distribuent (pylônes...)");
            var gens = new Dictionary<string, int>();
            if (ps != null)
                for (int i = 1; i < ps.genCursor; i++)
                {
                    var g = ps.genPool[i];
                    if (g.id != i) continue;
                    // The first flag that is set wins, in this order: photovoltaic, wind,
                    // geothermal, gamma. A generator with none of these flags is counted as
                    // fuel-burning.
                    string type = g.photovoltaic ? "solaires" : g.wind ? "éoliennes" : g.geothermal ? "géothermiques"
                        : g.gamma ? "récepteurs de rayons" : "à combustible";
                    gens.TryGetValue(type, out int n0);
                    gens[type] = n0 + 1;
                }
            sb.Append(", centrales : ").Append(gens.Count == 0 ? "aucune" : string.Join(", ",
                gens.Select(x => x.Value + " " + x.Key).ToArray())).Append('\n');

            int planetaires = 0, interstellaires = 0, orbitales = 0;
            var stations = fab.transport;
            if (stations != null)
            {
                for (int i = 1; i < stations.stationCursor; i++)
                {
                    var s = stations.stationPool[i];
                    if (s == null || s.id != i) continue;
                    // Orbital collectors are tested first. Vein collectors are skipped entirely.
                    // Of the rest, stellar stations are interstellar and all others are planetary.
                    if (s.isCollector) orbitales++;
                    else if (s.isVeinCollector) continue;
                    else if (s.isStellar) interstellaires++;
                    else planetaires++;
                }
            }
            sb.Append("STATIONS : ").Append(planetaires).Append(" planétaires, ").Append(interstellaires).Append(" interstellaires");
            if (orbitales > 0) sb.Append(", ").Append(orbitales).Append(" collecteurs orbitaux");
            sb.Append('\n');

            var vides = ForeusesVides(fab);
            if (ici) vides = vides.OrderBy(x => (x - moi).magnitude).ToList();
            sb.Append("FOREUSES VIDES : ").Append(vides.Count);
            // At most 10 positions are listed, nearest first when on the planet, followed by a
            // count of the others.
            foreach (var pos in vides.Take(10))
                sb.Append("\n- en ").Append(Position(pos)).Append(ici ? ", à " + N((pos - moi).magnitude) + " m" : "");
            if (vides.Count > 10) sb.Append("\n- et ").Append(vides.Count - 10).Append(" autres");
            sb.Append('\n');

            // Collects the ruin ids that a live geothermal generator points to, so those holes are
            // not listed as free.
            var occupes = new HashSet<int>();
            if (ps != null)
                for (int i = 1; i < ps.genCursor; i++)
                    if (ps.genPool[i].id == i && ps.genPool[i].geothermal && ps.genPool[i].baseRuinId > 0)
                        occupes.Add(ps.genPool[i].baseRuinId);
            var libres = new List<Vector3>();
            int trous = 0;
            for (int i = 1; i < fab.ruinCursor; i++)
            {
                var r = fab.ruinPool[i];
                if (r.id != i || r.modelIndex != ModeleTrouDeBase) continue;
                trous++;
                if (!occupes.Contains(i)) libres.Add(r.pos);
            }
            if (ici) libres = libres.OrderBy(x => (x - moi).magnitude).ToList();
            // The count of holes with a plant is the total minus the free ones. For example, 7
            // holes with 3 free gives "dont 4".
            sb.Append("TROUS DE BASES RASÉES : ").Append(trous).Append(", dont ").Append(trous - libres.Count)
              .Append(" avec une centrale géothermique");
            if (ps != null)
                for (int i = 1; i < ps.genCursor; i++)
                {
                    if (ps.genPool[i].id != i || !ps.genPool[i].geothermal || ps.genPool[i].baseRuinId <= 0) continue;
                    var trou = fab.ruinPool[ps.genPool[i].baseRuinId];
                    var centrale = fab.entityPool[ps.genPool[i].entityId];
                    // The offset from the hole centre is projected onto the plane tangent at the
                    // hole, so only the horizontal gap is measured. Heights are distance from the
                    // centre minus the planet radius.
                    sb.Append("\n- centrale dans un trou en ").Append(Position(centrale.pos))
                      .Append(" : à ").Append(N(Vector3.ProjectOnPlane(centrale.pos - trou.pos, trou.pos.normalized).magnitude))
                      .Append(" m du centre du trou, hauteur centrale ").Append(N(centrale.pos.magnitude - p.realRadius))
                      .Append(" m, trou ").Append(N(trou.pos.magnitude - p.realRadius))
                      .Append(" m, angle entre les deux ").Append(N(Quaternion.Angle(centrale.rot, trou.rot))).Append('°');
                }
            foreach (var pos in libres.Take(10))
                sb.Append("\n- libre en ").Append(Position(pos)).Append(", hauteur ")
                  .Append(N(pos.magnitude - p.realRadius)).Append(" m")
                  .Append(ici ? ", à " + N((pos - moi).magnitude) + " m" : "");
            if (libres.Count > 10) sb.Append("\n- et ").Append(libres.Count - 10).Append(" autres libres");
            sb.Append('\n');
            return sb.ToString();
        }

        // Ce qui manque dans la fenêtre de la planète. Fantômes et foreuses
        // sans courant ne comptent pas.
        internal static string PasEncorePrevu(PlanetFactory f)
        {
            // prevu holds the vein ids claimed by miners that are powered. When there is no power
            // system, the power check is skipped and every miner with veins counts.
            var prevu = new HashSet<int>();
            var fs = f.factorySystem;
            var ps = f.powerSystem;
            if (fs != null)
                for (int i = 1; i < fs.minerCursor; i++)
                {
                    var m = fs.minerPool[i];
                    if (m.id != i || m.veins == null) continue;
                    // A miner counts only if its power consumer id is positive and that consumer
                    // is attached to a network, so miners with no power are left out.
                    if (ps != null && !(m.pcId > 0 && ps.consumerPool[m.pcId].networkId > 0)) continue;
                    // Both veinCount and the array length bound this loop, so a count larger than
                    // the array cannot read past its end.
                    for (int j = 0; j < m.veinCount && j < m.veins.Length; j++)
                        prevu.Add(m.veins[j]);
                }
            var dispo = new Dictionary<int, long>();
            var nb = new Dictionary<int, int>();
            var nbEnterres = new Dictionary<int, int>();
            for (int i = 1; i < f.veinCursor; i++)
            {
                var v = f.veinPool[i];
                // Skips free slots, empty veins and veins already claimed, so only unplanned
                // reserves are added up.
                if (v.id != i || v.amount <= 0 || prevu.Contains(i)) continue;
                // Amounts are summed per product id as a long, so large totals over many veins do
                // not overflow an int.
                dispo.TryGetValue(v.productId, out long d); dispo[v.productId] = d + v.amount;
                nb.TryGetValue(v.productId, out int n); nb[v.productId] = n + 1;
                if (Enterre(f, i)) { nbEnterres.TryGetValue(v.productId, out n); nbEnterres[v.productId] = n + 1; }
            }
            // When nothing is left over, a single fixed line is returned in place of the list.
            if (dispo.Count == 0) return "PAS ENCORE PRÉVU (fenêtre de la planète) : tout est à 0, tout est exploité.\n";

            var sb = new StringBuilder("PAS ENCORE PRÉVU (fenêtre de la planète, but = tout à 0 ; fantômes et foreuses sans courant non comptés) :\n");
            // Products are listed from the largest remaining amount to the smallest.
            foreach (var kv in dispo.OrderByDescending(k => k.Value))
            {
                nbEnterres.TryGetValue(kv.Key, out int e);
                sb.Append("- ").Append(NomObjet(kv.Key)).Append(" : ").Append(N(kv.Value)).Append(" en ").Append(nb[kv.Key]).Append(" filons")
                  .Append(e > 0 ? ", dont " + e + " enterrés" : "").Append('\n');
            }
            return sb.ToString();
        }

        internal static string Gisement(int n)
        {
            if (!JarvisApi.EnPartie()) return "Aucune partie en cours.";
            // Only the local planet is searched, because the name passed is always empty.
            var f = Trouver("");
            if (f == null) return "Icarus n'est pas sur une planète exploitée.";
            var sb = new StringBuilder();
            int nb = 0;
            for (int i = 1; i < f.veinCursor; i++)
            {
                var v = f.veinPool[i];
                if (v.id != i || v.groupIndex != n) continue;
                // The header is written once, at the first vein that matches; nb++ == 0 is true
                // only for that vein.
                if (nb++ == 0)
                    sb.Append("GISEMENT n°").Append(n).Append(" (").Append(NomFilon(v.type)).Append(") sur ")
                      .Append(f.planet.displayName).Append(" : lat et lon en degrés, nord et est positifs\n");
                sb.Append("- filon ").Append(i).Append(" : ").Append(Decimal(v.pos))
                  .Append(", reste ").Append(N(v.amount)).Append(v.minerCount > 0 ? ", exploité" : "")
                  .Append(Enterre(f, i) ? ", ENTERRÉ" : "").Append('\n');
            }
            // If no vein has this group index, a message is returned in place of the empty
            // builder.
            return nb == 0 ? "Pas de gisement n°" + n + " ici (voir /planete)." : sb.ToString();
        }

        internal static bool Enterre(PlanetFactory f, int i)
        {
            // A vein is buried when it lies more than 20 units below the surface radius. For
            // example, with radius 200 a vein at distance 175 is buried and one at 185 is not.
            return f.veinPool[i].pos.magnitude < f.planet.realRadius - 20f;
        }

        // Degres decimaux, nord et est positifs.
        internal static string Decimal(Vector3 pos)
        {
            Maths.GetLatitudeLongitude(pos, out int la, out int lb, out int lc, out int ld, out bool n, out bool sud, out bool ouest, out bool e);
            // Degrees and minutes become decimal degrees, and south and west are made negative.
            // For example, 12°30' S gives -12.50.
            double lat = la + lb / 60.0, lon = lc + ld / 60.0;
            if (sud) lat = -lat;
            if (ouest) lon = -lon;
            return "lat " + lat.ToString("0.00", CultureInfo.InvariantCulture)
                 + " lon " + lon.ToString("0.00", CultureInfo.InvariantCulture);
        }

        static PlanetFactory Trouver(string nom)
        {
            // An empty name means the factory of the planet the player is on, or null when there
            // is none.
            if (nom == "")
                return GameMain.localPlanet != null ? GameMain.localPlanet.factory : null;
            string n = nom.ToLowerInvariant();
            PlanetFactory contient = null;
            // A case-insensitive exact match returns at once. Otherwise the first planet whose
            // name contains the search text is kept as the fallback.
            foreach (var f in JarvisApi.Usines())
            {
                string d = f.planet.displayName.ToLowerInvariant();
                if (d == n) return f;
                if (contient == null && d.Contains(n)) contient = f;
            }
            return contient;
        }

        internal static string NomFilon(EVeinType t)
        {
            var vp = LDB.veins.Select((int)t);
            // Falls back to the enum name when there is no vein proto or it has no mining item.
            return vp != null && vp.MiningItem > 0 ? NomObjet(vp.MiningItem) : t.ToString();
        }

        static string Position(Vector3 pos)
        {
            Maths.GetLatitudeLongitude(pos, out int la, out int lb, out int lc, out int ld, out bool n, out bool s, out bool o, out bool e);
            // Minutes are padded to two digits. The hemisphere letter is left empty when neither
            // flag is set.
            return la + "°" + lb.ToString("00") + "' " + (n ? "N" : s ? "S" : "") + " "
                 + lc + "°" + ld.ToString("00") + "' " + (e ? "E" : o ? "O" : "");
        }

        static List<Vector3[]> Couverture(PlanetFactory f)
        {
            var zones = new List<Vector3[]>();
            var ps = f.powerSystem;
            if (ps == null) return zones;
            for (int i = 1; i < ps.nodeCursor; i++)
            {
                var nd = ps.nodePool[i];
                if (nd.id != i || nd.coverRadius <= 0 || nd.entityId <= 0) continue;
                // Each zone packs the node entity position and its cover radius, kept in x, into a
                // two-element array that Couvert reads.
                zones.Add(new[] { f.entityPool[nd.entityId].pos, new Vector3(nd.coverRadius, 0, 0) });
            }
            return zones;
        }

        static bool Couvert(List<Vector3[]> zones, Vector3 pos)
        {
            foreach (var z in zones)
                if ((z[0] - pos).magnitude <= z[1].x) return true;
            return false;
        }

        static List<Vector3> ForeusesVides(PlanetFactory f)
        {
            var vides = new List<Vector3>();
            var fs = f.factorySystem;
            if (fs == null) return vides;
            for (int i = 1; i < fs.minerCursor; i++)
            {
                var m = fs.minerPool[i];
                // Only vein-type miners that have an entity are checked.
                if (m.id != i || m.type != EMinerType.Vein || m.entityId <= 0) continue;
                // A miner stays marked empty unless one of its veins is live with amount above
                // zero; a null veins array keeps it empty.
                bool videOuTresPauvre = true;
                if (m.veins != null)
                    for (int j = 0; j < m.veinCount && j < m.veins.Length; j++)
                    {
                        int fi = m.veins[j];
                        // The vein index must be positive, below veinCursor and point at a live
                        // slot before its amount is read.
                        if (fi > 0 && fi < f.veinCursor && f.veinPool[fi].id == fi && f.veinPool[fi].amount > 0) { videOuTresPauvre = false; break; }
                    }
                if (videOuTresPauvre) vides.Add(f.entityPool[m.entityId].pos);
            }
            return vides;
        }
    }
}
