/*
 * Plans oil extraction from a planet's free oil veins. Each vein is mapped onto the grid of the
 * given Socle, some are rerouted around the base, and those that cannot be routed yet are dropped.
 * The rest are packed into flow-capped branches, and each branch gets a lane and one of three
 * piles. Shortages and dropped veins are written to the StringBuilder as report lines. The
 * returned PlanPetrole holds the kept sources, branches, used piles and the foundation tally, and
 * null means no vein was kept.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using UnityEngine;

namespace JarvisDSP
{
    // Exploitant Petrole : les puits libres sont groupes en branches vers les piles
    // OUEST, CENTRE et EST, sur quatre etages de reservoirs.
    static partial class Exploiter
    {
        static PlanPetrole PlanifierPetrole(PlanetFactory f, PlanetData p, Player moi, Socle s, StringBuilder b)
        {
            var r = s.R;
            List<Source> l = new List<Source>();
            for (int i = 1; i < f.veinCursor; i++)
            {
                VeinData v = f.veinPool[i];
                // A vein is taken only when its pool slot is live (id equals its index), it is
                // oil, it is not empty and no miner is on it; slot 0 is never read.
                if (v.id != i || v.type != EVeinType.Oil || v.amount <= 0 || v.minerCount > 0) continue;
                Vector3 pos = v.pos.normalized * p.realRadius;
                // X and Y are grid units: the longitude offset from Lon0, wrapped to ±180 by
                // DeltaAngle, and the latitude offset from Lat0, both divided by r.Deg; Groupe
                // puts veins west or east of XLiquides.
                float X = Mathf.DeltaAngle(r.Lon0, LonDe(pos)) / r.Deg;
                float Y = (LatDe(pos) - r.Lat0) / r.Deg;
                l.Add(new Source { Veine = i, Pos = pos, X = X, Y = Y, Groupe = X < XLiquides ? -1 : 1 });
            }
            if (l.Count == 0) return null;
            // Position naturelle des filons avant tout detour.
            foreach (Source s2 in l) s2.XV = s2.X;
            float YNord = liquide ? 15f + 15 : 15.5f;
            // Detours prealables, chacun decale d'un rang.
            foreach (int sg in new[] { -1, 1 })
            {
                // Veins between Y 18 and YNord + 2 are detoured, nearest to XLiquides first, so
                // the closest vein takes the innermost slot.
                List<Source> dn = l.Where(x => x.Groupe == sg && x.Y > 18f && x.Y < YNord + 2)
                    .OrderBy(x => Mathf.Abs(x.X - XLiquides)).ToList();
                for (int n = 0; n < dn.Count; n++)
                {
                    dn[n].Detour = true;
                    // Each step out adds 2 on both axes: on the east side n = 0 goes to XMax + 4
                    // at YNord, and n = 1 goes to XMax + 6 at YNord + 2; the west side mirrors
                    // this from XMin.
                    dn[n].XV = sg > 0 ? s.XMax + 4 + 2 * n : s.XMin - 4 - 2 * n;
                    dn[n].YN = YNord + 2 * n;
                }
            }
            foreach (int sg2 in new[] { -1, 1 })
            {
                List<Source> up = l.Where(x => x.Detour && x.Groupe == sg2 && x.Y > s.YMax && x.YN > s.YMax + 4
                    && Mathf.Abs(x.XV - (-30 + 14f)) < 3).OrderBy(x => Mathf.Abs(x.X - XLiquides)).ToList();
                for (int n = 0; n < up.Count; n++)
                {
                    up[n].Detour = true;
                    // Detours north of YMax that land within 3 of X = -16 move to columns around
                    // -30 instead: east n = 0 gives -15, n = 1 gives -13, west n = 0 gives -45,
                    // and the end row is 8 above the vein.
                    up[n].XV = -30 + sg2 * (15 + 2 * n);
                    up[n].YN = up[n].Y + 8f;
                }
            }
            // Detoured veins below their detour row plus 7 are dropped, and so are undetoured
            // southern veins within MargeFilons of column -30; the copy lets the loop remove items
            // safely.
            foreach (Source x in l.Where(x => (x.Detour && x.Y > 0 && x.Y < x.YN + 7)
                    || (!x.Detour && x.Y <= 0 && Mathf.Abs(x.X - -30) < MargeFilons)).ToList())
            {
                b.Append("  Pétrole en ").Append(Chantier.Position(x.Pos))
                 .Append(" : son chemin passe sur le socle ou le carrefour, pas encore prévu\n");
                l.Remove(x);
            }
            // Inventaire des accessoires avant les branches.
            int npIv = moi.package.GetItemCount(PompeAPetrole), ngIv = moi.package.GetItemCount(Groupeur);
            int nrIv = moi.package.GetItemCount(Reservoir);
            // The pump shortfall is judged against the veins kept so far, before the empty check
            // below.
            if (npIv < l.Count) b.Append("  MANQUE ").Append(l.Count - npIv).Append(" pompes à pétrole (restent en fantômes)\n");
            if (l.Count == 0) return null;

            // Branches, limitees par le debit des puits.
            float Capacite = 96f;
            // Debit is the vein amount times the game's oil speed multiplier, in the same units as
            // Capacite.
            foreach (Source s3 in l) s3.Debit = f.veinPool[s3.Veine].amount * VeinData.oilSpeedMultiplier;
            List<Branche> branches = new List<Branche>();
            foreach (int gi in new[] { -1, 1 })
            {
                List<Branche> bg = new List<Branche>();
                foreach (bool nord in new[] { true, false })
                {
                    Branche br = null;
                    // The north and south halves are split by the vein's latitude (Y), as for the
                    // southern veins dropped above.
                    foreach (Source s3 in l.Where(x => x.Groupe == gi && (x.Y > 0) == nord).OrderByDescending(x => Mathf.Abs(x.XV - XLiquides)))
                    {
                        // Packing is greedy: with flows 40, 50 and 30, the first branch takes 40 +
                        // 50 = 90, and adding 30 would reach 120 > 96, so it opens a second
                        // branch; a single vein above 96 still gets a branch of its own.
                        if (br == null || br.Debit + s3.Debit > Capacite) { br = new Branche { Nord = nord }; bg.Add(br); }
                        br.M.Add(s3);
                        br.Debit += s3.Debit;
                    }
                }
                // Les sorties nord passent au-dessus, dans l'ordre inverse.
                List<Branche> ls = bg.Where(x => x.Nord).Reverse().Concat(bg.Where(x => !x.Nord)).ToList();
                for (int n = 0; n < ls.Count; n++)
                {
                    // Lanes step down by 2 in this order, so the first listed branch gets YVoie.
                    ls[n].Voie = YVoie - 2f * n;
                    // On the east side the first half, rounded up, goes to pile 2: with three
                    // branches, n = 0 and 1 take pile 2 and n = 2 takes pile 1.
                    ls[n].Pile = gi < 0 ? 0 : (n < (ls.Count + 1) / 2 ? 2 : 1);   // OUEST | EST ou CENTRE
                    foreach (Source s3 in ls[n].M) { s3.Voie = ls[n].Voie; s3.Pile = ls[n].Pile; }
                }
                branches.AddRange(ls);
            }
            List<Vector3> filons = new List<Vector3>();
            for (int i = 1; i < f.veinCursor; i++)
            {
                VeinData v = f.veinPool[i];
                // Non-oil veins within 40 degrees of latitude are the obstacles that the lanes
                // must keep clear of, in grid units as the sources (x, y).
                if (v.id != i || v.amount <= 0 || v.type == EVeinType.Oil || Mathf.Abs(LatDe(v.pos)) >= 40) continue;
                Vector3 fp = v.pos.normalized * p.realRadius;
                filons.Add(new Vector3(Mathf.DeltaAngle(r.Lon0, LonDe(fp)) / r.Deg, (LatDe(fp) - r.Lat0) / r.Deg));
            }
            Func<float, float, float, float, bool> ligneLibre = (x0, y0, x1, y1) => !filons.Any(fl =>
            {
                // The obstacle is projected onto the segment, with t clamped to 0..1 so the ends
                // count, and the segment is blocked when the gap is under railMinDist + 4.
                float vx = x1 - x0, vy = y1 - y0, t = Mathf.Clamp01(((fl.x - x0) * vx + (fl.y - y0) * vy) / (vx * vx + vy * vy));
                return new Vector2(fl.x - (x0 + t * vx), fl.y - (y0 + t * vy)).magnitude < railMinDist + 4;
            });
            // A branch fits a lane row when every member's segment from its vein (X, Y) to (XV,
            // row) is clear.
            Func<Branche, float, bool> voieLibre = (br, yv) => br.M.All(so => ligneLibre(so.X, so.Y, so.XV, yv));
            // Glissement d'ensemble de toute l'exploitation pour degager les filons.
            {
                int glisse = 0, manque = int.MaxValue;
                for (int d = 0; d <= 30 && manque > 0; d++)
                {
                    int m = branches.Count(br => !voieLibre(br, br.Voie - d));
                    // Downward shifts 0 to 30 are tried, keeping the one with the fewest blocked
                    // branches; the strict < keeps the smallest shift on ties, and the loop stops
                    // at the first fully clear shift.
                    if (m < manque) { manque = m; glisse = d; }
                }
                // Every lane moves by the same amount, so the spacing of 2 between lanes is kept,
                // and each source's Voie is synced again.
                if (glisse > 0) foreach (Branche br in branches) { br.Voie -= glisse; foreach (Source so in br.M) so.Voie = br.Voie; }
            }
            // Controle de la ligne de detour.
            List<Source> stdCtl = l.Where(x => x.Detour && x.Y > 0).ToList();
            for (int d = 0; d <= 20 && stdCtl.Count > 0; d++)
                if (stdCtl.All(x => ligneLibre(x.X, x.Y, x.XV, x.YN + d))) { foreach (Source x in stdCtl) x.YN += d; break; }
            foreach (Source x in l.Where(x => x.Detour && x.Y > 0 && x.Y < x.YN + 7).ToList())
            {
                b.Append("  Pétrole en ").Append(Chantier.Position(x.Pos))
                 .Append(" : trop près de la ligne du détour, pas encore prévu\n");
                l.Remove(x);
                // Dropped veins leave their branch too, and empty branches are removed so the
                // counts below see only branches with members.
                foreach (Branche br in branches) br.M.Remove(x);
            }
            branches.RemoveAll(br => br.M.Count == 0);
            if (l.Count == 0) return null;

            // Les puits proches de leur voie y sont amenes par un raccord de 8.
            foreach (Source x in l.Where(x => !x.Detour && Mathf.Abs(x.Y - x.Voie) < 12))
            {
                // xbk is the pile's column, -37, -30 or -23 for piles 0, 1 and 2, and the vein
                // steps 6 toward it.
                float xbk = -30 + 7 * (x.Pile - 1);
                float dy = x.Y < x.Voie ? 1 : -1;
                x.Proche = true;
                x.XV = x.X + (x.X > xbk ? -6 : 6);
                // A vein below its lane gets YN 8 under it, and one above gets YN 8 over it: Y = 5
                // with Voie = 10 gives YN = -3.
                x.YN = x.Y - dy * 8;
            }
            // Comptage des groupeurs automatiques.
            int std = branches.Count + 2 * (l.Count - branches.Count) + 3;
            if (ngIv < std) b.Append("  MANQUE ").Append(std - ngIv).Append(" groupeurs automatiques (restent en fantômes)\n");
            // Reservoirs des piles utilisees.
            int[] orit = Enumerable.Range(0, 3).Where(k => l.Any(x => x.Pile == k)).ToArray();
            int etages = Etages;
            // Each used pile needs Etages tanks, so two used piles need twice Etages.
            if (nrIv < etages * orit.Length) b.Append("  MANQUE ").Append(etages * orit.Length - nrIv).Append(" réservoirs de stockage (restent en fantômes)\n");
            foreach (int k in orit)
            {
                float aval = l.Where(x => x.Pile == k).Sum(x => x.Debit);
                // Flow above 57 into one pile is only reported; the veins stay in the plan.
                if (aval > 57) b.Append("  ATTENTION pile ").Append(new[] { "ouest", "centre", "est" }[k])
                    .Append(" : ").Append(N(aval)).Append("/s pour 60/s en sortie (accepté par Galmetor, 7/12 : ça se réglera quand les sources baisseront)\n");
            }
            Compte k2 = new Compte();
            // Each vein gets three Dalle calls with 9, at Y - 8, Y and Y + 8, all sharing the
            // Compte k2.
            foreach (Source x in l) foreach (float dv in new[] { -8f, 0f, 8f })
                    Dalle(f, p, moi, r.A(x.X, x.Y + dv), 9, true, k2);
            foreach (Branche br in branches)
                for (int m = 1; m < br.M.Count; m++) Dalle(f, p, moi, r.A(br.M[m].XV, br.Voie), 9, true, k2);
            float YBasTot = l.Min(x => x.Voie);
            // Rows of three slabs at X -39, -30 and -21 run down from Y = -18 in steps of 9 while
            // a row's lower edge stays above YBasTot - 4: with YBasTot = -30 the rows are -18 and
            // -27.
            for (float yc = -18f; yc - 4.5f > YBasTot - 4f; yc -= 9)
                for (float xc = -39; xc <= -21; xc += 9) Dalle(f, p, moi, r.A(xc, yc), 9, true, k2);
            // YBas is the lowest lane, which bounds the foundation laid just above.
            return new PlanPetrole
            {
                S = s, L = l, Branches = branches, Piles = orit, Etages = etages,
                Capacite = Capacite, YBas = YBasTot, K2 = k2
            };
        }
    }
}
