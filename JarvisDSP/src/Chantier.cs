/*
 * Manages one pending construction job. It places prebuild ghosts in the local factory, switches
 * off drone construction on the mecha and on battle bases while those ghosts wait for approval,
 * and switches it back on when the player validates or cancels. Before placing, it tests for
 * overlap with buildings, ghosts and veins, either by scanning every pool or through a spatial
 * grid that exists only between Indexer and FinIndex. For miners, it searches snapped points and
 * 15° rotations around a vein group. Station settings are queued and applied once a built station
 * appears at the recorded spot. All pending state is mirrored to a pipe-separated text file and
 * reloaded by Suivre.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using UnityEngine;

namespace JarvisDSP
{
    internal static class Chantier
    {
        /// <summary>
        /// Item id that ReglerStations compares against each queued slot item; a matching slot is
        /// set to local supply and remote demand, capped by LimiteDistorteurs.
        /// </summary>
        internal const int Distorteur = 1210;

        /// <summary>
        /// Used three ways: as the floor of LimiteDistorteurs, as the drone and ship count written
        /// into each configured station, and as the offset that makes grid cell indices
        /// non-negative in Cle.
        /// </summary>
        internal const int MaxDistorteurs = 100;

        internal const int ReserveDistorteurs = 6;

        /// <summary>
        /// Edge length of one spatial grid cell in world units; Cle and Autour both divide
        /// positions by it.
        /// </summary>
        private const float CaseGrille = 16f;

        /// <summary>
        /// Planet id of the pending job; Usine resolves the factory from it, so validation and
        /// cancellation act on that planet even if the player has moved elsewhere.
        /// </summary>
        private static int astre;
        /// <summary>
        /// Non-null only between Indexer and FinIndex; while it is set, Occupe and TourProche use
        /// its buckets, and Ajouter delays the file write.
        /// </summary>
        private static Grille grille;
        /// <summary>
        /// Planet watched by SuivreFin after a validation; copied from astre because Rendre and the
        /// cleared ghost list no longer describe the job.
        /// </summary>
        private static int astreConstruction;
        /// <summary>
        /// The GameMain.data object seen on the last Suivre call; a different reference means a
        /// game was loaded, so all state is reset and reloaded from the file.
        /// </summary>
        private static object partieVue;
        /// <summary>
        /// Earliest time ReglerStations may run again, giving at most one station pass per second.
        /// </summary>
        private static DateTime prochainReglage;

        /// <summary>
        /// Station settings waiting for their stations to be built; validation leaves them in place
        /// so they outlive the ghosts, while Annuler and a new game clear them.
        /// </summary>
        private static readonly List<Reglage> reglages = new List<Reglage>();
        private static string partie = "";
        /// <summary>
        /// -1 means drones are not held; 0 or 1 is the mecha's drone construction flag as it was
        /// before Retenir, restored by Rendre.
        /// </summary>
        private static int mecha = -1;
        /// <summary>
        /// Battle base index mapped to that base's drone construction flag before it was switched
        /// off.
        /// </summary>
        private static readonly Dictionary<int, bool> bases = new Dictionary<int, bool>();
        private static readonly List<Fantome> fantomes = new List<Fantome>();
        private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
        /// <summary>
        /// Ghosts handed over for construction at validation; SuivreFin replaces the list instead
        /// of clearing it, so the old list can still be read as the set of finished work.
        /// </summary>
        private static List<Fantome> enConstruction = new List<Fantome>();

        /// <summary>
        /// Objets holds one item id per storage slot. Logique rows are [item, local logic, remote
        /// logic, max], with an optional max. Sorties holds [port, storage index] pairs. Stocke
        /// turns true once storage is written, so retries for unconnected ports never rewrite
        /// storage.
        /// </summary>
        private class Reglage
        {
            public Vector3 Pos;
            public int[] Objets;
            public bool Stocke;
            public int[][] Logique;
            public int[][] Sorties;
            public int PortSortie = -1;
            public string Nom = "";
        }

        /// <summary>
        /// Buckets of ids keyed by Cle of their cell. RayonMax is the largest collider reach met so
        /// far, and it widens the neighbour search so a large building centred in a farther cell is
        /// still found.
        /// </summary>
        private class Grille
        {
            public PlanetFactory F;
            public float RayonMax = 1f;
            public readonly Dictionary<long, List<int>> Batiments = new Dictionary<long, List<int>>();
            public readonly Dictionary<long, List<int>> Fantomes = new Dictionary<long, List<int>>();
            public readonly Dictionary<long, List<int>> Filons = new Dictionary<long, List<int>>();
        }

        internal class Placement
        {
            public Vector3 Pos;
            public float Angle;
            public List<int> Filons;
        }

        /// <summary>
        /// Id alone is not enough because prebuild slots are reused; Objet and Pos let Present
        /// check that the slot still holds this same ghost.
        /// </summary>
        private class Fantome
        {
            public int Id;
            public int Objet;
            public Vector3 Pos;
        }

        /// <summary>
        /// Never below MaxDistorteurs: with logisticShipCarries at 200 the result is 200, and at 50
        /// it is 100.
        /// </summary>
        internal static int LimiteDistorteurs() { return Math.Max(MaxDistorteurs, GameMain.history != null ? GameMain.history.logisticShipCarries : 0); }
        internal static int Ajouter(PlanetFactory f, PlanetData p, ItemProto it, Vector3 pos, Quaternion rot,
            List<int> filons, int ruine) { return Ajouter(f, p, it, pos, rot, filons, ruine, null); }
        /// <summary>
        /// Holds the drones through Retenir before the prebuild is created, then returns the new
        /// prebuild id. Only one kind of parameter is written: a ruin id for geothermal buildings,
        /// otherwise the vein list, otherwise the explicit parametres.
        /// </summary>
        internal static int Ajouter(PlanetFactory f, PlanetData p, ItemProto it, Vector3 pos, Quaternion rot,
            List<int> filons, int ruine, int[] parametres)
        {
            Retenir(f, p);
            PrebuildData d = new PrebuildData();
            d.protoId = (short)it.ID;
            d.modelIndex = (short)it.prefabDesc.modelIndex;
            d.pos = d.pos2 = pos;
            d.rot = d.rot2 = rot;
            d.itemRequired = 1;

            if (ruine > 0 && it.prefabDesc.geothermal)
            {
                d.InitParametersArray(1);
                d.parameters[0] = ruine;
                d.paramCount = 1;
            }
            else if (filons != null && filons.Count > 0)
            {
                // Vein collectors get their vein ids after 2048 leading slots. Three veins give
                // paramCount 2051 with the ids at indices 2048 to 2050; other miners would have
                // them at 0 to 2.
                int decalage = it.prefabDesc.isVeinCollector ? 2048 : 0;
                d.InitParametersArray(decalage + filons.Count);
                for (int k = 0; k < filons.Count; k++) d.parameters[decalage + k] = filons[k];
                d.paramCount = decalage + filons.Count;
            }
            else if (parametres != null && parametres.Length > 0)
            {
                d.InitParametersArray(parametres.Length);
                for (int k = 0; k < parametres.Length; k++) d.parameters[k] = parametres[k];
                d.paramCount = parametres.Length;
            }

            int id = f.AddPrebuildDataWithComponents(d);
            // Keeps the grid current during a batch, so the next Occupe call in the same Indexer
            // session sees this ghost and a larger RayonMax if needed.
            if (grille != null && grille.F == f && id > 0)
            {
                Ranger(grille.Fantomes, pos, id);
                grille.RayonMax = Mathf.Max(grille.RayonMax, RayonObjet(it.ID));
            }

            Fantome f2 = new Fantome();
            f2.Id = id;
            f2.Objet = it.ID;
            f2.Pos = pos;
            fantomes.Add(f2);
            // While a grid session is open, FinIndex does the single write instead of one write
            // per ghost.
            if (grille == null) Ecrire();
            return id;
        }

        /// <summary>
        /// Queues settings for a station not yet built; ReglerStations matches it to a built
        /// station within 1 unit of pos.
        /// </summary>
        internal static void Regler(Vector3 pos, int[] objets, int portSortie, string nom)
        {
            Reglage r = new Reglage();
            r.Pos = pos;
            r.Objets = objets;
            r.PortSortie = portSortie;
            r.Nom = nom ?? "";
            reglages.Add(r);
            Ecrire();
        }

        internal static void ReglerStation(Vector3 pos, int[][] logique, int[][] sorties, string nom)
        {
            Reglage r = new Reglage();
            r.Pos = pos;
            // Every logique row must have at least one value, since its first value becomes the
            // slot item; a null logique throws here.
            r.Objets = logique.Select(x => x[0]).ToArray();
            r.Logique = logique;
            r.Sorties = sorties;
            r.Nom = nom ?? "";
            reglages.Add(r);
            Ecrire();
        }

        private static string Code(int[][] l)
        {
            if (l == null) return "";
            // Rows are joined by ';' and values by ':', so {{1,2},{3}} becomes "1:2;3"; null gives
            // "" and Decode turns that back into null.
            return string.Join(";", l.Select(x => string.Join(":", x.Select(v => v.ToString()).ToArray())).ToArray());
        }

        private static int[][] Decode(string s)
        {
            if (string.IsNullOrEmpty(s)) return null;
            // Values that fail to parse become 0 instead of failing the whole setting.
            return s.Split(';').Select(x => x.Split(':').Select(v => { int k; int.TryParse(v, out k); return k; }).ToArray()).ToArray();
        }

        internal static bool Attente(out string ou)
        {
            ou = partie + ", planète " + astre;
            return EnAttente();
        }

        internal static string PartieAttente { get { return partie; } }

        internal static int AstreAttente { get { return astre; } }

        internal static string PartieActuelle() { return Partie(); }

        private static string Fichier()
        {
            // Pending state sits in "Jarvis DSP/Chantier.txt" under the roaming application data
            // folder, outside the save game.
            return Path.Combine(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Jarvis DSP"), "Chantier.txt");
        }

        private static string N(double v) { return JarvisApi.Nombre(v); }

        private static string NomObjet(int id) { return JarvisApi.NomObjet(id); }

        private static string Partie()
        {
            // This string is the key that ties the file to a save; Suivre ignores a file written
            // under another name.
            return string.IsNullOrEmpty(GameMain.gameName) ? "sans nom" : GameMain.gameName;
        }

        private static bool EnAttente() { return mecha >= 0 || fantomes.Count > 0; }

        /// <summary>
        /// Handles a place-ghost request and returns a reply; refusals start with "REFUS". A miner
        /// is placed either by gisement and rang, taken from Placements, or by lat and lon, with
        /// veins found through Portee. Any other building needs lat and lon. The last step is an
        /// overlap check through Occupe.
        /// </summary>
        internal static string Poser(Dictionary<string, string> a)
        {
            if (!JarvisApi.EnPartie()) return "Aucune partie en cours.";
            PlanetData p = GameMain.localPlanet;
            if (p == null || p.factory == null || GameMain.mainPlayer == null)
                return "REFUS : Icarus doit être posé sur une planète exploitée (les fantômes ne se posent que là où il est).";

            if (EnAttente())
            {
                // Only one job can be pending per game and planet, because Rendre and Annuler act
                // only on the planet stored in astre.
                if (partie != Partie() || astre != p.id)
                    return "REFUS : une attente est en cours ailleurs (" + partie + ", planète " + astre + "). /fantomes?annuler=1 d'abord.";
            }

            ItemProto it = Objet(Arg(a, "objet"));
            if (it == null) return "REFUS : objet inconnu « " + Arg(a, "objet") + " » (nom ou numéro d'un bâtiment).";
            PrefabDesc pd = it.prefabDesc;
            if (!it.IsEntity || pd == null || !pd.hasBuildCollider)
                return "REFUS : « " + it.name + " » ne se pose pas comme un bâtiment.";
            if (pd.isBelt || pd.isInserter)
                return "REFUS : tapis et trieurs pas encore pris en charge (ils se relient à d'autres bâtiments).";

            PlanetFactory f = p.factory;
            bool foreuse = pd.veinMiner || pd.isVeinCollector;
            float r = Rayon(pd);

            Vector3 pos;
            float angle;
            List<int> filons = new List<int>();
            int groupe;
            if (int.TryParse(Arg(a, "gisement"), out groupe))
            {
                if (!foreuse) return "REFUS : gisement= ne sert qu'aux foreuses.";
                int rang;
                // rang defaults to 1; since Placements returns at most two entries, only 1 or 2
                // can succeed.
                if (!int.TryParse(Arg(a, "rang"), out rang)) rang = 1;
                List<Placement> lp = Placements(f, pd, groupe);
                if (rang < 1 || rang > lp.Count)
                    return "REFUS : pas de placement n°" + rang + " pour le gisement " + groupe + " (voir /foreuse?gisement=" + groupe + ").";
                pos = lp[rang - 1].Pos;
                angle = lp[rang - 1].Angle;
                filons = lp[rang - 1].Filons;
            }
            else
            {
                float lat, lon;
                if (!Nombre(Arg(a, "lat"), out lat) || !Nombre(Arg(a, "lon"), out lon))
                    return "REFUS : il faut lat et lon en degrés (nord et est positifs), par exemple lat=-61.1&lon=-51.45 ; ou, pour une foreuse, gisement=n&rang=1 (voir /foreuse).";
                if (!Nombre(Arg(a, "angle"), out angle)) angle = 0;
                // Snapped to the planet's build grid so the ghost sits where the game would put
                // it.
                pos = p.aux.Snap(Maths.GetPosByLatitudeAndLongitude(lat, lon, p.realRadius), true);
                if (foreuse)
                {
                    // Type -1 lets Portee keep the most common ore among the reachable veins.
                    filons = Portee(f, pd, pos, angle, -1);
                    if (filons.Count == 0)
                    {
                        // Looks for the nearest live vein only to make the refusal message more
                        // useful; a buried vein is pointed out.
                        float plus = float.MaxValue;
                        int pres = 0;
                        for (int i = 1; i < f.veinCursor; i++)
                            if (f.veinPool[i].id == i)
                            {
                                float d = (f.veinPool[i].pos - pos).magnitude;
                                if (d < plus) { plus = d; pres = i; }
                            }
                        return "REFUS : aucun filon à portée de cette foreuse à " + Position(pos) + " (angle " + N(angle) + "°). Filon le plus proche n°" + pres + " à " + N(plus) + " m" + (Planete.Enterre(f, pres) ? " (enterré sous les fondations)" : "") + ". Mieux : /foreuse?gisement=n.";
                    }
                }
            }

            Quaternion rot = Maths.SphericalRotation(pos, angle);

            // A miner skips the vein test inside Occupe, since it has to sit over veins.
            string prise = Occupe(f, pos, r, foreuse);
            if (prise != null)
                return "REFUS : place prise à " + Position(pos) + " (" + prise + ").";

            int id = Ajouter(f, p, it, pos, rot, filons, 0);
            return "FANTÔME posé : " + it.name + " n°" + id + " en " + Position(pos)
                + ", à " + N((pos - GameMain.mainPlayer.position).magnitude) + " m d'Icarus"
                + (filons.Count > 0 ? ", " + filons.Count + " filons à portée" : "")
                + ". Drones retenus jusqu'au « oui » du joueur. En stock dans le mécha : "
                + GameMain.mainPlayer.package.GetItemCount(it.ID) + ".";
        }

        // Les filons à portée : MinerComponent.IsTargetVeinInRange est le test du jeu.
        // type permet d'imposer un gisement d'un seul minerai.
        private static List<int> Portee(PlanetFactory f, PrefabDesc d, Vector3 pos, float angle, int type)
        {
            // Scans every vein of the factory by passing no candidate list.
            return Portee(f, d, pos, angle, type, null);
        }

        private static List<int> Portee(PlanetFactory f, PrefabDesc d, Vector3 pos, float angle, int type, List<int> proches)
        {
            Pose po = new Pose(pos, Maths.SphericalRotation(pos, angle));
            List<int> s = new List<int>();
            // The candidate list, if given, replaces the full 1..veinCursor-1 range. The
            // sqrMagnitude < 900 test keeps only veins within 30 units before the game's own range
            // test runs.
            foreach (int i in proches ?? Enumerable.Range(1, Math.Max(0, f.veinCursor - 1)))
                if (f.veinPool[i].id == i && f.veinPool[i].amount > 0 && !Planete.Enterre(f, i)
                    && (f.veinPool[i].pos - pos).sqrMagnitude < 900
                    && MinerComponent.IsTargetVeinInRange(f.veinPool[i].pos, po, d))
                    s.Add(i);
            if (s.Count == 0) return s;
            // With veins of types A, A and B in range, A wins and only the two A veins are
            // returned; when counts tie, the group met first is kept.
            if (type < 0)
                type = (int)s.GroupBy(i => f.veinPool[i].type).OrderByDescending(g => g.Count()).First().Key;
            return s.Where(i => (int)f.veinPool[i].type == type).ToList();
        }

        /// <summary>
        /// Returns at most two placements for a vein group, counting only veins that are live, not
        /// empty, not already mined and not buried. The first placement covers the most of them;
        /// the second covers what the first leaves, either by turning the same miner or by moving
        /// it.
        /// </summary>
        internal static List<Placement> Placements(PlanetFactory f, PrefabDesc d, int groupe)
        {
            List<int> pris = new List<int>();
            for (int i = 1; i < f.veinCursor; i++)
                if (f.veinPool[i].id == i && f.veinPool[i].groupIndex == groupe && f.veinPool[i].amount > 0 && f.veinPool[i].minerCount == 0 && !Planete.Enterre(f, i))
                    pris.Add(i);
            List<Placement> r = new List<Placement>();
            if (pris.Count == 0) return r;
            PlanetData p = f.planet;
            // The ore type is taken from the first vein, so all candidates are scored against that
            // single type.
            int type = (int)f.veinPool[pris[0]].type;

            Vector3 centre = Vector3.zero;
            foreach (int i in pris) centre += f.veinPool[i].pos;
            centre /= pris.Count;
            // Distance from the centroid to the farthest vein, used to size the search disk.
            float adj = pris.Max(i => (f.veinPool[i].pos - centre).magnitude);

            Vector3 n = centre.normalized;
            // Builds two tangent axes at the centroid; right replaces up near the poles, where up
            // would be almost parallel to the normal.
            Vector3 t1 = Vector3.Cross(n, Mathf.Abs(n.y) < 0.9f ? Vector3.up : Vector3.right).normalized;
            Vector3 t2 = Vector3.Cross(n, t1);
            List<Vector3> points = new List<Vector3>();
            HashSet<string> vus = new HashSet<string>();
            // Samples every 1.5 units over a square clipped to a disk. With adj 6, demil is 10 and
            // each axis takes 14 values from -10 to 9.5.
            float demil = adj + 4f;
            for (float x = -demil; x <= demil; x += 1.5f)
                for (float y = -demil; y <= demil; y += 1.5f)
                {
                    if (x * x + y * y > demil * demil) continue;
                    Vector3 q = p.aux.Snap((centre + t1 * x + t2 * y).normalized * p.realRadius, true);
                    // Several samples can snap to the same grid point, so points are kept once
                    // each, keyed by coordinates rounded to one decimal.
                    if (vus.Add(q.x.ToString("0.0") + q.y.ToString("0.0") + q.z.ToString("0.0")))
                        points.Add(q);
                }

            // Veins within demil + 30 of the centroid, gathered once so the 24 rotations of every
            // point do not each scan the whole vein pool.
            List<int> near = new List<int>();
            for (int i = 1; i < f.veinCursor; i++)
                if (f.veinPool[i].id == i && (f.veinPool[i].pos - centre).magnitude < demil + 30)
                    near.Add(i);

            List<Placement> s = new List<Placement>();
            // Tries 24 rotations, 15° apart, at each snapped point and keeps those that reach at
            // least one vein of the chosen type.
            foreach (Vector3 ps in points)
                for (float a = 0; a < 360; a += 15)
                {
                    List<int> atteints = Portee(f, d, ps, a, type, near);
                    if (atteints.Count == 0) continue;
                    Placement pl = new Placement(); pl.Pos = ps; pl.Angle = a; pl.Filons = atteints;
                    s.Add(pl);
                }
            float rayon = Rayon(d);
            HashSet<int> pris2 = new HashSet<int>(pris);
            // Counts only candidate veins not yet covered; pris2 shrinks after the first pick, so
            // the second pick is scored on what is left.
            Func<Placement, int> touche = x => x.Filons.Count(i => pris2.Contains(i));
            // Most veins first, then closest to the centroid, taking the first spot that nothing
            // occupies.
            Placement un = s.OrderByDescending(touche).ThenBy(x => (x.Pos - centre).sqrMagnitude)
                .FirstOrDefault(x => Occupe(f, x.Pos, rayon, true) == null);
            if (un == null) return r;
            r.Add(un);
            pris2.ExceptWith(un.Filons);
            if (pris2.Count == 0) return r;
            // utile is the same spot turned to another rotation. proche is a free spot at least
            // two radii away. utile wins ties: if both reach 3 remaining veins, the miner is
            // turned in place.
            Placement utile = s.Where(x => (x.Pos - un.Pos).sqrMagnitude < 0.01f).OrderByDescending(touche).FirstOrDefault();
            Placement proche = s.OrderByDescending(touche).ThenBy(x => (x.Pos - centre).sqrMagnitude)
                .FirstOrDefault(x => (x.Pos - un.Pos).magnitude >= 2 * rayon && Occupe(f, x.Pos, rayon, true) == null);
            Placement suite = utile != null && touche(utile) > 0 && (proche == null || touche(utile) >= touche(proche)) ? utile : proche;
            if (suite != null && touche(suite) > 0) r.Add(suite);
            return r;
        }

        internal static string Foreuse(Dictionary<string, string> a)
        {
            if (!JarvisApi.EnPartie()) return "Aucune partie en cours.";
            PlanetData p = GameMain.localPlanet;
            if (p == null || p.factory == null) return "Icarus n'est pas sur une planète exploitée.";
            int groupe;
            if (!int.TryParse(Arg(a, "gisement"), out groupe)) return "Il faut gisement=n (numéros dans /planete).";
            // An empty objet falls back to a fixed default item id.
            ItemProto it = Objet(Arg(a, "objet") == "" ? "2316" : Arg(a, "objet"));
            if (it == null || it.prefabDesc == null || (!it.prefabDesc.veinMiner && !it.prefabDesc.isVeinCollector))
                return "Ce n'est pas une foreuse.";
            PlanetFactory f = p.factory;
            int ouverts = 0, enterres = 0;
            for (int i = 1; i < f.veinCursor; i++)
                if (f.veinPool[i].id == i && f.veinPool[i].groupIndex == groupe && f.veinPool[i].amount > 0)
                    if (Planete.Enterre(f, i)) enterres++; else ouverts++;
            if (ouverts == 0) return enterres > 0 ? "Gisement n°" + groupe + " enterré sous les fondations : aucune foreuse ne peut le prendre." : "Pas de gisement n°" + groupe + " ici, ou il est vide.";
            DateTime t0 = DateTime.Now;
            List<Placement> pls = Placements(f, it.prefabDesc, groupe);
            if (pls.Count == 0) return "Aucune place libre pour " + it.name + " sur le gisement " + groupe + ".";
            StringBuilder s = new StringBuilder("FOREUSE " + it.name + " sur le gisement n°" + groupe
                + " (" + ouverts + " filons" + (enterres > 0 ? ", plus " + enterres + " enterrés, laissés" : "") + "), calcul " + (int)(DateTime.Now - t0).TotalMilliseconds + " ms\n");
            for (int i = 0; i < pls.Count; i++)
            {
                Placement pl = pls[i];
                // A second placement at the first one's position means turning the same miner, so
                // the wording changes.
                bool jumelle = i == 1 && (pl.Pos - pls[0].Pos).sqrMagnitude < 0.01f;
                s.Append(i == 0 ? "1. Poser" : jumelle ? "2. Ensuite, quand elle est vide : même place, la tourner" : "2. Ensuite, pour le reste : la déplacer");
                s.Append(" à " + Position(pl.Pos) + ", angle " + N(pl.Angle) + "° : "
                    + pl.Filons.Count(k => f.veinPool[k].groupIndex == groupe) + "/" + ouverts + " filons du gisement");
                int voisins = pl.Filons.Count(k => f.veinPool[k].groupIndex != groupe);
                if (voisins > 0) s.Append(" (+ " + voisins + " d'un gisement voisin)");
                s.Append(" -> /fantome?objet=" + it.ID + "&gisement=" + groupe + "&rang=" + (i + 1) + "\n");
            }
            // Only one placement that reaches every open vein of the group means no second step is
            // needed.
            if (pls.Count == 1 && pls[0].Filons.Count(k => f.veinPool[k].groupIndex == groupe) == ouverts)
                s.Append("Tout le gisement d'un coup.\n");
            return s.ToString();
        }

        // Le plus grand bord d'une boîte de collision du jeu depuis son centre.
        internal static float Rayon(PrefabDesc d)
        {
            // Starts at 0.5 and takes the farthest x or z edge over all colliders; a collider at
            // pos.x 1 with ext.x 2 gives 3. Height is ignored.
            float r = 0.5f;
            foreach (ColliderData c in d.buildColliders != null && d.buildColliders.Length > 0 ? d.buildColliders : new ColliderData[] { d.buildCollider })
                r = Mathf.Max(r, Mathf.Max(Mathf.Abs(c.pos.x) + c.ext.x, Mathf.Abs(c.pos.z) + c.ext.z));
            return r;
        }

        private static long Cle(int x, int y, int z)
        {
            // Each cell index is offset by 100 and packed into fields shifted by 32, 16 and 0.
            // Cell (-1, 2, 0) becomes 99<<32 | 102<<16 | 100.
            return (long)(x + MaxDistorteurs) << 32 | (long)(y + MaxDistorteurs) << 16 | (long)(z + MaxDistorteurs);
        }

        private static long Cle(Vector3 v)
        {
            return Cle(Mathf.FloorToInt(v.x / CaseGrille), Mathf.FloorToInt(v.y / CaseGrille), Mathf.FloorToInt(v.z / CaseGrille));
        }

        private static void Ranger(Dictionary<long, List<int>> d, Vector3 v, int id)
        {
            List<int> l;
            long k = Cle(v);
            if (!d.TryGetValue(k, out l)) { d[k] = l = new List<int>(); }
            l.Add(id);
        }

        /// <summary>
        /// Snapshots live buildings, ghosts and veins into a new grid, assigned only at the end so
        /// a throw leaves the old state. Objects added later by other code are not seen; ghosts
        /// added through Ajouter are. Each Indexer call should be paired with FinIndex.
        /// </summary>
        internal static void Indexer(PlanetFactory f)
        {
            Grille g = new Grille { F = f };
            for (int i = 1; i < f.entityCursor; i++)
            {
                if (f.entityPool[i].id != i) continue;
                Ranger(g.Batiments, f.entityPool[i].pos, i);
                g.RayonMax = Mathf.Max(g.RayonMax, RayonObjet(f.entityPool[i].protoId));
            }
            for (int i = 1; i < f.prebuildCursor; i++)
            {
                if (f.prebuildPool[i].id != i) continue;
                Ranger(g.Fantomes, f.prebuildPool[i].pos, i);
                g.RayonMax = Mathf.Max(g.RayonMax, RayonObjet(f.prebuildPool[i].protoId));
            }
            for (int i = 1; i < f.veinCursor; i++)
            {
                if (f.veinPool[i].id != i) continue;
                Ranger(g.Filons, f.veinPool[i].pos, i);
            }
            grille = g;
        }

        internal static void FinIndex()
        {
            // Writes only if a grid was open, since Ajouter skipped its writes during the session.
            bool avait = grille != null;
            grille = null;
            if (avait) Ecrire();
        }

        internal static bool TourProche(PlanetFactory f, Vector3 q, float e, int[] tours)
        {
            // Returns true as soon as any building or ghost whose proto id is in tours lies
            // strictly within e of q; distances are compared squared.
            float p2 = e * e;
            if (grille != null && grille.F == f)
            {
                foreach (int i in Autour(grille.Batiments, q, e))
                {
                    if (f.entityPool[i].id != i) continue;
                    if (Array.IndexOf(tours, f.entityPool[i].protoId) < 0) continue;
                    Vector3 d = f.entityPool[i].pos - q;
                    if (d.sqrMagnitude < p2) return true;
                }
                foreach (int i in Autour(grille.Fantomes, q, e))
                {
                    if (f.prebuildPool[i].id != i) continue;
                    if (Array.IndexOf(tours, f.prebuildPool[i].protoId) < 0) continue;
                    Vector3 d = f.prebuildPool[i].pos - q;
                    if (d.sqrMagnitude < p2) return true;
                }
                return false;
            }
            for (int i = 1; i < f.entityCursor; i++)
            {
                if (f.entityPool[i].id != i) continue;
                if (Array.IndexOf(tours, f.entityPool[i].protoId) < 0) continue;
                Vector3 d = f.entityPool[i].pos - q;
                if (d.sqrMagnitude < p2) return true;
            }
            for (int i = 1; i < f.prebuildCursor; i++)
            {
                if (f.prebuildPool[i].id != i) continue;
                if (Array.IndexOf(tours, f.prebuildPool[i].protoId) < 0) continue;
                Vector3 d = f.prebuildPool[i].pos - q;
                if (d.sqrMagnitude < p2) return true;
            }
            return false;
        }

        // Ce qui occupe deja l'endroit : batiment, fantome ou filon.
        internal static string Occupe(PlanetFactory f, Vector3 pos, float r, bool foreuse)
        {
            // The grid path searches within r + RayonMax + 1 of pos. Each hit passes two tests:
            // the centres are closer than r + that object's reach - 0.2, and then the rotated box
            // test in Touche. The first hit is reported as text.
            if (grille != null && grille.F == f)
            {
                float port = r + grille.RayonMax + 1f;
                foreach (int i in Autour(grille.Batiments, pos, port))
                {
                    EntityData d = f.entityPool[i];
                    if (d.id != i) continue;
                    if ((d.pos - pos).magnitude >= r + RayonObjet(d.protoId) - 0.2f) continue;
                    if (!Touche(d.pos, d.rot, d.protoId, pos, r)) continue;
                    return NomObjet(d.protoId) + " à " + N((d.pos - pos).magnitude) + " m";
                }
                foreach (int i in Autour(grille.Fantomes, pos, port))
                {
                    PrebuildData d = f.prebuildPool[i];
                    if (d.id != i) continue;
                    if ((d.pos - pos).magnitude >= r + RayonObjet(d.protoId) - 0.2f) continue;
                    if (!Touche(d.pos, d.rot, d.protoId, pos, r)) continue;
                    return "fantôme de " + NomObjet(d.protoId) + " à " + N((d.pos - pos).magnitude) + " m";
                }
                if (!foreuse)
                {
                    // Vein test for non-miners only: a vein closer than r + 0.3 to the centre
                    // blocks the spot.
                    foreach (int i in Autour(grille.Filons, pos, r + 1f))
                    {
                        if (f.veinPool[i].id != i) continue;
                        if ((f.veinPool[i].pos - pos).magnitude >= r + 0.3f) continue;
                        return "filon de " + NomObjet(f.veinPool[i].productId);
                    }
                }
                return null;
            }
            for (int i = 1; i < f.entityCursor; i++)
            {
                EntityData d = f.entityPool[i];
                if (d.id != i) continue;
                // Without a grid, every pool is scanned, and anything more than 40 units beyond r
                // is dropped before the finer tests.
                if ((d.pos - pos).sqrMagnitude > (r + 40f) * (r + 40f)) continue;
                if ((d.pos - pos).magnitude >= r + RayonObjet(d.protoId) - 0.2f) continue;
                if (!Touche(d.pos, d.rot, d.protoId, pos, r)) continue;
                return NomObjet(d.protoId) + " à " + N((d.pos - pos).magnitude) + " m";
            }
            for (int i = 1; i < f.prebuildCursor; i++)
            {
                PrebuildData d = f.prebuildPool[i];
                if (d.id != i) continue;
                if ((d.pos - pos).sqrMagnitude > (r + 40f) * (r + 40f)) continue;
                if ((d.pos - pos).magnitude >= r + RayonObjet(d.protoId) - 0.2f) continue;
                if (!Touche(d.pos, d.rot, d.protoId, pos, r)) continue;
                return "fantôme de " + NomObjet(d.protoId) + " à " + N((d.pos - pos).magnitude) + " m";
            }
            if (!foreuse)
            {
                for (int i = 1; i < f.veinCursor; i++)
                {
                    if (f.veinPool[i].id == i && (f.veinPool[i].pos - pos).magnitude < r + 0.3f)
                        return "filon de " + NomObjet(f.veinPool[i].productId);
                }
            }
            return null;
        }

        private static bool Touche(Vector3 sa, Quaternion rot, int protoId, Vector3 q, float r)
        {
            // An unknown proto or one without a collider counts as touching, so such objects
            // always block.
            ItemProto pd = LDB.items.Select(protoId);
            if (pd == null || pd.prefabDesc == null || !pd.prefabDesc.hasBuildCollider) return true;
            PrefabDesc d = pd.prefabDesc;
            foreach (ColliderData c in d.buildColliders != null && d.buildColliders.Length > 0 ? d.buildColliders : new ColliderData[] { d.buildCollider })
            {
                // Moves q into the other building's local frame, relative to each collider's
                // centre. Each box is grown by r - 0.1 on x and z; with ext.x 2 and r 1, overlap
                // needs |dans.x| < 2.9.
                Vector3 dans = Quaternion.Inverse(rot) * (q - sa) - c.pos;
                if (Mathf.Abs(dans.x) >= c.ext.x + r - 0.1f || Mathf.Abs(dans.z) >= c.ext.z + r - 0.1f) continue;
                return true;
            }
            return false;
        }

        private static float RayonObjet(int protoId)
        {
            ItemProto it = LDB.items.Select(protoId);
            if (it != null && it.prefabDesc != null && it.prefabDesc.hasBuildCollider) return Rayon(it.prefabDesc);
            // Objects without build colliders count as reaching 1 unit.
            return 1f;
        }

        /// <summary>
        /// A number is looked up as an item id. Text is matched without case against entity items,
        /// first by exact name, otherwise by the first name that contains it; blank text gives
        /// null.
        /// </summary>
        internal static ItemProto Objet(string s)
        {
            int id;
            if (int.TryParse(s, out id)) return LDB.items.Select(id);
            string nom = s.Trim().ToLowerInvariant();
            if (nom == "") return null;
            ItemProto approche = null;
            foreach (ItemProto it in LDB.items.dataArray)
            {
                if (it == null || !it.IsEntity || it.name == null) continue;
                string n = it.name.ToLowerInvariant();
                if (n == nom) return it;
                if (approche == null && n.Contains(nom)) approche = it;
            }
            return approche;
        }

        private static void Retenir(PlanetFactory f, PlanetData p)
        {
            // Only the first ghost of a job records the flags, so later ghosts cannot overwrite
            // the original state with the already-disabled one.
            if (mecha >= 0) return;
            partie = Partie();
            astre = p.id;
            ConstructionModuleComponent cm = GameMain.mainPlayer.mecha.constructionModule;
            mecha = cm.droneConstructEnabled ? 1 : 0;
            cm.droneConstructEnabled = false;
            bases.Clear();
            // Each battle base on the planet gets its flag recorded in bases and then switched
            // off, so Rendre can restore each one separately.
            if (f.defenseSystem != null && f.defenseSystem.battleBases != null)
            {
                for (int i = 1; i < f.defenseSystem.battleBases.cursor; i++)
                {
                    BattleBaseComponent b = f.defenseSystem.battleBases.buffer[i];
                    if (b != null && b.id == i && b.constructionModule != null)
                    {
                        bases[i] = b.constructionModule.droneConstructEnabled;
                        b.constructionModule.droneConstructEnabled = false;
                    }
                }
            }
            Ecrire();
        }

        private static void Rendre()
        {
            // Restores the mecha flag to its value from before the job; with mecha at -1 nothing
            // is changed.
            if (mecha >= 0 && GameMain.mainPlayer != null)
                GameMain.mainPlayer.mecha.constructionModule.droneConstructEnabled = mecha == 1;
            PlanetFactory f = Usine();
            if (f != null && f.defenseSystem != null && f.defenseSystem.battleBases != null)
            {
                foreach (KeyValuePair<int, bool> b in bases)
                {
                    // Base slots that were freed or reused since Retenir are skipped by the cursor
                    // and id checks.
                    if (b.Key >= f.defenseSystem.battleBases.cursor) continue;
                    BattleBaseComponent c = f.defenseSystem.battleBases.buffer[b.Key];
                    if (c != null && c.id == b.Key && c.constructionModule != null)
                        c.constructionModule.droneConstructEnabled = b.Value;
                }
            }
            mecha = -1;
            bases.Clear();
        }

        private static void SuivreFin()
        {
            // Runs every 60th frame, and only once all validated ghosts have left the prebuild
            // pool, which means they were built or removed.
            if (enConstruction.Count == 0 || Time.frameCount % 60 != 0) return;
            PlanetData p = GameMain.galaxy == null ? null : GameMain.galaxy.PlanetById(astreConstruction);
            PlanetFactory f = p == null ? null : p.factory;
            if (f == null) return;
            if (enConstruction.Any(x => Present(f, x))) return;
            List<Fantome> finis = enConstruction;
            enConstruction = new List<Fantome>();
            PowerSystem ps = f.powerSystem;
            List<string> sansCourant = new List<string>();
            // A finished building is one matching a handed-over ghost's item within 1 unit; those
            // with a power consumer on no network are collected by name.
            for (int i = 1; i < f.entityCursor; i++)
            {
                EntityData e = f.entityPool[i];
                if (e.id == i && e.powerConId > 0 && ps != null && e.powerConId < ps.consumerCursor
                    && ps.consumerPool[e.powerConId].networkId <= 0
                    && finis.Any(x => x.Objet == e.protoId && (x.Pos - e.pos).sqrMagnitude < 1f))
                    sansCourant.Add(NomDe(f, e));
            }
            if (sansCourant.Count == 0)
            {
                // One announcement when every finished building is powered; otherwise another
                // lists up to three names, adds "…" for more, and passes the count.
                Annonces.Ajouter(178, "", "");
                return;
            }
            Annonces.Ajouter(179, string.Join(", ", sansCourant.Take(3).ToArray()) + (sansCourant.Count > 3 ? "…" : ""), "nombre=" + sansCourant.Count);
        }

        private static string NomDe(PlanetFactory f, EntityData e)
        {
            // A miner is named after its first vein's type and group; anything else by its item
            // name.
            if (e.minerId > 0 && e.minerId < f.factorySystem.minerCursor)
            {
                int[] v = f.factorySystem.minerPool[e.minerId].veins;
                if (v != null && v.Length > 0 && v[0] > 0 && v[0] < f.veinCursor)
                {
                    VeinData filon = f.veinPool[v[0]];
                    return Planete.NomFilon(filon.type) + " " + filon.groupIndex;
                }
            }
            return NomObjet(e.protoId);
        }

        internal static PlanetFactory Usine()
        {
            // Resolves the factory of the pending planet, not the local one.
            PlanetData p = GameMain.galaxy == null ? null : GameMain.galaxy.PlanetById(astre);
            return p != null ? p.factory : null;
        }

        private static bool Present(PlanetFactory f, Fantome x)
        {
            // True only if the slot still holds a ghost with the same item within 0.1 units of the
            // recorded position.
            if (f == null || x.Id <= 0 || x.Id >= f.prebuildCursor) return false;
            PrebuildData d = f.prebuildPool[x.Id];
            return d.id == x.Id && d.protoId == x.Objet && (d.pos - x.Pos).sqrMagnitude < 0.01f;
        }

        /// <summary>
        /// Gathers ruin ids from validated geothermal ghosts and from existing geothermal
        /// generators, then removes each enemy ground base whose ruinId is among them and returns
        /// how many were removed.
        /// </summary>
        private static int RelacherBases(PlanetFactory f, List<Fantome> valides)
        {
            if (f == null || f.enemySystem == null) return 0;
            HashSet<int> ruines = new HashSet<int>();
            foreach (Fantome x in valides)
            {
                PrebuildData d = f.prebuildPool[x.Id];
                ItemProto it = LDB.items.Select(d.protoId);
                if (it != null && it.prefabDesc.geothermal && d.parameters != null && d.paramCount > 0 && d.parameters[0] > 0)
                    ruines.Add(d.parameters[0]);
            }
            PowerSystem ps = f.powerSystem;
            if (ps != null)
            {
                for (int i = 1; i < ps.genCursor; i++)
                    if (ps.genPool[i].id == i && ps.genPool[i].geothermal && ps.genPool[i].baseRuinId > 0)
                        ruines.Add(ps.genPool[i].baseRuinId);
            }
            if (ruines.Count == 0) return 0;
            int n = 0;
            EnemyDFGroundSystem es = f.enemySystem;
            for (int i = 1; i < es.bases.cursor; i++)
            {
                DFGBaseComponent b = es.bases.buffer[i];
                if (b != null && b.id == i && b.ruinId > 0 && ruines.Contains(b.ruinId))
                {
                    es.RemoveBase(b.id, false);
                    if (GameMain.gameScenario != null) GameMain.gameScenario.NotifyOnRemovePit();
                    n++;
                }
            }
            return n;
        }

        internal static string Fantomes(Dictionary<string, string> a)
        {
            if (!JarvisApi.EnPartie()) return "Aucune partie en cours.";
            // On validation, the ghosts still present are handed to SuivreFin before fantomes is
            // cleared, bases tied to their ruins are removed, and drones are restored; the file is
            // then rewritten so it keeps only station settings.
            if (Arg(a, "valider") == "1")
            {
                if (!EnAttente()) return "Rien en attente.";
                int n = fantomes.Count(x => Present(Usine(), x));
                enConstruction = fantomes.Where(x => Present(Usine(), x)).ToList();
                astreConstruction = astre;
                RelacherBases(Usine(), enConstruction);
                Rendre();
                fantomes.Clear();
                Ecrire();
                // Optional immediate build: each ghost takes one item from the player's inventory
                // and is finished at once; ghosts without an item stay for the drones.
                if (Arg(a, "immediat") == "1")
                {
                    PlanetFactory f = Usine();
                    Player joueur = GameMain.mainPlayer;
                    int batis = 0, laisses = 0;
                    foreach (Fantome g in enConstruction)
                    {
                        if (!Present(f, g)) continue;
                        int inc;
                        if (joueur.package.TakeItem(g.Objet, 1, out inc) < 1) laisses++;
                        else
                        {
                            f.BuildFinally(joueur, g.Id, true, true);
                            batis++;
                        }
                    }
                    return "VALIDÉ ET BÂTI TOUT DE SUITE (essai) : " + batis + " bâtiment(s)" + (laisses > 0 ? ", " + laisses + " laissé(s) aux drones (objet manquant)" : "") + ".";
                }
                return "VALIDÉ : drones rendus, " + n + " fantôme(s) à construire.";
            }
            if (Arg(a, "annuler") == "1") return Annuler("ANNULÉ");
            if (Arg(a, "tous") == "1") return TousLesFantomes();
            PlanetFactory usine = Usine();
            StringBuilder s = new StringBuilder("FANTÔMES DU CHANTIER");
            // Listing mode: ghosts no longer in the pool are marked as gone instead of being
            // dropped.
            if (!EnAttente()) return s.Append(" : aucun, drones libres.").ToString();
            s.Append(" (" + partie + ", planète " + astre + ") : drones " + (mecha >= 0 ? "retenus" : "libres") + "\n");
            foreach (Fantome x in fantomes)
                s.Append("- ").Append(NomObjet(x.Objet)).Append(" n°").Append(x.Id).Append(" en ").Append(Position(x.Pos))
                    .Append(Present(usine, x) ? "" : " : plus là (construit ou retiré)").Append('\n');
            return s.Append("Le joueur dit « oui » : /fantomes?valider=1 ; « non » : /fantomes?annuler=1.").ToString();
        }

        /// <summary>
        /// Lists every prebuild on the local planet, not only this job's. Belts are counted but not
        /// listed. Distances between ghost stations are given pairwise, and so are distances
        /// between built stations within 150 units of the player, vein collectors excluded.
        /// </summary>
        private static string TousLesFantomes()
        {
            PlanetData p = GameMain.localPlanet;
            PlanetFactory f = p == null ? null : p.factory;
            if (f == null) return "Pas sur une planète.";
            StringBuilder s = new StringBuilder("TOUS LES FANTÔMES de " + p.displayName + " :\n");
            List<int> stations = new List<int>();
            Dictionary<int, int> totaux = new Dictionary<int, int>();
            for (int i = 1; i < f.prebuildCursor; i++)
            {
                PrebuildData d = f.prebuildPool[i];
                if (d.id != i) continue;
                bool chantier = fantomes.Any(x => x.Id == i);
                ItemProto it = LDB.items.Select(d.protoId);
                bool tapis = it != null && it.prefabDesc != null && it.prefabDesc.isBelt;
                int n;
                totaux.TryGetValue(d.protoId, out n);
                totaux[d.protoId] = n + 1;
                if (it != null && it.prefabDesc != null && it.prefabDesc.isStation && !it.prefabDesc.isVeinCollector)
                    stations.Add(i);
                if (!tapis)
                {
                    Vector3 avant = d.rot * Vector3.forward;
                    // Heading in degrees, measured around the local up axis from the direction a
                    // rotation of 0° would face.
                    float angle = Vector3.SignedAngle(Maths.SphericalRotation(d.pos, 0f) * Vector3.forward, avant, d.pos.normalized);
                    s.Append("- n°").Append(i).Append(' ').Append(NomObjet(d.protoId)).Append(chantier ? " (chantier)" : "")
                        .Append(" en ").Append(Position(d.pos)).Append(", angle ").Append(N(angle))
                        .Append("°, rayon ").Append(N(RayonObjet(d.protoId))).Append(" m\n");
                }
            }
            foreach (KeyValuePair<int, int> t in totaux)
                s.Append("  total ").Append(NomObjet(t.Key)).Append(" : ").Append(t.Value).Append('\n');
            for (int i = 0; i < stations.Count; i++)
                for (int j = i + 1; j < stations.Count; j++)
                {
                    Vector3 u = f.prebuildPool[stations[i]].pos;
                    Vector3 v = f.prebuildPool[stations[j]].pos;
                    s.Append("  stations n°").Append(stations[i]).Append(" et n°").Append(stations[j]).Append(" : ").Append(N((u - v).magnitude)).Append(" m entre les centres\n");
                }
            Vector3 icarus = GameMain.mainPlayer.position;
            List<Vector3> construites = new List<Vector3>();
            for (int i = 1; i < f.entityCursor; i++)
            {
                EntityData e = f.entityPool[i];
                if (e.id != i || e.stationId <= 0) continue;
                if ((e.pos - icarus).magnitude > 150f) continue;
                ItemProto it = LDB.items.Select(e.protoId);
                if (it == null || it.prefabDesc == null || it.prefabDesc.isVeinCollector) continue;
                construites.Add(e.pos);
                s.Append("- station construite (").Append(NomObjet(e.protoId)).Append(") en ").Append(Position(e.pos)).Append('\n');
            }
            for (int i = 0; i < construites.Count; i++)
                for (int j = i + 1; j < construites.Count; j++)
                    s.Append("  stations construites ").Append(i + 1).Append(" et ").Append(j + 1).Append(" : ").Append(N((construites[i] - construites[j]).magnitude)).Append(" m entre les centres\n");
            return s.ToString();
        }

        /// <summary>
        /// Counts this job's ghosts of one item that are still in the pool.
        /// </summary>
        internal static int Compter(int objet)
        {
            PlanetFactory f = Usine();
            if (f == null) return 0;
            return fantomes.Count(x => x.Objet == objet && Present(f, x));
        }

        internal static void Retirer(PlanetFactory f, int id)
        {
            // Ignores ids that are out of range or freed.
            if (id <= 0 || id >= f.prebuildCursor || f.prebuildPool[id].id != id) return;
            f.RemovePrebuildWithComponents(id);
            fantomes.RemoveAll(x => x.Id == id);
        }

        private static string Annuler(string titre)
        {
            // Removes every ghost of the job still present, drops all queued station settings,
            // restores drones and rewrites the file.
            if (!EnAttente()) return "Rien en attente.";
            PlanetFactory f = Usine();
            int n = 0;
            foreach (Fantome x in fantomes)
            {
                if (!Present(f, x)) continue;
                f.prebuildPool[x.Id].ruinId = 0;
                f.RemovePrebuildWithComponents(x.Id);
                n++;
            }
            fantomes.Clear();
            reglages.Clear();
            Rendre();
            Ecrire();
            return titre + " : " + n + " fantôme(s) du chantier retiré(s), drones rendus.";
        }

        private static void Ecrire()
        {
            try
            {
                string f = Fichier();
                // With nothing pending and no settings queued, the file is deleted, so its absence
                // means there is nothing to resume.
                if (!EnAttente() && reglages.Count == 0)
                {
                    if (File.Exists(f)) File.Delete(f);
                    return;
                }
                StringBuilder s = new StringBuilder();
                // The first line holds the game name, with '|' changed to '/' so the fields still
                // split, and the planet id; Suivre compares it under the same change.
                s.Append("partie|").Append(partie.Replace('|', '/')).Append('|').Append(astre).Append('\n');
                s.Append("mecha|").Append(mecha).Append('\n');
                foreach (KeyValuePair<int, bool> b in bases)
                    s.Append("base|").Append(b.Key).Append('|').Append(b.Value ? 1 : 0).Append('\n');
                // Positions use the "R" round-trip format and the invariant culture, so Suivre can
                // parse them exactly.
                foreach (Fantome x in fantomes)
                    s.Append("fantome|").Append(x.Id).Append('|').Append(x.Objet)
                        .Append('|').Append(x.Pos.x.ToString("R", Inv)).Append('|').Append(x.Pos.y.ToString("R", Inv)).Append('|').Append(x.Pos.z.ToString("R", Inv)).Append('\n');
                // Fields in order: x, y, z, comma-separated items, output port, stored flag, name
                // with '|' and newlines replaced, then Code of Logique and of Sorties.
                foreach (Reglage r in reglages)
                    s.Append("regler|").Append(r.Pos.x.ToString("R", Inv)).Append('|').Append(r.Pos.y.ToString("R", Inv)).Append('|').Append(r.Pos.z.ToString("R", Inv))
                        .Append('|').Append(string.Join(",", r.Objets.Select(o => o.ToString()).ToArray()))
                        .Append('|').Append(r.PortSortie).Append('|').Append(r.Stocke ? 1 : 0)
                        .Append('|').Append(r.Nom.Replace('|', '/').Replace('\n', ' '))
                        .Append('|').Append(Code(r.Logique)).Append('|').Append(Code(r.Sorties)).Append('\n');
                Directory.CreateDirectory(Path.GetDirectoryName(f));
                File.WriteAllText(f, s.ToString(), new UTF8Encoding(false));
            }
            catch (Exception e)
            {
                // A write failure is only logged; in-memory state stays as it is.
                Debug.LogWarning("Jarvis : chantier non écrit : " + e.Message);
            }
        }

        /// <summary>
        /// Each queued setting looks for a built station within 1 unit. Its storage is set once,
        /// marked by Stocke, and then its output ports are set. If a needed port has no belt yet,
        /// the setting stays queued and is tried again on a later pass. Returns a report, or null.
        /// </summary>
        private static string ReglerStations()
        {
            if (reglages.Count == 0 || DateTime.Now < prochainReglage) return null;
            prochainReglage = DateTime.Now.AddSeconds(1);
            PlanetFactory f = Usine();
            if (f == null || f.transport == null || GameMain.mainPlayer == null) return null;
            StringBuilder s = new StringBuilder();
            foreach (Reglage r in reglages.ToList())
            {
                for (int i = 1; i < f.entityCursor; i++)
                {
                    EntityData d = f.entityPool[i];
                    // sc being null leaves this setting queued for a later pass.
                    if (d.id != i || d.stationId <= 0 || (d.pos - r.Pos).sqrMagnitude > 1) continue;
                    StationComponent sc = f.transport.stationPool[d.stationId];
                    if (sc == null) break;
                    if (!r.Stocke)
                    {
                        ItemProto sit = LDB.items.Select(d.protoId);
                        // Capacity falls back to 5000 without a proto, plus the extra storage from
                        // researched technology for local or interstellar stations.
                        int max = sit != null && sit.prefabDesc != null ? sit.prefabDesc.stationMaxItemCount : 5000;
                        if (GameMain.history != null) max += sc.isStellar ? GameMain.history.remoteStationExtraStorage : GameMain.history.localStationExtraStorage;
                        for (int k = 0; k < r.Objets.Length && k < sc.storage.Length; k++)
                            if (r.Logique != null && k < r.Logique.Length && r.Logique[k].Length >= 3)
                            {
                                // A Logique row is applied as item, local logic, remote logic and
                                // an optional max; no max or 0 takes the station capacity, and
                                // remote logic counts only on interstellar stations. Without a row, a
                                // Distorteur slot supplies locally and demands remotely, and other
                                // items are demanded locally and supplied remotely if the station
                                // is interstellar.
                                int[] l = r.Logique[k];
                                f.transport.SetStationStorage(d.stationId, k, l[0], l.Length > 3 && l[3] > 0 ? l[3] : max, (ELogisticStorage)l[1], (ELogisticStorage)(sc.isStellar ? l[2] : 0), GameMain.mainPlayer);
                            }
                            else if (r.Objets[k] == Distorteur)
                                f.transport.SetStationStorage(d.stationId, k, Distorteur, LimiteDistorteurs(), ELogisticStorage.Supply, ELogisticStorage.Demand, GameMain.mainPlayer);
                            else
                                f.transport.SetStationStorage(d.stationId, k, r.Objets[k], max, ELogisticStorage.Demand, sc.isStellar ? ELogisticStorage.Supply : ELogisticStorage.None, GameMain.mainPlayer);
                        sc.droneAutoReplenish = true;
                        sc.shipAutoReplenish = true;
                        // Both fleets are set to MaxDistorteurs, and auto replenish is switched on
                        // for both.
                        sc.deliveryDrones = MaxDistorteurs;
                        sc.deliveryShips = MaxDistorteurs;
                        if (r.Nom != "") f.WriteExtraInfoOnEntity(d.id, r.Nom);
                        r.Stocke = true;
                        s.Append("Station réglée : " + (r.Nom == "" ? "" : r.Nom + " : ") + string.Join(", ", r.Objets.Select(o => o == Distorteur ? "distorteurs (pourvoyeur local, télérécepteur)" : NomObjet(o) + (r.Logique == null ? " (récepteur local, télépourvoyeur)" : "")).ToArray()) + ". ");
                    }
                    if (r.Sorties != null && sc.slots != null)
                    {
                        List<int[]> restants = new List<int[]>();
                        foreach (int[] x in r.Sorties)
                        {
                            if (x.Length < 2 || x[0] < 0 || x[0] >= sc.slots.Length) continue;
                            // A port with no belt attached cannot be set yet, so it is kept for
                            // the next pass.
                            if (sc.slots[x[0]].beltId <= 0) { restants.Add(x); continue; }
                            sc.slots[x[0]].dir = IODir.Output;
                            sc.slots[x[0]].storageIdx = x[1];
                            s.Append("Port " + (x[0] + 1) + " en sortie. ");
                        }
                        r.Sorties = restants.Count > 0 ? restants.ToArray() : null;
                        // Stops with the setting still queued; the write keeps Stocke and the
                        // remaining ports for a reload.
                        if (r.Sorties != null) { Ecrire(); break; }
                    }
                    if (r.PortSortie >= 0 && sc.slots != null && r.PortSortie < sc.slots.Length)
                    {
                        if (sc.slots[r.PortSortie].beltId <= 0) { Ecrire(); break; }
                        sc.slots[r.PortSortie].dir = IODir.Output;
                        // This port outputs storage index 6.
                        sc.slots[r.PortSortie].storageIdx = 6;
                        s.Append("Port " + (r.PortSortie + 1) + " : sort les distorteurs vers la station suivante. ");
                    }
                    // Done with this setting; the break stops the scan once one matching station
                    // is found.
                    reglages.Remove(r);
                    break;
                }
            }
            if (s.Length > 0) Ecrire();
            return s.Length > 0 ? s.ToString() : null;
        }

        /// <summary>
        /// Called repeatedly. When the game data is unchanged, it runs the post-validation check
        /// and the station settings. Otherwise it resets all state and reloads the file, but only
        /// if the file names this game.
        /// </summary>
        internal static string Suivre()
        {
            if (!JarvisApi.EnPartie()) return null;
            if (ReferenceEquals(GameMain.data, partieVue))
            {
                SuivreFin();
                return ReglerStations();
            }
            partieVue = GameMain.data;
            enConstruction = new List<Fantome>();
            mecha = -1;
            bases.Clear();
            fantomes.Clear();
            reglages.Clear();
            string f = Fichier();
            if (!File.Exists(f)) return null;
            string[] lignes = File.ReadAllLines(f);
            string[] t = lignes.Length > 0 ? lignes[0].Split('|') : new string[0];
            // A file from another game is ignored, not deleted, so it stays for that game.
            if (t.Length < 3 || t[0] != "partie" || t[1] != Partie().Replace('|', '/')) return null;
            partie = Partie();
            int.TryParse(t[2], out astre);
            foreach (string l in lignes.Skip(1))
            {
                string[] c = l.Split('|');
                // Unknown or short lines are skipped, and values that fail to parse stay at their
                // defaults.
                if (c[0] == "mecha" && c.Length > 1) { int.TryParse(c[1], out mecha); }
                else if (c[0] == "base" && c.Length > 2) { int id; if (int.TryParse(c[1], out id)) bases[id] = c[2] == "1"; }
                else if (c[0] == "fantome" && c.Length > 5)
                {
                    Fantome f2 = new Fantome();
                    int.TryParse(c[1], out f2.Id); int.TryParse(c[2], out f2.Objet);
                    float x, y, z;
                    float.TryParse(c[3], NumberStyles.Float, Inv, out x); float.TryParse(c[4], NumberStyles.Float, Inv, out y); float.TryParse(c[5], NumberStyles.Float, Inv, out z);
                    f2.Pos = new Vector3(x, y, z);
                    fantomes.Add(f2);
                }
                else if (c[0] == "regler" && c.Length > 4)
                {
                    Reglage r = new Reglage();
                    float x, y, z;
                    float.TryParse(c[1], NumberStyles.Float, Inv, out x); float.TryParse(c[2], NumberStyles.Float, Inv, out y); float.TryParse(c[3], NumberStyles.Float, Inv, out z);
                    r.Pos = new Vector3(x, y, z);
                    // Ids of 0 or below are dropped, including blanks and unparsable entries.
                    r.Objets = c[4].Split(',').Select(v => { int k; int.TryParse(v, out k); return k; }).Where(v => v > 0).ToArray();
                    if (c.Length > 5) int.TryParse(c[5], out r.PortSortie);
                    if (c.Length > 6) r.Stocke = c[6] == "1";
                    if (c.Length > 7) r.Nom = c[7];
                    if (c.Length > 8) r.Logique = Decode(c[8]);
                    if (c.Length > 9) r.Sorties = Decode(c[9]);
                    reglages.Add(r);
                }
            }
            // After a load, held drone flags cannot be trusted to match the save, so a pending job
            // is cancelled and its ghosts removed.
            if (EnAttente())
                return Annuler("Partie rechargée pendant une attente : chantier ANNULÉ");
            return reglages.Count > 0 ? "Stations du chantier à régler dès qu'elles seront construites : " + reglages.Count : null;
        }

        internal static string Arg(Dictionary<string, string> a, string k)
        {
            // A missing key reads as "", so callers can test for "" or "1" without a null check.
            string v; return a.TryGetValue(k, out v) ? v.Trim() : "";
        }

        private static bool Nombre(string s, out float v)
        {
            // Accepts a decimal comma: "-61,1" parses as -61.1.
            return float.TryParse(s.Replace(',', '.'), NumberStyles.Float, Inv, out v);
        }

        internal static string Position(Vector3 pos)
        {
            int la, lao, lo, lano; bool nord, sud, ouest, est;
            Maths.GetLatitudeLongitude(pos, out la, out lao, out lo, out lano, out nord, out sud, out ouest, out est);
            // Degrees and two-digit minutes, with N/S and E/O letters left empty when no
            // hemisphere flag is set.
            return la + "°" + lao.ToString("00") + "' " + (nord ? "N" : sud ? "S" : "") + " " + lo + "°" + lano.ToString("00") + "' " + (est ? "E" : ouest ? "O" : "");
        }

        private static IEnumerable<int> Autour(Dictionary<long, List<int>> d, Vector3 pos, float portee)
        {
            // Covers (2n+1)³ cells around pos: a range of 20 gives n = 2 and 125 cells. Ids may be
            // stale, so callers check each one against its pool.
            int n = Mathf.CeilToInt(portee / CaseGrille);
            int cx = Mathf.FloorToInt(pos.x / CaseGrille);
            int cy = Mathf.FloorToInt(pos.y / CaseGrille);
            int cz = Mathf.FloorToInt(pos.z / CaseGrille);
            for (int x = cx - n; x <= cx + n; x++)
                for (int y = cy - n; y <= cy + n; y++)
                    for (int z = cz - n; z <= cz + n; z++)
                    {
                        List<int> l;
                        if (!d.TryGetValue(Cle(x, y, z), out l)) continue;
                        foreach (int i in l) yield return i;
                    }
        }
    }
}
