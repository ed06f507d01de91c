/*
 * Builds the assistant's spoken and printed replies: marker and cargo-station reports with ground
 * distance and a left/right side, guidance offers that can be accepted later, game data sheets,
 * and filling the pits of razed enemy bases. A guidance offer stores a deferred action in
 * proposition, and accepting it runs CapBalise or CapStation. Those set the tracked marker or
 * station fields, and SuivreBalise re-reads them on each call and announces progress through its
 * callback. Every sentence goes through T, which lazily reloads the translation table whenever
 * Langue changes.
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
    // Les comptes rendus et les réponses du mod.
    internal static partial class Rapport
    {
        // Un texte sans les séparateurs des listes, les blancs ramenés à un seul.
        private static string Propre(string s)
        {
            // Splits on the list separators and all whitespace, drops empty pieces and rejoins
            // with single spaces, so "Fer | mine\n" becomes "Fer mine"; null gives an empty
            // string.
            return string.Join(" ", (s ?? "").Split("|=;* \t\r\n".ToCharArray(), StringSplitOptions.RemoveEmptyEntries)).Trim();
        }

        // Le nom saisi en jeu, sinon la phrase de la balise, sinon son numéro.
        private static string NomBalise(MarkerComponent m)
        {
            // Every candidate is cleaned first, so a name made only of separators or blanks counts
            // as empty and falls through to the next choice.
            string nom = Propre(m.name);
            if (nom == "") nom = Propre(m.word);
            return nom != "" ? nom : T("numéro {0}", m.id);
        }

        // Une balise est « sur place » quand tu es posé sur sa planète. Loin,
        // c'est le cap qui est donné ; sur place, la direction, à mesure des
        // 10 mètres.
        private static bool SurPlace(MarkerComponent m)
        {
            // All three conditions are required: the player is on the marker's planet, that planet
            // has a loaded factory, and the player is not in flight. Markers on other planets get
            // a planet-level course instead.
            return GameMain.localPlanet != null && GameMain.localPlanet.astroId == m.astroId
                && GameMain.localPlanet.factory != null && !GameMain.mainPlayer.sailing;
        }

        /// <summary>
        /// Same test as the marker overload, but for a bare astro id; the station code uses it
        /// because a station is identified by planet and number rather than by a marker.
        /// </summary>
        private static bool SurPlace(int astre)
        {
            return GameMain.localPlanet != null && GameMain.localPlanet.astroId == astre
                && GameMain.localPlanet.factory != null && !GameMain.mainPlayer.sailing;
        }

        // La distance au sol, le long de la surface de la planète posée.
        private static double DistanceSol(MarkerComponent m)
        {
            return DistanceSol(PosBalise(m));
        }

        private static double DistanceSol(Vector3 p)
        {
            // Takes the angle between the two position vectors, converts degrees to radians and
            // multiplies by the planet radius to get arc length. For example, 90° on a radius of
            // 200 gives about 314 m. This is only meaningful when a local planet is set.
            return Vector3.Angle(GameMain.mainPlayer.position, p) * Math.PI / 180 * GameMain.localPlanet.realRadius;
        }

        // Les balises sur place comptent à leur distance au sol ; les autres
        // viennent après, par leur éloignement dans l'espace.
        private static double EloignementBalise(MarkerComponent m)
        {
            // The 100000 offset sorts every off-planet marker after every on-planet one, provided
            // ground distances stay below that. Off-planet markers are then ordered by the
            // distance between their planet and the player in universe space.
            if (!SurPlace(m)) return 100000 + (PlaneteBalise(m).uPosition - GameMain.mainPlayer.uPosition).magnitude;
            return DistanceSol(m);
        }

        /// <summary>
        /// Turns a signed angle in degrees (positive meaning right) into a side. With the
        /// 25/65/115/155 bands, 40 gives "devant, à droite", -100 gives "à gauche" and 130 gives
        /// "derrière, à droite". The absolute value chooses the band and the sign chooses the side.
        /// </summary>
        public static string Cote(double angle)
        {
            double valeur = System.Math.Abs(angle);
            return valeur < 25 ? T("droit devant")
                : valeur < 65 ? T("devant, {0}", angle > 0 ? T("à droite") : T("à gauche"))
                : valeur < 115 ? (angle > 0 ? T("à droite") : T("à gauche"))
                : valeur < 155 ? T("derrière, {0}", angle > 0 ? T("à droite") : T("à gauche"))
                : T("derrière toi");
        }

        // La ligne de direction d'une balise : distance, puis côté par rapport
        // à l'endroit où tu regardes à cet instant.
        private static string Direction(MarkerComponent m)
        {
            return Direction(PosBalise(m));
        }

        // Distance sol à sol, puis côté par rapport à ce que tu regardes. La
        // vue de la caméra est projetée sur le plan de l'horizon : qui regarde
        // au ciel ne perd pas le nord pour autant.
        private static string Direction(Vector3 cible)
        {
            Vector3 toi = GameMain.mainPlayer.position, up = toi.normalized;
            // Rounds the ground distance to the nearest 10 m with a floor of 10. For example, 137
            // m gives 140 and 3 m gives 10. Math.Round rounds halves to even, so 125 m gives 120.
            // Without a camera, only this distance is returned.
            string alaPlace = T("à {0} mètres", N(Math.Max(10, Math.Round(DistanceSol(cible) / 10) * 10)));
            if (GameCamera.main == null) return alaPlace;
            Transform cam = GameCamera.main.transform;
            Vector3 devant = Vector3.ProjectOnPlane(cam.forward, up);
            Vector3 verscible = Vector3.ProjectOnPlane(cible - toi, up);
            // When the camera points almost straight up or down, its forward vector projected onto
            // the horizon becomes too short to give a heading. The camera's up vector, projected
            // onto the same plane, is used instead.
            if (devant.magnitude < 0.2f) devant = Vector3.ProjectOnPlane(cam.up, up);
            double angle = Vector3.Angle(devant, verscible);
            // Vector3.Angle is always positive, so the sign comes from the cross product compared
            // with the local up. A positive result means the target is to the right, which matches
            // the convention Cote expects.
            if (Vector3.Dot(Vector3.Cross(devant, verscible), up) < 0) angle = -angle;
            return alaPlace + ", " + Cote(angle);
        }

        // Une balise que le nom désigne : « proche » donne la plus proche ;
        // sinon le nom ou la phrase de la balise en entier, puis une partie
        // du nom — « balise minerai fer » trouvera bien « Minerai de fer ».
        private static MarkerComponent ChercherBalise(string nom)
        {
            // Sorting by EloignementBalise first means that when several markers match, the
            // nearest one wins, whether the match is exact or partial.
            List<MarkerComponent> balises = Balises().OrderBy(m => EloignementBalise(m)).ToList();
            if (nom == "proche") return balises.FirstOrDefault();
            // An exact match on either the displayed name or the marker's phrase is tried over all
            // markers before any partial match is considered, so a short name that also appears
            // inside a longer one still resolves to its own marker.
            return balises.FirstOrDefault(m => Simple(NomBalise(m)) == Simple(nom) || Propre(m.word) != "" && Simple(Propre(m.word)) == Simple(nom))
                ?? balises.FirstOrDefault(m => Contient(NomBalise(m), nom));
        }

        // Le commentaire est ce que tu as écrit en posant la balise. Trop
        // bavard, le compte rendu serait illisible.
        private static string Commentaire(MarkerComponent m)
        {
            string c = m.todo == null ? "" : Propre(m.todo.content);
            return c.Length <= 150 ? c : c.Substring(0, 150);
        }

        /// <summary>
        /// Produces the text under a "BALISES" header in one of three modes: a bare name list when
        /// the "noms" argument is set, a single marker when "ou" is set, and otherwise a per-planet
        /// summary.
        /// </summary>
        private static string ListeBalises(Dictionary<string, string> arg)
        {
            List<MarkerComponent> balises = Balises().ToList();
            // The name list has one line per marker name, plus a "phrase|name" line when the
            // marker has a phrase. Empty entries and duplicates are removed.
            if (Arg(arg, "noms", "") != "") return "BALISES\n" + string.Join("\n", balises.SelectMany(m => new[] { NomBalise(m), Propre(m.word) == "" ? "" : Propre(m.word) + "|" + NomBalise(m) }).Where(x => x != "").Distinct().ToArray());
            if (balises.Count == 0) return "BALISES\n" + T("Tu n'as aucune balise holographique");
            string ou = Arg(arg, "ou", "");
            if (ou != "")
            {
                // "visee" means the marker being followed right now. It is used only if it was set
                // in the current game data and still exists; otherwise the nearest marker is used.
                MarkerComponent balise = ou == "visee" ? (baliseVueDans == GameMain.data ? GameMain.data.galacticDigital.GetMarker(baliseVisee) : null) ?? ChercherBalise("proche") : ChercherBalise(ou);
                if (balise == null) return "BALISES\n" + T("Je ne connais pas de balise de ce nom : {0}", ou);
                string com = Commentaire(balise);
                // An on-site marker gets distance and side. A distant one gets its planet name and
                // a guidance offer.
                return "BALISES\n" + T("Balise {0}", NomBalise(balise)) + (SurPlace(balise) ? ", " + Direction(balise) : T(", sur {0}", PlaneteBalise(balise).displayName)) + (com == "" ? "" : ". " + com) + (SurPlace(balise) ? "" : ProposerBalise(balise));
            }
            // Markers set to attract relays are collected so they can be listed as a warning at
            // the end of the summary.
            List<string> relais = balises.Where(m => m.attractsDFRelay).Select(m => NomBalise(m)).ToList();
            // Planets are ordered by how many markers they hold, showing at most 4 planets and 8
            // names each. For example, a planet with 11 markers lists 8 names followed by " et 3
            // autres".
            return "BALISES\n" + (balises.Count > 1 ? T("{0} balises. ", balises.Count) : T("{0} balise. ", balises.Count))
                + string.Join(". ", balises.GroupBy(m => m.astroId).OrderByDescending(g => g.Count()).Select(g => T("Sur {0} : {1}", PlaneteBalise(g.First()).displayName, string.Join(", ", g.Select(m => NomBalise(m)).Take(8).ToArray())) + (g.Count() > 8 ? T(" et {0} autres", g.Count() - 8) : "")).Take(4).ToArray())
                + (relais.Count == 0 ? "" : T(". Attention, réglée pour attirer les relais : {0}", string.Join(", ", relais.ToArray())));
        }

        // L'itinéraire vers une balise lointaine, en proposition.
        private static string ProposerBalise(MarkerComponent m)
        {
            // Only the gid and astro id are captured, so accepting the offer later looks the
            // marker up again and can report that it is gone.
            int gid = m.gid, astre = m.astroId;
            string guide = Proposer(astre);
            // An offer is registered only when Proposer returned some text; an empty result leaves
            // any previous proposition untouched.
            if (guide != "") proposition = () => CapBalise(gid);
            return guide;
        }

        // Le cap sur une balise : sur place, on la suit (et on l'annonce en
        // arrivant) ; autrement on pose le cap sur sa planète. L'annulation
        // rend la destination d'avant.
        private static string CapBalise(int gid)
        {
            MarkerComponent m = GameMain.data.galacticDigital.GetMarker(gid);
            if (m == null) return T("Cette balise n'existe plus");
            // baliseAnnoncee starts true when the player is already on site, because the direction
            // is given in this reply and SuivreBalise must not repeat it straight away.
            baliseVisee = gid; baliseVueDans = GameMain.data; baliseAnnoncee = SurPlace(m);
            if (SurPlace(m))
            {
                // The undo action given to Retenir only stops the following; no course was changed
                // in this branch.
                Retenir(() => { baliseVisee = 0; return T("Je laisse tomber la balise"); });
                return T("Balise {0}", NomBalise(m)) + ", " + Direction(m);
            }
            // The previous destination is read before PoserCap changes it, so that undoing can
            // restore it. A value of 0 or less takes the "Itinéraire annulé" wording instead.
            int avant = GameMain.mainPlayer.navigation.indicatorAstroId;
            string annonce = T("Balise {0}", NomBalise(m)) + ". " + PoserCap(m.astroId);
            Retenir(() => { baliseVisee = 0; GameMain.mainPlayer.navigation.indicatorAstroId = avant; return avant <= 0 ? T("Itinéraire annulé") : T("Retour au cap précédent"); });
            return annonce;
        }

        private static string ItineraireBalise(string nom)
        {
            MarkerComponent m = ChercherBalise(nom);
            // The message distinguishes having no markers at all from having markers where none
            // matches the name.
            return m != null ? CapBalise(m.gid) : !Balises().Any() ? T("Tu n'as aucune balise holographique") : T("Je ne connais pas de balise de ce nom : {0}", nom);
        }

        // La veille de la balise visée : sa direction une fois arrivé sur sa
        // planète, puis son nom et son commentaire à moins de 40 mètres. La
        // station visée est suivie au même moment.
        public static void SuivreBalise(Action<int, string, string> dire)
        {
            // The station is checked on every call, before and regardless of the marker state.
            SuivreStation(dire);
            if (baliseVisee == 0) return;
            MarkerComponent m = baliseVueDans == GameMain.data ? GameMain.data.galacticDigital.GetMarker(baliseVisee) : null;
            int destination = GameMain.mainPlayer.navigation.indicatorAstroId;
            // Visée dans une autre partie, balise disparue, ou vol vers une
            // autre destination : elle n'est plus suivie.
            if (m == null || PlaneteBalise(m) == null || GameMain.mainPlayer.sailing && destination != m.astroId && (GameMain.localPlanet == null || GameMain.localPlanet.astroId != m.astroId)) { baliseVisee = 0; return; }
            // While the player is still travelling toward the right planet, following continues
            // silently.
            if (!SurPlace(m)) return;
            // Arrival within 40 m of ground distance ends the following. baliseVisee is cleared
            // before speaking, so the arrival is announced only once.
            if (DistanceSol(m) < BaliseAtteinte)
            {
                string commentaire = Commentaire(m);
                baliseVisee = 0;
                dire(170, "", NomBalise(m) + (commentaire == "" ? "" : ". " + commentaire));
                return;
            }
            // The on-site direction is spoken once, the first time a call finds the player on the
            // marker's planet.
            if (!baliseAnnoncee)
            {
                baliseAnnoncee = true;
                dire(169, "", NomBalise(m) + ", " + Direction(m));
            }
        }

        // La station visée : l'entité est relue à chaque observation, comme la
        // balise. Celle qui ne répond plus n'est plus suivie.
        private static StationComponent StationVisee(out PlanetFactory f)
        {
            // The stored planet is read only when the station was chosen in the current game data;
            // after switching to another save, the result is null and following stops.
            PlanetData planete = stationVueDans == GameMain.data ? GameMain.galaxy.PlanetById(stationAstre) : null;
            f = planete != null ? planete.factory : null;
            // Index 0 and indexes at or beyond stationCursor are rejected before the pool is read.
            if (f == null || f.transport == null || stationVisee <= 0 || stationVisee >= f.transport.stationCursor) return null;
            StationComponent station = f.transport.stationPool[stationVisee];
            // A slot whose id no longer equals the stored number counts as gone, which rejects a
            // removed station.
            return station != null && station.id == stationVisee ? station : null;
        }

        private static Vector3 PosStation(PlanetFactory f, StationComponent s)
        {
            // The station's position comes from its entity in the factory entity pool.
            return f.entityPool[s.entityId].pos;
        }

        // L'itinéraire vers une station, en proposition : loin, le cap sur sa
        // planète ; posé sur elle, le guidage jusqu'à la station.
        private static string ProposerStation(PlanetFactory f, int station)
        {
            int astre = f.planet.astroId;
            string guide = Proposer(astre);
            // When Proposer has nothing to offer but the player stands on the station's planet, a
            // 40-second offer tied to the current game data is built here, ending with "Je te
            // guide ?". Off the planet, with nothing from Proposer, the function returns an empty
            // string and registers no offer.
            if (guide == "")
            {
                if (!SurPlace(astre)) return "";
                propositionPour = GameMain.data;
                propositionFin = DateTime.Now.AddSeconds(40);
                guide = T(". Je te guide ?");
            }
            proposition = () => CapStation(astre, station);
            return guide;
        }

        // Le cap sur une station : posé sur sa planète, on la suit et on la
        // rappelle s'il y a de l'écart ; autrement, on pose le cap sur sa
        // planète (l'annulation rend ta destination d'avant).
        private static string CapStation(int astre, int station)
        {
            // These fields must be set before StationVisee is called, because it reads them to
            // find the station.
            stationAstre = astre; stationVisee = station; stationVueDans = GameMain.data;
            PlanetFactory f;
            StationComponent s = StationVisee(out f);
            if (s == null) { stationVisee = 0; return T("Cette station n'existe plus"); }
            // On site, the announcement below counts as the first one. The reminder clock and the
            // reference distance start from this moment.
            stationAnnoncee = SurPlace(astre);
            if (stationAnnoncee)
            {
                stationRappel = DateTime.Now.AddSeconds(RappelStation);
                stationDistance = DistanceSol(PosStation(f, s));
                Retenir(() => { stationVisee = 0; return T("Je laisse tomber la station"); });
                return T("Station {0}", station) + ", " + Direction(PosStation(f, s));
            }
            // As with markers, the previous destination is saved first so the undo can put it
            // back.
            int avant = GameMain.mainPlayer.navigation.indicatorAstroId;
            string annonce = T("Station {0}", station) + ". " + PoserCap(astre);
            Retenir(() => { stationVisee = 0; GameMain.mainPlayer.navigation.indicatorAstroId = avant; return avant <= 0 ? T("Itinéraire annulé") : T("Retour au cap précédent"); });
            return annonce;
        }

        // La station visée, une fois posé sur sa planète : annoncée dès
        // l'arrivée, puis rappelée quand le délai est passé et que la distance
        // a assez changé. Elle n'est plus suivie à moins de 40 mètres.
        private static void SuivreStation(Action<int, string, string> dire)
        {
            // Each later step depends on the state set by CapStation; once stationVisee is 0,
            // nothing further runs.
            if (stationVisee == 0) return;
            if (stationVueDans != GameMain.data) { stationVisee = 0; return; }
            int destination = GameMain.mainPlayer.navigation.indicatorAstroId;
            // Flying toward another destination, while not on the station's planet, drops the
            // station.
            if (GameMain.mainPlayer.sailing && destination != stationAstre && (GameMain.localPlanet == null || GameMain.localPlanet.astroId != stationAstre))
            { stationVisee = 0; return; }
            // Until the player lands on the station's planet, following waits without speaking.
            if (!SurPlace(stationAstre)) return;
            PlanetFactory f;
            StationComponent s = StationVisee(out f);
            if (s == null) { stationVisee = 0; return; }
            // The number is copied now because stationVisee is cleared before the arrival message
            // is spoken.
            int numero = stationVisee;
            Vector3 ou = PosStation(f, s);
            double distance = DistanceSol(ou);
            // Within 40 m the station number is announced once and the station stops being
            // followed.
            if (distance < StationAtteinte) { stationVisee = 0; dire(181, "", numero.ToString()); return; }
            // After the first announcement, a reminder needs both conditions: the RappelStation
            // delay has passed and the distance has changed by at least EcartStation since the
            // last report. The first announcement, when stationAnnoncee is false, is spoken at
            // once.
            if (stationAnnoncee && (DateTime.Now < stationRappel || Math.Abs(distance - stationDistance) < EcartStation)) return;
            stationAnnoncee = true;
            stationRappel = DateTime.Now.AddSeconds(RappelStation);
            stationDistance = distance;
            dire(180, "", numero + ", " + Direction(ou));
        }

        // Les nombres des fiches sont écrits en invariant.
        private static string V(float v)
        {
            // Prints at most two decimals without trailing zeros, with a dot as separator whatever
            // the language: 1.234 gives "1.23" and 2 gives "2".
            return v.ToString("0.##", CultureInfo.InvariantCulture);
        }

        private static string V(Vector3 v)
        {
            // A vector is written as its three coordinates separated by spaces.
            return V(v.x) + " " + V(v.y) + " " + V(v.z);
        }

        // La fiche technique : recettes, objets et bâtiments dont le nom
        // ressemble à celui demandé, et la prolifération quand on demande tout.
        internal static string Fiche(string quoi, string nom)
        {
            // Builds a plain-text sheet that starts with the game version. Each section begins
            // with a bracketed header naming its columns.
            StringBuilder r = new StringBuilder("FICHE TECHNIQUE " + GameConfig.gameVersion.ToFullString() + "\n");
            bool enPartie = EnPartie();
            // The recipe section appears when quoi is empty or "recettes"; nom filters every
            // section through Contient.
            if (quoi == "" || quoi == "recettes")
            {
                r.Append("[recettes] numéro | nom | type de machine | entrées > sorties | secondes à vitesse 1 | options\n");
                foreach (RecipeProto recette in LDB.recipes.dataArray.OrderBy(TypeRecette).ThenBy(RangRecette))
                {
                    // Null entries in the recipe table are skipped along with non-matching names.
                    if (recette == null || !Contient(recette.name, nom)) continue;
                    r.Append(recette.ID).Append(" | ").Append(recette.name).Append(" | ").Append(recette.Type).Append(" | ")
                        .Append(Quantites(recette.Items, recette.ItemCounts)).Append(" > ").Append(Quantites(recette.Results, recette.ResultCounts))
                        .Append(" | ").Append(V(recette.TimeSpend / 60f)).Append(recette.productive ? " | bonus de produits" : " | vitesse seulement").Append(recette.Handcraft ? ", à la main" : "");
                    // Recipes are marked as locked only inside a game; outside one, history is not
                    // checked.
                    if (enPartie && !GameMain.history.RecipeUnlocked(recette.ID)) r.Append(", pas débloquée");
                    r.Append('\n');
                }
            }
            // Items appear for every quoi except "recettes". "batiments" keeps only buildable
            // items and "objets" only non-buildable ones; any other value labels the section
            // without filtering.
            if (quoi != "recettes")
            {
                r.Append("[").Append(quoi == "" ? "objets et bâtiments" : quoi).Append("] numéro | nom | lignes de la fiche du jeu | mesures pour les plans\n");
                foreach (ItemProto objet in LDB.items.dataArray.OrderBy(Constructible).ThenBy(RangObjet))
                {
                    // The same null check and name filter as for recipes, plus the building/object
                    // split.
                    if (objet == null || !Contient(objet.name, nom) || quoi == "batiments" && !objet.CanBuild || quoi == "objets" && objet.CanBuild) continue;
                    r.Append(objet.ID).Append(" | ").Append(objet.name).Append(" | ").Append(LignesDuJeu(objet)).Append(" | pile ").Append(objet.StackSize);
                    // Building measurements are added only when the item can be built and has a
                    // prefab description.
                    if (objet.CanBuild && objet.prefabDesc != null) r.Append(Mesures(objet));
                    r.Append('\n');
                }
            }
            if (quoi == "")
            {
                r.Append("[prolifération] niveau | produits en plus | vitesse en plus | courant\n");
                // Starts at level 1 and stops at the shortest of the three tables, so no index
                // goes past any of them.
                for (int niveau = 1; niveau < Cargo.incTableMilli.Length && niveau < Cargo.accTableMilli.Length && niveau < Cargo.powerTableRatio.Length; niveau++)
                    r.Append(niveau).Append(" | ").Append(Pct(Cargo.incTableMilli[niveau])).Append(" | ").Append(Pct(Cargo.accTableMilli[niveau])).Append(" | x").Append(V((float)Cargo.powerTableRatio[niveau])).Append('\n');
            }
            return r.ToString();
        }

        private static string Quantites(int[] objets, int[] nombres)
        {
            // Pairs each item id with the count at the same index. The counts array must be at
            // least as long as the items array, and empty arrays give an empty string.
            return string.Join(" + ", objets.Select((id, i) => nombres[i] + " " + NomObjet(id)).ToArray());
        }

        // Les lignes de la fiche que le jeu affiche sur l'objet. GetPropValue
        // écrit dans le tampon qu'on lui donne.
        private static string LignesDuJeu(ItemProto p)
        {
            List<string> lignes = new List<string>();
            // One buffer is reused for every field and handed to GetPropValue each time.
            StringBuilder tampon = new StringBuilder("         ", 12);
            // An item with no DescFields gives an empty string.
            for (int i = 0; p.DescFields != null && i < p.DescFields.Length; i++)
                try
                {
                    string v = p.GetPropValue(i, tampon, 0);
                    // Line breaks inside a value are flattened, so each item stays on a single
                    // line of the sheet.
                    if (!string.IsNullOrEmpty(v)) lignes.Add(p.GetPropName(i) + " " + v.Trim().Replace("\r", "").Replace("\n", " "));
                }
                catch (Exception) { }
            return string.Join("; ", lignes.ToArray());
        }

        // Les mesures d'un bâtiment pour les plans : son modèle, sa case de
        // plan, ses collisions, ses ports et places de trieuse, ses vitesses,
        // son courant, sa station, son empilement et ses points de pose.
        private static string Mesures(ItemProto p)
        {
            PrefabDesc d = p.prefabDesc;
            StringBuilder r = new StringBuilder();
            r.Append(", modèle ").Append(p.ModelIndex);
            // The blueprint box is printed only when it is non-zero.
            if (d.blueprintBoxSize.sqrMagnitude > 0f)
                r.Append(", case de plan ").Append(V(d.blueprintBoxSize.x)).Append(" x ").Append(V(d.blueprintBoxSize.y));
            if (d.buildColliders != null && d.buildColliders.Length > 0)
                r.Append(", collision (centre / demi-taille) ").Append(string.Join(" ; ", d.buildColliders.Take(4).Select(c => V(c.pos) + " / " + V(c.ext)).ToArray()));
            if (d.portPoses != null && d.portPoses.Length > 0) r.Append(", ports convoyeur ").Append(string.Join(" ; ", d.portPoses.Select(x => V(x.position)).ToArray()));
            if (d.slotPoses != null && d.slotPoses.Length > 0) r.Append(", places de trieuse ").Append(string.Join(" ; ", d.slotPoses.Select(x => V(x.position)).ToArray()));
            // beltSpeed is multiplied by 6 to give items per second.
            if (d.isBelt) r.Append(", convoyeur ").Append(d.beltSpeed * 6).Append(" objets par seconde");
            if (d.isInserter) r.Append(", trieuse stt ").Append(d.inserterSTT).Append(" délai ").Append(d.inserterDelay).Append(" pile ").Append(d.inserterStackSize);
            // Speeds are divided by 10000, so a value of 10000 prints as 1.
            if (d.isAssembler) r.Append(", vitesse ").Append(V(d.assemblerSpeed / 10000f)).Append(" type ").Append(d.assemblerRecipeType);
            if (d.isLab) r.Append(", labo vitesse ").Append(V(d.labAssembleSpeed / 10000f));
            if (d.isPowerNode) r.Append(", liaison ").Append(V(d.powerConnectDistance)).Append(" m, couverture ").Append(V(d.powerCoverRadius)).Append(" m");
            // Per-tick energy is multiplied by 60 and divided by 1000 to give kW. For example,
            // 2000 per tick gives 2000 × 60 / 1000 = 120 kW.
            if (d.isPowerConsumer) r.Append(", courant ").Append(V(d.workEnergyPerTick * 60L / 1000f)).Append(" kW, au repos ").Append(V(d.idleEnergyPerTick * 60L / 1000f)).Append(" kW");
            if (d.isPowerGen) r.Append(", produit ").Append(V(d.genEnergyPerTick * 60L / 1000f)).Append(" kW");
            if (d.isStation) r.Append(", station ").Append(d.stationMaxItemKinds).Append(" objets de ").Append(d.stationMaxItemCount);
            if (d.multiLevel) r.Append(", empilable, étage ").Append(V(d.lapJoint));
            if (d.landPoints != null && d.landPoints.Length > 0) r.Append(", points sur le sol ").Append(string.Join(" ; ", d.landPoints.Select(x => V(x)).ToArray()));
            if (d.waterPoints != null && d.waterPoints.Length > 0) r.Append(", points sur l'eau ").Append(string.Join(" ; ", d.waterPoints.Select(x => V(x)).ToArray()));
            if (d.allowBuildInWater) r.Append(", se pose dans l'eau");
            return r.ToString();
        }

        // Les trous laissés par les bases ennemies rasées sur la planète. Ceux
        // qu'un générateur géothermique exploite restent ouverts.
        private static List<int> TrousOuverts(PlanetFactory f)
        {
            // No factory, or no enemy system, gives an empty list.
            List<int> trous = new List<int>();
            if (f == null || f.enemySystem == null) return trous;
            HashSet<int> retires = new HashSet<int>();
            PowerSystem alim = f.powerSystem;
            // Only live generator slots (id equal to index) that are geothermal and sit on a ruin
            // are counted. Their ruins are kept out of the result so a working generator is not
            // covered over.
            for (int i = 1; alim != null && i < alim.genCursor; i++)
                if (alim.genPool[i].id == i && alim.genPool[i].geothermal && alim.genPool[i].baseRuinId > 0)
                    retires.Add(alim.genPool[i].baseRuinId);
            // Slot 0 is skipped and slots up to cursor are read. A slot counts only if its id
            // matches its index.
            for (int i = 1; i < f.enemySystem.bases.cursor; i++)
            {
                DFGBaseComponent b = f.enemySystem.bases.buffer[i];
                // The ruin id must be in range and its slot must still hold that ruin. The
                // returned ids are ruin ids, which RemoveBasePit receives later.
                if (b != null && b.id == i && b.ruinId > 0 && !retires.Contains(b.ruinId) && BaseRasee(f, b) && b.ruinId < f.ruinCursor && f.ruinPool[b.ruinId].id == b.ruinId)
                    trous.Add(b.ruinId);
            }
            return trous;
        }

        // Les fondations que tu as : dans l'inventaire et en main.
        private static long Fondations(Player joueur)
        {
            // The stack held in hand is added only when it is the foundation item.
            return joueur.package.GetItemCount(Fondation) + (joueur.inhandItemId == Fondation ? joueur.inhandItemCount : 0);
        }

        // Compte les trous de la planète posée et propose de les reboucher,
        // avec ce que tu as de fondations et de sable.
        private static string Reboucher()
        {
            PlanetData planete = GameMain.localPlanet;
            Player joueur = GameMain.mainPlayer;
            // Requires the player to be landed on a planet with a factory; in flight, the player
            // is asked to land first.
            if (planete == null || planete.factory == null || joueur == null || joueur.sailing) return T("Pose-toi sur la planète d'abord.");
            List<int> trous = TrousOuverts(planete.factory);
            if (trous.Count == 0) return T("Aucun trou à reboucher sur {0}.", planete.displayName);
            // The offer is tied to the current game data and expires 40 seconds from now.
            propositionPour = GameMain.data;
            propositionFin = DateTime.Now.AddSeconds(40);
            proposition = () => ReboucherMaintenant(planete);
            // Chooses singular or plural from the count. The stock of foundations and sand is
            // reported so the player can judge before accepting.
            return (trous.Count > 1 ? T("{0} trous sur {1}.", trous.Count, planete.displayName) : T("{0} trou sur {1}.", trous.Count, planete.displayName))
                + T(" Tu as {0} fondations et {1} de sable. Je rebouche ?", N(Fondations(joueur)), N(joueur.sandCount));
        }

        // Rebouche les trous avec l'outil de terrassement du jeu, jusqu'au
        // premier qu'il ne peut pas boucher, et dit ce que ça a coûté.
        private static string ReboucherMaintenant(PlanetData planete)
        {
            Player joueur = GameMain.mainPlayer;
            // The offer may be accepted after the player has left the planet, so the planet is
            // checked again here and nothing is done if it changed.
            if (GameMain.localPlanet != planete || planete.factory == null || joueur.sailing) return T("Tu as quitté la planète. Rien n'est rebouché.");
            BuildTool_Reform outil = joueur.controller.actionBuild.reformTool;
            // The game's terrain tool must exist and be bound to this same factory.
            if (outil == null || outil.factory != planete.factory) return T("L'outil de terrassement du jeu n'est pas prêt. Rien n'est rebouché.");
            // Pits are counted again at acceptance, because they may have changed since the offer
            // was made.
            List<int> trous = TrousOuverts(planete.factory);
            if (trous.Count == 0) return T("Aucun trou à reboucher sur {0}.", planete.displayName);
            long fondationsAvant = Fondations(joueur), sableAvant = joueur.sandCount;
            int rebouches = 0;
            foreach (int id in trous)
            {
                // The loop stops at the first pit the tool refuses, so any pits after it stay
                // open.
                if (!outil.RemoveBasePit(id)) break;
                rebouches++;
            }
            // The cost is the drop in foundations and sand between before and after, so it covers
            // whatever the tool actually consumed.
            long foundationsPassees = fondationsAvant - Fondations(joueur), sablePasse = sableAvant - joueur.sandCount;
            string facture = T(" Coût : {0} fondations et {1} de sable.", N(foundationsPassees), N(sablePasse));
            // A full success picks singular or plural. A partial result gives "filled out of
            // total" and blames lack of foundations or sand.
            return rebouches == trous.Count ? (rebouches > 1 ? T("{0} trous rebouchés.", rebouches) : T("Trou rebouché.")) + facture : T("{0} trous rebouchés sur {1}. Il manque des fondations ou du sable.", rebouches, trous.Count) + facture;
        }

        // La langue des réponses et des nombres : celle qu'on a choisie, sinon
        // celle du jeu, et le français à défaut.
        internal static string Langue
        {
            get
            {
                // A language chosen with ChoisirLangue always wins over the game's language.
                if (langue != "") return langue;
                // Game languages are checked in a fixed order, with English when localization is
                // loaded and French otherwise. Any exception during the check also gives French.
                try { return Localization.isZHCN ? "zh" : Localization.isFRFR ? "fr" : Localization.isDEDE ? "de" : Localization.isESES ? "es" : Localization.isJAJA ? "ja" : Localization.Loaded ? "en" : "fr"; }
                catch { return "fr"; }
            }
        }

        internal static string ChoisirLangue(string code)
        {
            code = (code ?? "").Trim().ToLowerInvariant();
            // The code becomes a folder name under DossierLangues, so codes that are empty or hold
            // characters invalid in file names are ignored. The current language is returned
            // either way.
            if (code != "" && code.IndexOfAny(Path.GetInvalidFileNameChars()) < 0) langue = code;
            return Langue;
        }

        internal static string DossierLangues()
        {
            // The Langues folder sits next to the mod's own assembly.
            return Path.Combine(Path.GetDirectoryName(typeof(Rapport).Assembly.Location), "Langues");
        }

        // Relu quand la langue change. Le français n'a pas de fichier de
        // traductions : la phrase est celle du code.
        private static void ChargerTraductions()
        {
            string l = Langue;
            // Reloads only when the language differs from the one last loaded; otherwise the
            // cached table and culture are kept.
            if (l == traductionsDe) return;
            traductionsDe = l;
            traductions = new Dictionary<string, string>();
            // The number culture is set for every language, including French, before the file
            // check. An unknown code maps to en-US, and failure falls back to the invariant
            // culture.
            try { affichage = CultureInfo.GetCultureInfo(l == "fr" ? "fr-FR" : l == "zh" ? "zh-CN" : l == "de" ? "de-DE" : l == "es" ? "es-ES" : l == "ja" ? "ja-JP" : "en-US"); }
            catch { affichage = CultureInfo.InvariantCulture; }
            string fichier = Path.Combine(Path.Combine(DossierLangues(), l), "Réponses.txt");
            // For French, or when the file is missing, the table stays empty, and T then returns
            // its input unchanged.
            if (l == "fr" || !File.Exists(fichier)) return;
            string source = null;
            foreach (string ligne in File.ReadAllLines(fichier, Encoding.UTF8))
            {
                string texte = ligne.TrimEnd('\r', '\n');
                // A usable line has a two-character code and a colon at index 2; blank lines and
                // lines starting with # are skipped.
                if (texte == "" || texte[0] == '#' || texte.Length < 3 || texte[2] != ':') continue;
                // Everything after the colon is trimmed of spaces, and a literal backslash-n
                // becomes a real line break.
                string valeur = texte.Substring(3).Trim(' ').Replace("\\n", "\n");
                // An "fr:" line sets the source and the next non-French line gives its
                // translation, such as "fr: Trou rebouché." followed by "en: Hole filled.". The
                // pair then resets, and an empty translation is not stored.
                if (texte.StartsWith("fr:")) source = valeur;
                else if (source != null) { if (valeur != "") traductions[source] = valeur; source = null; }
            }
        }

        // La culture des nombres, celle de la langue.
        private static CultureInfo Affichage
        {
            get { ChargerTraductions(); return affichage; }
        }

        // Une phrase qu'on n'a pas traduite reste en français. Les espaces qui
        // la bordent tiennent à la phrase du code, pas à la traduction.
        internal static string T(string fr)
        {
            ChargerTraductions();
            // An empty table means French or no file, so the sentence is returned unchanged.
            if (traductions.Count == 0) return fr;
            // Keys are stored without surrounding spaces, so the lookup trims them too.
            string coeur = fr.Trim(' ');
            string dit;
            if (!traductions.TryGetValue(coeur, out dit)) return fr;
            // The spaces cut from each end are put back around the translation. For example, "
            // Coût : {0}" keeps its single leading space once translated.
            int avant = fr.Length - fr.TrimStart(' ').Length, apres = fr.Length - fr.TrimEnd(' ').Length;
            return fr.Substring(0, avant) + dit + fr.Substring(fr.Length - apres);
        }
    }
}
