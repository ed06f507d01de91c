/*
 * Gathers the planet's non-buildable resources from storage boxes, tanks and whatever the
 * inventory gained since a snapshot. It moves them first into the planet's existing stations, then
 * into temporary interstellar stations placed from the inventory. It then dismantles the emptied
 * containers and returns a translated report. Prendre drains the containers in their list order
 * before taking from the inventory gain. The ids and starting content of the temporary stations
 * are kept per planet so that RemplissageTemporaires can later give their fill percentage.
 * Compteur tallies items appearing in the trash pool to judge whether carried boxes and tanks
 * would hold them, and SuivreEspace announces each cosmic message only once.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace JarvisDSP
{
    internal static partial class Rapport
    {
        private static readonly int[] Durees = { 1, 10, 60 };
        private static string planeteLue = "";
        private static readonly System.Globalization.CultureInfo Fr =
            System.Globalization.CultureInfo.GetCultureInfo("fr-FR");
        public static bool RepereAutorise = true;
        private static readonly string[] Lettres = {
            "alpha", "bêta", "gamma", "delta", "epsilon", "zêta", "êta", "thêta",
            "iota", "kappa", "lambda", "mu" };
        public static bool CombatAutorise = true;
        private static readonly Dictionary<int, Assaut> assauts = new Dictionary<int, Assaut>();
        private static string dernierRapport = "", derniersRestes = "";

        private class Gisement
        {
            public int Groupe, Produit, Filons, Exploites, Foreuses, Arretees;
            public EVeinType Type;
            public double Reste, ResteExploite, Debit, DebitMax;
            /// <summary>
            /// Starts at the largest double so that any measured distance compares as smaller.
            /// </summary>
            public double Distance = double.MaxValue;
        }

        private class Graine
        {
            public int Ennemi, Cible, Etape;
            public VectorLF3 Pos;
            public Vector3 Vitesse;
            public EnemyDFHiveSystem Vers;
            public double Arrivee;
        }

        // ============================================================
        // Inventaire : évacuer les ressources rangées sur la planète. Les
        // objets vont d'abord aux stations de la planète qui en ont déjà,
        // puis à des stations interstellaires temporaires posées depuis
        // l'inventaire ; les entrepôts et réservoirs vidés sont démontés.
        // ============================================================
        private static readonly Dictionary<int, KeyValuePair<List<int>, long>> evacuations =
            new Dictionary<int, KeyValuePair<List<int>, long>>();
        private static int purgeSysteme = -1;

        private static readonly HashSet<int> sales = new HashSet<int>();
        private static string langue = "";
        private static Dictionary<string, string> traductions = new Dictionary<string, string>();
        private static string traductionsDe = "fr";
        private static System.Globalization.CultureInfo affichage =
            System.Globalization.CultureInfo.GetCultureInfo("fr-FR");

        /// <summary>
        /// Vide les entrepôts et réservoirs de la planète (et ce que
        /// l'inventaire a gagné depuis « avant ») dans les stations.
        /// </summary>
        private static string Evacuer(PlanetData p, Player j, Dictionary<int, int> avant)
        {
            PlanetFactory f = p.factory;

            // Objets demandés : par une station interstellaire d'une autre
            // planète, ou par une station locale de celle-ci.
            HashSet<int> demandes = new HashSet<int>();
            // Builds the set of demanded items from two sources: remote demand on interstellar
            // stations of other planets, and local demand on this planet's own stations. The set
            // only orders the temporary placement and feeds the count in the report.
            for (int s = 0; s < GameMain.data.factoryCount; s++)
            {
                PlanetFactory autre = GameMain.data.factories[s];
                if (autre == null || autre.transport == null)
                    continue;
                // Station ids start at 1, and a slot whose stored id differs from its index is
                // free, so it is skipped.
                for (int i = 1; i < autre.transport.stationCursor; i++)
                {
                    StationComponent station = autre.transport.stationPool[i];
                    if (station == null || station.id != i || station.storage == null)
                        continue;
                    foreach (StationStore store in station.storage)
                    {
                        if (store.itemId <= 0)
                            continue;
                        if (station.isStellar && store.remoteLogic == ELogisticStorage.Demand && autre != f)
                            demandes.Add(store.itemId);
                        if (autre == f && store.localLogic == ELogisticStorage.Demand)
                            demandes.Add(store.itemId);
                    }
                }
            }

            // aEvacuer holds the total still to move per item id. sources lists the entity ids of
            // containers that held at least one evacuable item, in entity-id order, which is the
            // order in which Prendre drains them.
            Dictionary<int, long> aEvacuer = new Dictionary<int, long>();
            List<int> sources = new List<int>();
            for (int id = 1; id < f.entityCursor; id++)
            {
                EntityData e = f.entityPool[id];
                if (e.id != id)
                    continue;
                // A box becomes a source only if at least one of its cells holds an evacuable
                // item.
                if ((e.protoId == Entrepot || e.protoId == EntrepotMk1) && e.storageId > 0)
                {
                    StorageComponent boite = f.factoryStorage.storagePool[e.storageId];
                    if (boite == null)
                        continue;
                    bool rempli = false;
                    for (int c = 0; c < boite.size; c++)
                    {
                        int objet = boite.grids[c].itemId;
                        if (objet <= 0 || boite.grids[c].count <= 0 || !Evacuable(objet))
                            continue;
                        long deja;
                        aEvacuer.TryGetValue(objet, out deja);
                        aEvacuer[objet] = deja + boite.grids[c].count;
                        rempli = true;
                    }
                    if (rempli)
                        sources.Add(id);
                    // Box entities stop here so they are never tested as tanks.
                    continue;
                }
                if (e.protoId == Reservoir && e.tankId > 0)
                {
                    TankComponent tank = f.factoryStorage.tankPool[e.tankId];
                    // A tank contributes its whole fluid count, and only when that fluid is
                    // evacuable.
                    if (tank.fluidCount > 0 && Evacuable(tank.fluidId))
                    {
                        long deja;
                        aEvacuer.TryGetValue(tank.fluidId, out deja);
                        aEvacuer[tank.fluidId] = deja + tank.fluidCount;
                        sources.Add(id);
                    }
                }
            }

            // Ce que l'inventaire a gagné depuis « avant » s'évacue aussi.
            Dictionary<int, int> duSac = new Dictionary<int, int>();
            // Only counts above the snapshot are taken. For example, a snapshot of 100 and 160 now
            // puts 60 into both duSac and aEvacuer, while an item that fell to 90 adds nothing.
            // Without a snapshot the inventory is left alone.
            if (avant != null)
            {
                foreach (KeyValuePair<int, int> s in Inventaire(j))
                {
                    int avantN;
                    avant.TryGetValue(s.Key, out avantN);
                    if (s.Value <= avantN || !Evacuable(s.Key))
                        continue;
                    duSac[s.Key] = s.Value - avantN;
                    long deja;
                    aEvacuer.TryGetValue(s.Key, out deja);
                    aEvacuer[s.Key] = deja + s.Value - avantN;
                }
            }
            // Returns early, so nothing is placed or dismantled when there is nothing to move.
            if (aEvacuer.Count == 0)
                return T("Rien à évacuer : plus de ressources rangées sur la planète.");

            // D'abord les stations de la planète qui ont déjà de la place.
            long completes = 0;
            // Loops over a copy of the keys, because entries are decreased and removed inside the
            // loop.
            foreach (int objet in new List<int>(aEvacuer.Keys))
            {
                // An item is skipped when Place reports no room for it in the planet's stations.
                long place = Place(f, objet);
                if (place <= 0)
                    continue;
                int pris;
                // Asks for the smaller of the room and the remaining count. Prendre puts the count
                // actually taken in pris and returns the inc points taken along with it.
                int inc = Prendre(f, sources, duSac, j, objet, (int)Math.Min(place, aEvacuer[objet]), out pris);
                int reste = pris;
                // Whatever Completer leaves in reste goes back into the player's inventory along
                // with its inc, so taken items are not dropped.
                Completer(f, objet, ref reste, ref inc);
                if (reste > 0)
                    j.package.AddItem(objet, reste, inc, out _, false);
                // Only the part that was placed counts. For example, if 500 are taken and
                // Completer leaves 120, then 380 are counted and aEvacuer falls by 380.
                completes += pris - reste;
                aEvacuer[objet] -= pris - reste;
                if (aEvacuer[objet] <= 0)
                    aEvacuer.Remove(objet);
            }

            // Puis des stations temporaires.
            ItemProto modeleStation = LDB.items.Select(StationInter);
            // Each slot's capacity is the prototype's maximum plus the researched extra remote
            // storage. cases is the slot count, kept at least 1 so a station always has a usable
            // slot.
            int capacite = modeleStation.prefabDesc.stationMaxItemCount +
                GameMain.history.remoteStationExtraStorage;
            int cases = Math.Max(1, modeleStation.prefabDesc.stationMaxItemKinds);
            List<KeyValuePair<int, long>> tri = new List<KeyValuePair<int, long>>(aEvacuer);
            // Demanded items come first, and within each group larger remaining counts come first.
            // For example, an undemanded 9000 sorts after a demanded 200.
            tri.Sort((a, b) =>
            {
                bool da = demandes.Contains(a.Key), db = demandes.Contains(b.Key);
                if (da != db)
                    return da ? -1 : 1;
                return b.Value.CompareTo(a.Value);
            });
            // Counts demanded kinds among those left after the local stations, for the report.
            int demandees = 0;
            foreach (KeyValuePair<int, long> o in tri)
                if (demandes.Contains(o.Key))
                    demandees++;

            // Poser returns a new station id, or 0 or less when none can be placed. After such a
            // failure plusDeStation blocks every later attempt.
            PostesTemporaires postes = new PostesTemporaires(p, j);
            List<Poste> ouverts = new List<Poste>();
            bool plusDeStation = false;
            long places = 0;
            int sortes = 0;
            foreach (KeyValuePair<int, long> o in tri)
            {
                long reste = o.Value;
                bool range = false;
                while (reste > 0)
                {
                    // Reuses an open station that has a free slot and does not already hold this
                    // item, so each item takes at most one slot per station. With capacite 10000,
                    // 25000 items use three slots in three different stations.
                    Poste poste = ouverts.Find(x => x.Libres > 0 && !x.Objets.Contains(o.Key));
                    if (poste == null)
                    {
                        if (plusDeStation)
                            break;
                        int nouvelle = postes.Poser(modeleStation);
                        if (nouvelle <= 0)
                        {
                            plusDeStation = true;
                            break;
                        }
                        poste = new Poste { Id = nouvelle, Libres = cases };
                        ouverts.Add(poste);
                    }
                    int pris;
                    int inc = Prendre(f, sources, duSac, j, o.Key, (int)Math.Min(reste, capacite), out pris);
                    // When nothing could be taken, the item stops here without using a slot.
                    if (pris <= 0)
                        break;
                    // Slots fill from index 0 upward: with cases 5 and Libres 5 the first item
                    // goes to slot 0, and the next goes to slot 1 once Libres is 4.
                    int caseLibre = cases - poste.Libres;
                    // The slot is set to supply for both local and remote logistics at full
                    // capacity, then the taken count and inc are added straight to the store.
                    f.transport.SetStationStorage(poste.Id, caseLibre, o.Key, capacite,
                        ELogisticStorage.Supply, ELogisticStorage.Supply, j);
                    StationComponent station = f.transport.stationPool[poste.Id];
                    station.storage[caseLibre].count += pris;
                    station.storage[caseLibre].inc += inc;
                    poste.Libres--;
                    poste.Objets.Add(o.Key);
                    reste -= pris;
                    places += pris;
                    range = true;
                }
                if (range)
                    sortes++;
            }

            // Les conteneurs vidés sont démontés, sauf s'il y a encore
            // quelque chose posé dessus.
            PlayerAction_Build construction = j.controller.actionBuild;
            // Sorts by distance from the planet centre, farthest first, so containers stacked on
            // top are dismantled before those beneath them and stop blocking the check for those
            // lower ones.
            sources.Sort((a, b) => f.entityPool[b].pos.magnitude.CompareTo(f.entityPool[a].pos.magnitude));
            int demontes = 0;
            foreach (int id in sources)
            {
                EntityData e = f.entityPool[id];
                if (e.id != id)
                    continue;
                // A box must be fully empty. A tank must have no fluid left.
                bool vide = e.storageId > 0
                    ? f.factoryStorage.storagePool[e.storageId].isEmpty
                    : e.tankId > 0 && f.factoryStorage.tankPool[e.tankId].fluidCount <= 0;
                // A container still holding something, or with a container above it, is left
                // standing.
                if (!vide || QuelqueChoseDessus(f, id, p.realRadius))
                    continue;
                // A dismantle that throws is ignored so the remaining containers are still tried;
                // only successes are counted.
                try
                {
                    if (construction.DoDismantleObject(id))
                        demontes++;
                }
                catch (Exception)
                {
                }
            }

            // Records the temporary stations and their total content now, replacing any earlier
            // record for this planet. This total is the denominator later used by
            // RemplissageTemporaires.
            if (postes.Ids.Count > 0)
                evacuations[p.id] = new KeyValuePair<List<int>, long>(postes.Ids,
                    ContenuStations(f, postes.Ids));

            // Arguments in order: stations placed, items stored in them, kinds stored, demanded
            // kinds, containers dismantled.
            string rapport = T("Évacuation : {0} stations temporaires, {1} objets de {2} sortes, dont {3} demandées ailleurs ; {4} entrepôts et réservoirs vidés démontés.",
                postes.Poses, N(places), sortes, demandees, demontes);
            if (completes > 0)
                rapport = rapport + " " + T("{0} objets ajoutés aux stations de la planète qui en avaient déjà.", N(completes));
            if (postes.Manque)
                rapport = rapport + " " + T("Il manque des stations interstellaires dans ton inventaire pour tout évacuer.");
            return rapport;
        }

        /// <summary>Ressource évacuable : pas un bâtiment, sauf l'accumulateur plein.</summary>
        private static bool Evacuable(int objet)
        {
            // An unknown id is not evacuable. Buildable items are excluded, except
            // AccumulateurPlein.
            ItemProto it = LDB.items.Select(objet);
            return it != null && (!it.CanBuild || objet == AccumulateurPlein);
        }

        /// <summary>Nombre d'objets dans les stations données.</summary>
        private static long ContenuStations(PlanetFactory f, List<int> ids)
        {
            long total = 0;
            foreach (int id in ids)
            {
                // Ids outside the pool, or pointing to freed slots, are skipped instead of
                // failing, since stations may have been removed since they were recorded.
                if (id <= 0 || id >= f.transport.stationCursor)
                    continue;
                StationComponent station = f.transport.stationPool[id];
                if (station == null || station.id != id || station.storage == null)
                    continue;
                foreach (StationStore store in station.storage)
                    if (store.itemId > 0)
                        total += store.count;
            }
            return total;
        }

        /// <summary>Remplissage en pour cent des stations temporaires (-1 = aucune).</summary>
        private static int RemplissageTemporaires(PlanetData p)
        {
            KeyValuePair<List<int>, long> ev;
            // Returns -1 when the planet has no record, or when the recorded content was zero,
            // which also avoids dividing by zero.
            if (!evacuations.TryGetValue(p.id, out ev) || ev.Value <= 0)
                return -1;
            // Multiplies in long before dividing. For example, 40000 recorded and 10000 left gives
            // 25.
            return (int)(100L * ContenuStations(p.factory, ev.Key) / ev.Value);
        }

        private static Dictionary<int, int> Inventaire(Player j)
        {
            // Sums counts per item id over all inventory cells. It returns an empty map when there
            // is no player or no inventory.
            Dictionary<int, int> r = new Dictionary<int, int>();
            if (j == null || j.package == null)
                return r;
            for (int i = 0; i < j.package.size; i++)
            {
                int objet = j.package.grids[i].itemId;
                int n = j.package.grids[i].count;
                if (objet <= 0 || n <= 0)
                    continue;
                int deja;
                r.TryGetValue(objet, out deja);
                r[objet] = deja + n;
            }
            return r;
        }

        /// <summary>Un conteneur non vide est empilé sur celui-ci.</summary>
        private static bool PleinDessus(PlanetFactory f, int e)
        {
            Vector3 pos = f.entityPool[e].pos;
            float rayon = pos.magnitude;
            for (int i = 1; i < f.entityCursor; i++)
            {
                EntityData d = f.entityPool[i];
                if (d.id != i || i == e || (d.storageId <= 0 && d.tankId <= 0))
                    continue;
                // A container counts as stacked when it is more than 0.5 farther from the centre
                // and its direction differs by less than 1 unit of arc at this entity's radius. It
                // is reported only if it still holds items or fluid.
                if (d.pos.magnitude <= pos.magnitude + 0.5f ||
                    (d.pos.normalized - pos.normalized).magnitude * rayon >= 1f)
                    continue;
                if (d.storageId > 0 && !f.factoryStorage.storagePool[d.storageId].isEmpty)
                    return true;
                if (d.tankId > 0 && f.factoryStorage.tankPool[d.tankId].fluidCount > 0)
                    return true;
            }
            return false;
        }

        /// <summary>Un conteneur est empilé sur celui-ci.</summary>
        private static bool QuelqueChoseDessus(PlanetFactory f, int e, float rayon)
        {
            Vector3 pos = f.entityPool[e].pos;
            for (int i = 1; i < f.entityCursor; i++)
            {
                EntityData d = f.entityPool[i];
                if (d.id != i || i == e || (d.storageId <= 0 && d.tankId <= 0))
                    continue;
                // Uses the same stacking test as PleinDessus, but with the radius given by the
                // caller, and any container above counts, empty or not.
                if (d.pos.magnitude > pos.magnitude + 0.5f &&
                    (d.pos.normalized - pos.normalized).magnitude * rayon < 1f)
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Prend jusqu'à n objets dans les conteneurs sources, puis dans ce
        /// que le sac a gagné ; rend les accélérants pris.
        /// </summary>
        private static int Prendre(PlanetFactory f, List<int> sources, Dictionary<int, int> duSac,
            Player j, int objet, int n, out int pris)
        {
            int inc = 0;
            int reste = n;
            // Drains the sources in list order and stops as soon as the request is met.
            foreach (int id in sources)
            {
                if (reste <= 0)
                    break;
                EntityData e = f.entityPool[id];
                if (e.id != id)
                    continue;
                if (e.storageId > 0)
                {
                    int incPris;
                    // TakeItem returns how many it removed and reports their inc in incPris.
                    int k = f.factoryStorage.storagePool[e.storageId].TakeItem(objet, reste, out incPris);
                    reste -= k;
                    inc += incPris;
                }
                else if (e.tankId > 0 && f.factoryStorage.tankPool[e.tankId].fluidId == objet)
                {
                    TankComponent[] tanks = f.factoryStorage.tankPool;
                    // Inc is taken in proportion to the fluid removed. For example, a tank with
                    // 1000 fluid and 400 inc gives up 100 inc when 250 fluid is taken.
                    int k = Math.Min(reste, tanks[e.tankId].fluidCount);
                    int incPris = tanks[e.tankId].fluidCount > 0
                        ? (int)((long)tanks[e.tankId].fluidInc * k / tanks[e.tankId].fluidCount) : 0;
                    tanks[e.tankId].fluidCount -= k;
                    tanks[e.tankId].fluidInc -= incPris;
                    reste -= k;
                    inc += incPris;
                }
            }
            int gagne;
            // The inventory is used only for the gain recorded in duSac. Lowering duSac stops the
            // same gain from being taken twice.
            if (reste > 0 && duSac.TryGetValue(objet, out gagne) && gagne > 0)
            {
                int incSac;
                int k = j.package.TakeItem(objet, Math.Min(reste, gagne), out incSac);
                duSac[objet] = gagne - k;
                reste -= k;
                inc += incSac;
            }
            // pris is the count actually obtained, which may be less than n.
            pris = n - reste;
            return inc;
        }

        // ============================================================
        //  Détection des cibles de raid
        // ============================================================

        private class TypeCible
        {
            public string Cle;
            private readonly Func<string> un, plusieurs;
            /// <summary>
            /// The names are produced by calling the stored functions on each read, so they follow
            /// the current translation.
            /// </summary>
            public string Un { get { return un(); } }
            public string Plusieurs { get { return plusieurs(); } }
            public bool Feminin;
            /// <summary>
            /// Espace or Sol is null for a kind that has no space form or no ground form. For
            /// example, recepteurs has no ground test and boucliers has no space test.
            /// </summary>
            public Func<EnemyData, bool> Espace;
            public Func<EnemyData, bool> Sol;

            public TypeCible(string cle, Func<string> un, Func<string> plusieurs, bool feminin,
                Func<EnemyData, bool> espace, Func<EnemyData, bool> sol)
            {
                this.Cle = cle;
                this.un = un;
                this.plusieurs = plusieurs;
                this.Feminin = feminin;
                this.Espace = espace;
                this.Sol = sol;
            }
        }

        /// <summary>
        /// Each entry pairs a key, singular and plural names, a gender flag, and the id fields of
        /// EnemyData that mark the kind in space and on the ground.
        /// </summary>
        private static readonly TypeCible[] Types = {
            new TypeCible("noyau", () => T("noyau"), () => T("noyaux"), false,
                e => e.dfSCoreId > 0, e => e.dfGBaseId > 0),
            new TypeCible("usines", () => T("usine"), () => T("usines"), true,
                e => e.dfSReplicatorId > 0, e => e.dfGReplicatorId > 0),
            new TypeCible("tourelles", () => T("tourelle"), () => T("tourelles"), true,
                e => e.dfSTurretId > 0, e => e.dfGTurretId > 0),
            new TypeCible("recepteurs", () => T("récepteur"), () => T("récepteurs"), false,
                e => e.dfSGammaId > 0, null),
            new TypeCible("boucliers", () => T("bouclier"), () => T("boucliers"), false,
                null, e => e.dfGShieldId > 0),
            new TypeCible("ponts", () => T("pont"), () => T("ponts"), false,
                e => e.dfSConnectorId > 0, e => e.dfGConnectorId > 0),
            new TypeCible("flotte", () => T("vaisseau"), () => T("vaisseaux"), false,
                e => e.unitId > 0, e => e.unitId > 0)
        };

        private class Bilan
        {
            public int Lieu;
            public double Temps;
            public Dictionary<string, int> Depart = new Dictionary<string, int>();
        }

        private static readonly Dictionary<int, VectorLF3> centres = new Dictionary<int, VectorLF3>();
        private static string poursuite = "";
        private static readonly HashSet<int> semees = new HashSet<int>();
        private static Interception interception = new Interception();
        private static readonly Dictionary<int, int> grainesVues = new Dictionary<int, int>();
        private static readonly HashSet<int> ciblesVides = new HashSet<int>();
        private static readonly Dictionary<int, Occupation> occupees = new Dictionary<int, Occupation>();
        /// <summary>
        /// Holds a message's positive id once it is known as detected, and its negative id once it
        /// is known as located.
        /// </summary>
        private static readonly HashSet<int> espaceDit = new HashSet<int>();

        private class Occupation
        {
            public int Relais, Bases;
        }

        private class Sale
        {
            public PlanetData Planete;
            public int Bases, Relais;
            /// <summary>
            /// Sum of Bases and Relais.
            /// </summary>
            public int Total { get { return Bases + Relais; } }
        }

        /// <summary>
        /// Compte les objets apparus dans les déchets depuis sa création,
        /// pour savoir si les entrepôts et réservoirs en main suffisent.
        /// </summary>
        private class Compteur
        {
            private readonly TrashContainer d;
            private int curseur;
            private readonly List<int> libres = new List<int>();
            private readonly Dictionary<int, long> tot = new Dictionary<int, long>();

            /// <summary>
            /// Takes the current cursor as the starting point. Below it, indices not in avant
            /// become slots to watch, and indices in avant are treated as already present and
            /// ignored.
            /// </summary>
            public Compteur(TrashContainer d, HashSet<int> avant)
            {
                this.d = d;
                curseur = d.trashCursor;
                for (int i = 0; i < curseur; i++)
                    if (!avant.Contains(i))
                        libres.Add(i);
            }

            /// <summary>
            /// Adds a non-empty entry to the per-item totals. It returns false for an empty slot so
            /// the caller keeps watching it.
            /// </summary>
            private bool Ajouter(int i)
            {
                TrashObject t = d.trashObjPool[i];
                if (t.item <= 0 || t.count <= 0)
                    return false;
                long deja;
                tot.TryGetValue(t.item, out deja);
                tot[t.item] = deja + t.count;
                return true;
            }

            private void Lire()
            {
                // Rechecks watched slots from the end, removing filled ones by swapping in the
                // last entry. This keeps removal cheap, and the swapped entry has already been
                // checked.
                for (int i = libres.Count - 1; i >= 0; i--)
                {
                    if (!Ajouter(libres[i]))
                        continue;
                    libres[i] = libres[libres.Count - 1];
                    libres.RemoveAt(libres.Count - 1);
                }
                // Then reads the entries created since the last call. Empty ones join the watch
                // list.
                while (curseur < d.trashCursor)
                {
                    if (!Ajouter(curseur))
                        libres.Add(curseur);
                    curseur++;
                }
            }

            public bool Manque(Player j, int objet, long n)
            {
                // Boxes available are those carried plus those seen in the trash, and the same
                // goes for tanks.
                Lire();
                long entrepots = j.package.GetItemCount(Entrepot);
                long entrepotsMk1 = j.package.GetItemCount(EntrepotMk1);
                long piles = 0;
                long e;
                if (tot.TryGetValue(Entrepot, out e))
                    entrepots += e;
                if (tot.TryGetValue(EntrepotMk1, out e))
                    entrepotsMk1 += e;
                long reservoirs = j.package.GetItemCount(Reservoir);
                long capacite = Rapport.CapaciteReservoir();
                if (tot.TryGetValue(Reservoir, out e))
                    reservoirs += e;
                Dictionary<int, long> total = new Dictionary<int, long>(tot);
                if (objet > 0 && n > 0)
                {
                    total.TryGetValue(objet, out e);
                    total[objet] = e + n;
                }
                foreach (KeyValuePair<int, long> t in total)
                {
                    long q = t.Value;
                    // A fluid first fills whole tanks, counted with ceiling division, and only the
                    // rest needs box stacks. For example, with capacity 10000, one tank and 25000
                    // fluid, one tank is used and 15000 remain.
                    if (Rapport.Fluide(t.Key) && reservoirs > 0)
                    {
                        long r = Math.Min(reservoirs, (q + capacite - 1) / capacite);
                        reservoirs -= r;
                        q = Math.Max(0L, q - r * capacite);
                    }
                    piles += Piles(t.Key, q);
                }
                // Returns true when the needed stacks plus one Entrepot's worth of slots exceed
                // the slots of all available boxes, so one box of margin is always required.
                return piles + Rapport.Cases(Entrepot) >
                    entrepots * Rapport.Cases(Entrepot) + entrepotsMk1 * Rapport.Cases(EntrepotMk1);
            }

            private static long Piles(int objet, long q)
            {
                ItemProto it = LDB.items.Select(objet);
                // A missing prototype or a stack size of zero or less falls back to 1. Stacks are
                // a ceiling division: 450 with a stack size of 100 gives 5.
                int pile = it == null || it.StackSize <= 0 ? 1 : it.StackSize;
                return (q + pile - 1) / pile;
            }
        }

        private class Poste
        {
            public int Id;
            /// <summary>
            /// Free slots left in the station. Objets holds the items already stored there.
            /// </summary>
            public int Libres;
            public HashSet<int> Objets = new HashSet<int>();
        }

        private partial class PostesTemporaires
        {
            private readonly PlanetData p;
            private readonly PlanetFactory f;
            private readonly Player j;
            private readonly Vector3 depuis;
            private readonly Vector3 est;
            private readonly Vector3 nord;
            private int k;
            public int Poses;
            public bool Manque;
        }

        /// <summary>
        /// Signale les messages cosmiques détectés, et ceux dont on a
        /// localisé la source. La première observation d'une partie
        /// n'annonce rien.
        /// </summary>
        public static void SuivreEspace(System.Action<int, string, string> dire)
        {
            DoodadManager mg = GameMain.gameScenario == null
                ? null : GameMain.gameScenario.doodadManager;
            GameHistoryData h = GameMain.history;
            Player j = GameMain.mainPlayer;
            if (mg == null || h == null || j == null || mg.messages == null)
                return;
            // premier is true when GameMain.data is a different object from the last call. The
            // memory is then cleared, and this pass only records what is already known, so older
            // messages are not announced.
            bool premier = espaceDe != GameMain.data;
            if (premier)
            {
                espaceDit.Clear();
                espaceDe = GameMain.data;
            }
            foreach (DoodadData m in mg.messages)
            {
                if (m == null || m.cosmicMsgProtoId <= 0)
                    continue;
                int id = m.cosmicMsgProtoId;
                // Located is checked first. Adding -id succeeds only once, and also adding id
                // stops a located message from being announced later as merely detected.
                if (h.HasFeatureKey(CleTrouve + id) && espaceDit.Add(-id))
                {
                    espaceDit.Add(id);
                    if (!premier)
                        dire(188, NomMessage(m), "");
                }
                else if (h.HasFeatureKey(CleDetecte + id) && espaceDit.Add(id) && !premier)
                {
                    // Distances of at least 2.4e6 are shown as that value divided by 2.4e6 in the
                    // light-year format. Shorter ones are shown in kilometres, divided by 1000.
                    double d = (m.uPosition - j.uPosition).magnitude;
                    dire(187, NomMessage(m), "distance=" + (d >= Copilote.AL
                        ? T("{0} années-lumière", Math.Round(d / Copilote.AL).ToString())
                        : T("{0} kilomètres", Math.Round(d / 1000.0).ToString())));
                }
            }
        }

        private static string NomMessage(DoodadData m)
        {
            DoodadProto pt = LDB.doodads.Select(m.protoId);
            // Falls back to a numbered label when the prototype or its name is missing.
            return pt == null || string.IsNullOrEmpty(pt.name)
                ? T("Message n° {0}", m.cosmicMsgProtoId) : pt.name;
        }

        private static int EnnemiDe(Graine g) { return g.Ennemi; }

        private static bool AEntites(PlanetFactory f) { return f.entityCount > 0; }

        private static int IndexEtoile(PlanetFactory f) { return f.planet.star.index; }

        private static ERecipeType TypeRecette(RecipeProto x) { return x.Type; }

        private static int RangRecette(RecipeProto x) { return x.GridIndex; }

        /// <summary>
        /// Turns the build flag into 1 or 0 so it can serve as a sort key.
        /// </summary>
        private static int Constructible(ItemProto x) { return x.CanBuild ? 1 : 0; }

        private static int RangObjet(ItemProto x) { return x.GridIndex; }

        private static int ComparerSources(int[] a, int[] b)
        {
            // Arrays whose first element is not a box or tank sort before those whose first
            // element is.
            int ea = (a[0] == Entrepot || a[0] == EntrepotMk1 || a[0] == Reservoir) ? 1 : 0;
            int eb = (b[0] == Entrepot || b[0] == EntrepotMk1 || b[0] == Reservoir) ? 1 : 0;
            if (ea != eb)
                return ea.CompareTo(eb);
            // Within the same group, the order is by first element ascending, with ties broken by
            // the fourth element.
            return a[0] == b[0] ? a[3].CompareTo(b[3]) : a[0].CompareTo(b[0]);
        }
    }
}
