/*
 * Places temporary buildings on a local grid anchored at the player's position when the placer is
 * created. Stations go north, fluid tanks west and storage boxes east, where boxes are stacked
 * into columns. Each placer keeps a slot counter k, so successive calls on one instance continue
 * along the grid instead of retrying used slots. Items come from the player's inventory, or for
 * tanks and boxes from a caller list of {item, count} pairs, and go back where they came from when
 * no slot is found. The static iterators list factories by planet name, live stations, places,
 * enemy hives and map markers.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace JarvisDSP
{
    internal static partial class Rapport
    {
        partial class PostesTemporaires
        {
            public List<int> Ids = new List<int>();

            /// <summary>
            /// A is the local up direction; crossing world up with it gives east, but near a pole
            /// that cross is almost zero, so world right is used instead. North completes the
            /// frame.
            /// </summary>
            public PostesTemporaires(PlanetData p, Player j)
            {
                this.p = p; f = p.factory; this.j = j;
                depuis = j.position;
                Vector3 a = depuis.normalized;
                est = Vector3.Cross(Vector3.up, a).normalized;
                if (est.sqrMagnitude < 0.5f) est = Vector3.Cross(Vector3.right, a).normalized;
                nord = Vector3.Cross(a, est);
            }

            /// <summary>
            /// Returns the new station id, or 0 if the item is missing (Manque is then set) or
            /// nothing was built.
            /// </summary>
            public int Poser(ItemProto ent)
            {
                int n;
                if (j.package.TakeItem(ent.ID, 1, out n) < 1) { Manque = true; return 0; }

                while (k < 60)
                {
                    // Four columns 34 apart at -51, -17, 17 and 51 east, rows 34 apart starting 36
                    // north; k = 5 gives row 1, column 1, so 70 north and 17 west. Sixty slots
                    // make 15 rows.
                    Vector3 v = depuis + nord * (36f + 34f * (k / 4)) + est * (34f * (k % 4) - 51f);
                    // Projected back onto the surface at the planet radius and snapped to the
                    // build grid.
                    v = p.aux.Snap(v.normalized * p.realRadius, true);
                    if (Chantier.Occupe(f, v, 16f, false) == null)
                    {
                        PrebuildData d; d = default(PrebuildData);
                        d.protoId = (short)ent.ID; d.modelIndex = (short)ent.prefabDesc.modelIndex;
                        d.pos = d.pos2 = v; d.rot = d.rot2 = Maths.SphericalRotation(v, 0f);
                        int i = f.AddPrebuildDataWithComponents(d);
                        f.BuildFinally(j, i, true, true);
                        // K moves on even after a build, so the next call starts at the next slot.
                        k++;
                        // Finds the newly built entity by scanning back from the newest for the
                        // same proto at this spot with a station, then labels it and records its
                        // id.
                        for (int e = f.entityCursor - 1; e > 0; e--)
                            if (f.entityPool[e].id == e && f.entityPool[e].protoId == ent.ID
                                && (f.entityPool[e].pos - v).sqrMagnitude < 0.5f && f.entityPool[e].stationId > 0)
                            { f.WriteExtraInfoOnEntity(e, T("Temporaire")); Poses++; Ids.Add(f.entityPool[e].stationId); return f.entityPool[e].stationId; }
                        // A build without a matching station returns 0 and does not return the
                        // item.
                        return 0;
                    }
                    k++;
                }
                // Every slot was tried or occupied, so the item goes back to the inventory.
                j.package.AddItem(ent.ID, 1, 0, out n, false);
                return 0;
            }
        }

        class Reservoirs
        {
            readonly PlanetData p; readonly PlanetFactory f; readonly Player j;
            readonly Vector3 depuis, ouest, nord;
            /// <summary>
            /// Actuel is the tank currently being filled; 0 means none yet.
            /// </summary>
            int k, actuel; public int Poses;

            public Reservoirs(PlanetData p, Player j)
            {
                this.p = p; f = p.factory; this.j = j;
                depuis = j.position;
                Vector3 a = depuis.normalized, b = Vector3.Cross(Vector3.up, a).normalized;
                if (b.sqrMagnitude < 0.5f) b = Vector3.Cross(Vector3.right, a).normalized;
                ouest = -b; nord = Vector3.Cross(a, b);
            }

            /// <summary>
            /// Pours n units of a fluid and its inc into tanks, opening new ones as they fill. Inc
            /// is split in proportion: n = 1000, inc = 200, 600 free gives 120 inc, leaving n = 400
            /// and inc = 80. If no tank can be placed it returns with the rest left in n and inc.
            /// </summary>
            public void Remplir(int fluide, ref int n, ref int inc, List<int[]> objets)
            {
                while (n > 0)
                {
                    TankComponent[] t = f.factoryStorage.tankPool;
                    // A fresh tank is needed when none is held, its slot was freed, it holds
                    // another fluid or it is full.
                    if (actuel <= 0 || t[actuel].id != actuel || t[actuel].fluidId != fluide || t[actuel].fluidCount >= t[actuel].fluidCapacity)
                    {
                        actuel = Poser(objets);
                        if (actuel <= 0) return;
                        // The pool is read again after placing, and the new tank is given this
                        // fluid.
                        t = f.factoryStorage.tankPool; t[actuel].fluidId = fluide;
                    }
                    int verse = Math.Min(n, t[actuel].fluidCapacity - t[actuel].fluidCount);
                    int part = n > 0 ? (int)((long)inc * verse / n) : 0;
                    t[actuel].fluidCount += verse; t[actuel].fluidInc += part;
                    n -= verse; inc -= part;
                }
            }

            /// <summary>
            /// Takes a tank from the inventory, else from the first list entry with count left. Six
            /// columns 6 apart starting 10 west, rows 6 apart northward, 200 slots.
            /// </summary>
            int Poser(List<int[]> objets)
            {
                ItemProto r = LDB.items.Select(Reservoir);
                if (r == null || r.prefabDesc == null) return 0;
                int n; int[] a = null;
                if (j.package.TakeItem(Reservoir, 1, out n) < 1)
                {
                    a = objets.Find(delegate(int[] o) { return o[0] == Reservoir && o[1] > 0; });
                    if (a == null) return 0;
                    a[1]--;
                }
                while (k < 200)
                {
                    Vector3 v = depuis + ouest * (10f + 6f * (k % 6)) + nord * (6f * (k / 6));
                    v = p.aux.Snap(v.normalized * p.realRadius, true);
                    if (Chantier.Occupe(f, v, 3f, false) == null)
                    {
                        PrebuildData d; d = default(PrebuildData);
                        d.protoId = (short)r.ID; d.modelIndex = (short)r.prefabDesc.modelIndex;
                        d.pos = d.pos2 = v; d.rot = d.rot2 = Maths.SphericalRotation(v, 0f);
                        int i = f.AddPrebuildDataWithComponents(d);
                        f.BuildFinally(j, i, true, true);
                        k++;
                        for (int e = f.entityCursor - 1; e > 0; e--)
                            if (f.entityPool[e].id == e && f.entityPool[e].protoId == Reservoir
                                && (f.entityPool[e].pos - v).sqrMagnitude < 0.5f && f.entityPool[e].tankId > 0)
                            { Poses++; return f.entityPool[e].tankId; }
                        return 0;
                    }
                    k++;
                }
                // The tank goes back to whichever source it came from.
                if (a != null) a[1]++; else { j.package.AddItem(Reservoir, 1, 0, out n, false); }
                return 0;
            }
        }

        class Colonnes
        {
            readonly PlanetData p; readonly PlanetFactory f; readonly Player j;
            readonly Vector3 depuis, est, nord;
            /// <summary>
            /// Hauteur is the stack limit from storageLevel, at least 1; niveau is the current
            /// column height, modele its item, dessous the entity of its top box and pos that box's
            /// position.
            /// </summary>
            readonly int hauteur; int k, modele, niveau, dessous; Vector3 pos;
            public int Poses;

            public Colonnes(PlanetData p, Player j)
            {
                this.p = p; f = p.factory; this.j = j;
                depuis = j.position;
                Vector3 a = depuis.normalized;
                est = Vector3.Cross(Vector3.up, a).normalized;
                if (est.sqrMagnitude < 0.5f) est = Vector3.Cross(Vector3.right, a).normalized;
                nord = Vector3.Cross(a, est);
                hauteur = Math.Max(1, GameMain.history.storageLevel);
            }

            /// <summary>
            /// Stacks on the last box while the model matches, the column is below hauteur and that
            /// entity still exists; otherwise a new column starts on a free grid slot.
            /// </summary>
            public StorageComponent Poser(int m, List<int[]> objets)
            {
                ItemProto ent = LDB.items.Select(m);
                if (ent == null || ent.prefabDesc == null) return null;
                int n; int[] a = null;
                if (j.package.TakeItem(m, 1, out n) < 1)
                {
                    a = objets.Find(delegate(int[] o) { return o[0] == m && o[1] > 0; });
                    if (a == null) return null;
                    a[1]--;
                }
                StorageComponent c = null;
                if (dessous > 0 && modele == m && niveau < hauteur && f.entityPool[dessous].id == dessous)
                {
                    // The new box sits at the lower box's position plus the model's lapJoint
                    // offset, rotated to the local surface.
                    Vector3 au = pos + Maths.SphericalRotation(pos, 0f) * ent.prefabDesc.lapJoint;
                    c = Batir(ent, au, dessous);
                    if (c != null) { niveau++; pos = au; }
                }
                while (c == null && k < 200)
                {
                    // Eight columns 4 apart starting 8 east, rows 4 apart northward; k = 10 gives
                    // 16 east and 4 north.
                    Vector3 v = depuis + est * (8f + 4f * (k % 8)) + nord * (4f * (k / 8));
                    v = p.aux.Snap(v.normalized * p.realRadius, true);
                    if (Chantier.Occupe(f, v, 2f, false) == null)
                    {
                        c = Batir(ent, v, 0);
                        if (c != null) { niveau = 1; pos = v; modele = m; }
                    }
                    // K advances on success too, so each new column uses a fresh slot.
                    k++;
                }
                if (c == null)
                {
                    if (a != null) a[1]++; else { j.package.AddItem(m, 1, 0, out n, false); }
                    return null;
                }
                Poses++;
                return c;
            }

            StorageComponent Batir(ItemProto ent, Vector3 v, int sur)
            {
                PrebuildData d; d = default(PrebuildData);
                d.protoId = (short)ent.ID; d.modelIndex = (short)ent.prefabDesc.modelIndex;
                d.pos = d.pos2 = v; d.rot = d.rot2 = Maths.SphericalRotation(v, 0f);
                int i = f.AddPrebuildDataWithComponents(d);
                // The prebuild is linked to the box beneath before the build is finished so it
                // stands on it.
                if (sur > 0) f.WriteObjectConn(-i, 14, false, sur, 15);
                f.BuildFinally(j, i, true, true);
                for (int e = f.entityCursor - 1; e > 0; e--)
                    if (f.entityPool[e].id == e && f.entityPool[e].protoId == ent.ID
                        && (f.entityPool[e].pos - v).sqrMagnitude < 0.5f && f.entityPool[e].storageId > 0)
                    { dessous = e; return f.factoryStorage.storagePool[f.entityPool[e].storageId]; }
                return null;
            }
        }

        private static IEnumerable<PlanetFactory> Usines(string planete)
        {
            GameData g = GameMain.data;
            for (int i = 0; i < g.factoryCount; i++)
            {
                PlanetFactory f = g.factories[i];
                // Keeps factories whose planet name matches the text through Contient.
                if (f != null && f.planet != null && Rapport.Contient(Rapport.NomPlanete(f), planete)) yield return f;
            }
        }

        private static IEnumerable<StationComponent> StationsDe(PlanetFactory f)
        {
            PlanetTransport t = f.transport;
            // Slot 0 is skipped, and freed slots (id not equal to index) and stations without
            // storage are left out.
            for (int i = 1; i < t.stationCursor; i++)
            {
                StationComponent s = t.stationPool[i];
                if (s != null && s.id == i && s.storage != null) yield return s;
            }
        }

        static IEnumerable<KeyValuePair<int, string>> Lieux()
        {
            foreach (StarData s in GameMain.galaxy.stars)
            {
                if (s == null) continue;
                foreach (PlanetData p in s.planets)
                    if (p != null) yield return new KeyValuePair<int, string>(p.astroId, p.displayName);
                // Each star yields its planets first and then itself, all keyed by astroId.
                yield return new KeyValuePair<int, string>(s.astroId, s.displayName);
            }
        }

        static IEnumerable<EnemyDFHiveSystem> Ruches(StarData s)
        {
            if (s != null && GameMain.data.spaceSector.dfHives != null && s.index < GameMain.data.spaceSector.dfHives.Length)
            {
                // Hives for a star form a chain through nextSibling, starting from the entry at
                // the star's index.
                for (EnemyDFHiveSystem h = GameMain.data.spaceSector.dfHives[s.index]; h != null; h = h.nextSibling) yield return h;
            }
        }

        private static IEnumerable<MarkerComponent> Balises()
        {
            GalacticDigitalSystem d = GameMain.data.galacticDigital;
            if (d != null && d.markerPool != null)
            {
                for (int i = 1; i < d.markerCursor; i++)
                {
                    MarkerComponent m = d.markerPool[i];
                    // Only live markers whose gid equals their slot and whose planet resolves are
                    // returned.
                    if (m != null && m.gid == i && Rapport.PlaneteBalise(m) != null) yield return m;
                }
            }
        }
    }
}
