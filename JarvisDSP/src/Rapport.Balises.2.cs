/*
 * Turns game state into short spoken replies, written in French and passed through T for
 * translation. Holographic markers are found, sorted by distance, listed, and described by ground
 * distance and camera-relative direction. Routes are offered through the shared proposition
 * delegate. CapBalise and CapStation store a target in static fields together with the
 * GameMain.data it came from, and SuivreBalise polls those fields to announce landing and arrival.
 * The same class builds a technical sheet from the game's prototype tables, counts and fills pits
 * left by razed enemy bases with the game's reform tool, and loads reply translations from text
 * files.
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
    internal static partial class Rapport
    {
        /// <summary>
        /// Splits on | = ; * tab and line breaks, drops the empty pieces and rejoins them with
        /// single spaces, so "a|b\n" becomes "a b" and null becomes "". This keeps marker text from
        /// adding fields to the pipe-separated lines built in ListeBalises.
        /// </summary>
        static string Propre(string s) { return string.Join(" ", (s ?? "").Split("|=;*\t\r\n".ToCharArray(), StringSplitOptions.RemoveEmptyEntries)).Trim(); }
        static string NomBalise(MarkerComponent m)
        {
            // Falls back from the name to the word, then to a numbered label, so a marker never
            // gets an empty name.
            string n = Propre(m.name);
            if (n == "") n = Propre(m.word);
            return n != "" ? n : T("numéro {0}", m.id);
        }
        /// <summary>Vrai quand le joueur est posé sur l'astre de la balise et que son usine existe.</summary>
        static bool SurPlace(MarkerComponent m) { return SurPlace(m.astroId); }
        /// <summary>
        /// All of these must hold: the local planet is the given astro, its factory is loaded, and
        /// the player is not sailing. Code that reads localPlanet or ground distances relies on
        /// this check first.
        /// </summary>
        static bool SurPlace(int astre) { return GameMain.localPlanet != null && GameMain.localPlanet.astroId == astre && GameMain.localPlanet.factory != null && !GameMain.mainPlayer.sailing; }
        /// <summary>Distance au sol, par l'angle entre le joueur et le point, sur le rayon de la planète.</summary>
        static double DistanceSol(MarkerComponent m) { return DistanceSol(PosBalise(m)); }
        static double DistanceSol(UnityEngine.Vector3 p)
        {
            // Arc length: the angle in degrees between the player and point vectors, which are
            // measured from the planet centre, converted to radians and multiplied by the radius.
            // For example, 90° on a radius of 200 gives about 314 m.
            return Vector3.Angle(GameMain.mainPlayer.position, p) * Math.PI / 180.0 * GameMain.localPlanet.realRadius;
        }
        /// <summary>Distance d'une balise : la vraie sur place, sinon entre les deux astres.</summary>
        static double EloignementBalise(MarkerComponent m)
        {
            // Off-planet markers get 100000 plus the space distance between their planet and the
            // player. While ground distances stay below 100000, markers on the current planet sort
            // ahead of all others.
            if (!SurPlace(m)) return 100000 + (PlaneteBalise(m).uPosition - GameMain.mainPlayer.uPosition).magnitude;
            return DistanceSol(m);
        }
        /// <summary>Le côté où est la cible, par rapport à la caméra.</summary>
        public static string Cote(double angle)
        {
            // The sign picks the side (positive means right) and the absolute value picks a band
            // at 25, 65, 115 and 155 degrees. For example, -80 gives "à gauche" and 130 gives
            // "derrière, à droite".
            double a = Math.Abs(angle);
            string cote = angle > 0 ? T("à droite") : T("à gauche");
            if (a < 25) return T("droit devant");
            if (a < 65) return T("devant, {0}", cote);
            if (a < 115) return cote;
            if (a < 155) return T("derrière, {0}", cote);
            return T("derrière toi");
        }
        /// <summary>Distance et direction d'un point à la surface.</summary>
        static string Direction(MarkerComponent m) { return Direction(PosBalise(m)); }
        static string Direction(UnityEngine.Vector3 cible)
        {
            Vector3 mon = GameMain.mainPlayer.position;
            Vector3 zenith = mon.normalized;
            // Rounds to the nearest 10 m with a floor of 10. For example, 347 gives 350 and 3
            // gives 10.
            double d = Math.Max(10, Math.Round(DistanceSol(cible) / 10) * 10);
            string r = T("à {0} mètres", N(d));
            // With no game camera, only the distance is spoken.
            if (GameCamera.main == null) return r;

            Transform cam = GameCamera.main.transform;
            // Both the view direction and the target offset are flattened onto the ground plane at
            // the player, whose normal is the player's own position direction.
            Vector3 devant = Vector3.ProjectOnPlane(cam.forward, zenith);
            Vector3 vers = Vector3.ProjectOnPlane(cible - mon, zenith);
            // When looking almost straight down, the flattened forward vector is too short to be
            // reliable, so the camera's up vector stands in for it.
            if (devant.magnitude < 0.2f) devant = Vector3.ProjectOnPlane(cam.up, zenith);
            double angle = Vector3.Angle(devant, vers);
            // Vector3.Angle has no sign. The cross product's component along the zenith is
            // positive when the target lies to the right in Unity's left-handed axes, so a
            // negative value becomes a left (negative) angle for Cote.
            if (Vector3.Dot(Vector3.Cross(devant, vers), zenith) < 0) angle = -angle;
            return r + ", " + Cote(angle);
        }
        static MarkerComponent ChercherBalise(string nom)
        {
            // The list is sorted by EloignementBalise, so every lookup below returns the nearest
            // match, and "proche" simply returns the nearest marker, or null when there is none.
            List<MarkerComponent> liste = Balises().OrderBy(m => EloignementBalise(m)).ToList();
            if (nom == "proche") return liste.FirstOrDefault();
            // An exact match on the name or the word comes first. A containment match is used only
            // when no exact match exists.
            return liste.FirstOrDefault(m => Simple(NomBalise(m)) == Simple(nom) || (Propre(m.word) != "" && Simple(Propre(m.word)) == Simple(nom))) ??
                   liste.FirstOrDefault(m => Contient(NomBalise(m), nom));
        }
        static string Commentaire(MarkerComponent m)
        {
            // Uses the marker's note, cleaned and cut to 150 characters, or "" when the marker has
            // none.
            string texte = m.todo == null ? "" : Propre(m.todo.content);
            return texte.Length > 150 ? texte.Substring(0, 150) : texte;
        }
        /// <summary>Les balises regroupées par astre ; le détail s'obtient en demandant une balise par son nom.</summary>
        static string ListeBalises(Dictionary<string, string> a)
        {
            List<MarkerComponent> liste = Balises().ToList();
            // The "noms" option lists each distinct name, plus a "word|name" line for markers that
            // have a word.
            if (Arg(a, "noms", "") != "")
            {
                return "BALISES\n" + string.Join("\n", liste.SelectMany(m => new[] { NomBalise(m), Propre(m.word) == "" ? "" : Propre(m.word) + "|" + NomBalise(m) })
                    .Where(x => x != "").Distinct().ToArray());
            }
            if (liste.Count == 0) return "BALISES\n" + T("Tu n'as aucune balise holographique");
            string defaut = Arg(a, "ou", "");
            // The "ou" option describes a single marker. "visee" means the current target, but
            // only if it was chosen in this same game; otherwise the nearest marker is used.
            if (defaut != "")
            {
                MarkerComponent d = defaut == "visee" ? (baliseVueDans == GameMain.data ? GameMain.data.galacticDigital.GetMarker(baliseVisee) : null) ?? ChercherBalise("proche")
                                                      : ChercherBalise(defaut);
                if (d == null) return "BALISES\n" + T("Je ne connais pas de balise de ce nom : {0}", defaut);
                string c = Commentaire(d);
                // On the marker's planet, the reply gives distance and direction. Elsewhere it
                // gives the planet name and appends a route offer.
                return "BALISES\n" + T("Balise {0}", NomBalise(d)) + (SurPlace(d) ? ", " + Direction(d) : T(", sur {0}", PlaneteBalise(d).displayName)) +
                       (c == "" ? "" : ". " + c) + (SurPlace(d) ? "" : ProposerBalise(d));
            }
            // Markers whose attractsDFRelay flag is set are repeated in a closing warning.
            List<string> relais = liste.Where(m => m.attractsDFRelay).Select(m => NomBalise(m)).ToList();
            // Groups markers by astro, largest group first, with at most 4 planets and 8 names per
            // planet. For example, 11 markers on one planet give 8 names followed by " et 3
            // autres".
            return "BALISES\n" + (liste.Count > 1 ? T("{0} balises. ", liste.Count) : T("{0} balise. ", liste.Count)) + string.Join(". ", liste.GroupBy(m => m.astroId).OrderByDescending(g => g.Count())
                .Select(g => T("Sur {0} : {1}", PlaneteBalise(g.First()).displayName, string.Join(", ", g.Select(m => NomBalise(m)).Take(8).ToArray())) +
                     (g.Count() > 8 ? T(" et {0} autres", g.Count() - 8) : "")).Take(4).ToArray()) +
                   (relais.Count == 0 ? "" : T(". Attention, réglée pour attirer les relais : {0}", string.Join(", ", relais.ToArray())));
        }

        static string ProposerBalise(MarkerComponent m)
        {
            // Only the gid is captured, so accepting the offer later looks the marker up again and
            // catches a deletion.
            int gid = m.gid;
            string p = Proposer(m.astroId);
            // The proposition is set only when Proposer returned an offer text.
            if (p != "") proposition = () => CapBalise(gid);
            return p;
        }
        /// <summary>Vise la balise ; hors de son astre, pose le cap et retient de quoi revenir au cap précédent.</summary>
        static string CapBalise(int gid)
        {
            MarkerComponent m = GameMain.data.galacticDigital.GetMarker(gid);
            // The marker may have been removed between the offer and its acceptance.
            if (m == null) return T("Cette balise n'existe plus");
            baliseVisee = gid;
            // The target is tied to the current game data, so SuivreBalise and ListeBalises ignore
            // it after a load.
            baliseVueDans = GameMain.data;
            // Already on the planet, the direction is given right here, so SuivreBalise must not
            // repeat its landing announcement.
            baliseAnnoncee = SurPlace(m);
            if (SurPlace(m))
            {
                // Retenir receives a closure that clears the target and returns the message to
                // speak.
                Retenir(() => { baliseVisee = 0; return T("Je laisse tomber la balise"); });
                return T("Balise {0}", NomBalise(m)) + ", " + Direction(m);
            }
            // The previous navigation indicator is kept so that the closure can restore it. Zero
            // or less means there was no route, and the reply becomes "Itinéraire annulé".
            int avant = GameMain.mainPlayer.navigation.indicatorAstroId;
            string r = T("Balise {0}", NomBalise(m)) + ". " + PoserCap(m.astroId);
            Retenir(() => { baliseVisee = 0; GameMain.mainPlayer.navigation.indicatorAstroId = avant; return avant > 0 ? T("Retour au cap précédent") : T("Itinéraire annulé"); });
            return r;
        }
        static string ItineraireBalise(string nom)
        {
            MarkerComponent m = ChercherBalise(nom);
            if (m != null) return CapBalise(m.gid);
            // Separates "no markers at all" from "no marker by that name".
            if (!Balises().Any()) return T("Tu n'as aucune balise holographique");
            return T("Je ne connais pas de balise de ce nom : {0}", nom);
        }
        /// <summary>Suit la station puis la balise visées : annonce la direction à l'arrivée sur l'astre, puis l'arrivée à la balise.</summary>
        public static void SuivreBalise(Action<int, string, string> dire)
        {
            // The station target is followed first on every call, independently of the marker
            // target.
            SuivreStation(dire);
            if (baliseVisee == 0) return;
            // A target chosen in another game data is treated as gone.
            MarkerComponent m = baliseVueDans == GameMain.data ? GameMain.data.galacticDigital.GetMarker(baliseVisee) : null;
            int cap = GameMain.mainPlayer.navigation.indicatorAstroId;
            // Drops the target when the marker or its planet has vanished, or when the player
            // sails with a course set to another astro while not standing on the marker's planet.
            if (m == null || PlaneteBalise(m) == null ||
                (GameMain.mainPlayer.sailing && cap != m.astroId && (GameMain.localPlanet == null || GameMain.localPlanet.astroId != m.astroId)))
            { baliseVisee = 0; return; }
            // While still travelling, the target is kept and nothing is said.
            if (!SurPlace(m)) return;
            // Within 40 m the arrival is spoken with the marker's note, and the target is cleared
            // so it fires once.
            if (DistanceSol(m) < 40)
            {
                string c = Commentaire(m);
                baliseVisee = 0;
                dire(170, "", NomBalise(m) + (c == "" ? "" : ". " + c));
            }
            else if (!baliseAnnoncee)
            {
                // On landing, the direction is spoken a single time, and the flag blocks any
                // repeat.
                baliseAnnoncee = true;
                dire(169, "", NomBalise(m) + ", " + Direction(m));
            }
        }
        /// <summary>La station visée, ou null quand la partie, la planète, l'usine ou la station n'existent plus.</summary>
        static StationComponent StationVisee(out PlanetFactory f)
        {
            // The planet is only looked up when the station was chosen in the current game data.
            PlanetData planete = stationVueDans == GameMain.data ? GameMain.galaxy.PlanetById(stationAstre) : null;
            f = planete == null ? null : planete.factory;
            // The index must lie between 1 and stationCursor - 1. Index 0 or out-of-range values
            // give null.
            if (f == null || f.transport == null || stationVisee <= 0 || stationVisee >= f.transport.stationCursor) return null;
            StationComponent st = f.transport.stationPool[stationVisee];
            // A slot whose id no longer equals its index is treated as removed.
            return st == null || st.id != stationVisee ? null : st;
        }
        /// <summary>
        /// The station's position is that of its entity in the same factory.
        /// </summary>
        static UnityEngine.Vector3 PosStation(PlanetFactory f, StationComponent s) { return f.entityPool[s.entityId].pos; }
        /// <summary>Propose de guider vers la station, même quand le joueur est déjà sur sa planète.</summary>
        static string ProposerStation(PlanetFactory f, int station)
        {
            int astre = f.planet.astroId;
            string p = Proposer(astre);
            // When Proposer offers nothing but the player is already on the station's planet, this
            // method opens a 40 s proposition window itself and asks "Je te guide ?".
            if (p == "")
            {
                // Not on the planet and nothing from Proposer means no offer, and the proposition
                // is left untouched.
                if (!SurPlace(astre)) return "";
                propositionPour = GameMain.data; propositionFin = DateTime.Now.AddSeconds(40);
                p = T(". Je te guide ?");
            }
            proposition = () => CapStation(astre, station);
            return p;
        }
        static string CapStation(int astre, int station)
        {
            // These fields must be set before StationVisee, which reads them to find the station.
            stationAstre = astre; stationVisee = station; stationVueDans = GameMain.data;
            PlanetFactory f;
            StationComponent s = StationVisee(out f);
            if (s == null) { stationVisee = 0; return T("Cette station n'existe plus"); }
            // On the planet, the direction is spoken now. The reminder timer and the last distance
            // are recorded so that SuivreStation waits before repeating it.
            stationAnnoncee = SurPlace(astre);
            if (stationAnnoncee)
            {
                stationRappel = DateTime.Now.AddSeconds(RappelStation);
                stationDistance = DistanceSol(PosStation(f, s));
                Retenir(() => { stationVisee = 0; return T("Je laisse tomber la station"); });
                return T("Station {0}", station) + ", " + Direction(PosStation(f, s));
            }
            // Off the planet, this works like CapBalise: a course is set, and the closure restores
            // the previous indicator.
            int avant = GameMain.mainPlayer.navigation.indicatorAstroId;
            string r = T("Station {0}", station) + ". " + PoserCap(astre);
            Retenir(() => { stationVisee = 0; GameMain.mainPlayer.navigation.indicatorAstroId = avant; return avant > 0 ? T("Retour au cap précédent") : T("Itinéraire annulé"); });
            return r;
        }
        /// <summary>Sur place, redit la direction au plus toutes les 15 s, et seulement si la distance a changé de 50 mètres.</summary>
        static void SuivreStation(Action<int, string, string> dire)
        {
            if (stationVisee == 0) return;
            // A station chosen in another game data is dropped.
            if (stationVueDans != GameMain.data) { stationVisee = 0; return; }
            int cap = GameMain.mainPlayer.navigation.indicatorAstroId;
            // Sailing toward a different astro, away from the station's planet, abandons the
            // station.
            if (GameMain.mainPlayer.sailing && cap != stationAstre && (GameMain.localPlanet == null || GameMain.localPlanet.astroId != stationAstre)) { stationVisee = 0; return; }
            if (!SurPlace(stationAstre)) return;
            PlanetFactory f;
            StationComponent s = StationVisee(out f);
            if (s == null) { stationVisee = 0; return; }
            int numero = stationVisee;
            UnityEngine.Vector3 pos = PosStation(f, s);
            double d = DistanceSol(pos);
            // Within 40 m, the station number is announced once and the target is cleared.
            if (d < 40) { stationVisee = 0; dire(181, "", numero.ToString()); return; }
            if (stationAnnoncee)
            {
                // After the first announcement, a repeat needs both the reminder time to have
                // passed and the distance to have changed by at least EcartStation. A smaller move
                // stays silent even once the timer has run out.
                if (DateTime.Now < stationRappel || Math.Abs(d - stationDistance) < EcartStation) return;
            }
            // When not yet announced, for example on first landing, the announcement is immediate
            // and the timer and distance are reset.
            stationAnnoncee = true;
            stationRappel = DateTime.Now.AddSeconds(RappelStation);
            stationDistance = d;
            dire(180, "", numero + ", " + Direction(pos));
        }

        /// <summary>Les valeurs d'une fiche, en InvariantCulture.</summary>
        static string V(float v) { return v.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture); }
        /// <summary>
        /// Writes a vector as three invariant numbers separated by spaces, for example "1.5 0 -2".
        /// </summary>
        static string V(UnityEngine.Vector3 v) { return V(v.x) + " " + V(v.y) + " " + V(v.z); }
        /// <summary>Les données du jeu sur les recettes, objets, bâtiments et la prolifération.</summary>
        internal static string Fiche(string quoi, string nom)
        {
            StringBuilder t = new StringBuilder();
            // Each sheet starts with the game's full version string.
            t.Append("FICHE TECHNIQUE " + GameConfig.gameVersion.ToFullString() + "\n");
            // Only inside a loaded game are locked recipes flagged.
            bool partie = EnPartie();

            // An empty kind means the full sheet: recipes, items and proliferation.
            if (quoi == "" || quoi == "recettes")
            {
                t.Append("[recettes] numéro | nom | type de machine | entrées > sorties | secondes à vitesse 1 | options\n");
                // Recipes are sorted by machine type, then ID, and filtered on the name through
                // Contient.
                foreach (RecipeProto r in LDB.recipes.dataArray.OrderBy(x => x.Type).ThenBy(x => x.ID))
                {
                    if (r == null || !Contient(r.name, nom)) continue;
                    // TimeSpend is divided by 60 to give seconds at speed 1, so 120 prints "2".
                    t.Append(r.ID).Append(" | ").Append(r.name).Append(" | ").Append(r.Type).Append(" | ").Append(Quantites(r.Items, r.ItemCounts))
                     .Append(" > ").Append(Quantites(r.Results, r.ResultCounts)).Append(" | ").Append(V(r.TimeSpend / 60f))
                     .Append(r.productive ? " | bonus de produits" : " | vitesse seulement").Append(r.Handcraft ? ", à la main" : "");
                    if (partie && !GameMain.history.RecipeUnlocked(r.ID)) t.Append(", pas débloquée");
                    t.Append('\n');
                }
            }
            // Any kind other than "recettes" lists items. "batiments" keeps buildable ones and
            // "objets" keeps the rest. Any other value lists every item under that label.
            if (quoi != "recettes")
            {
                t.Append("[").Append(quoi == "" ? "objets et bâtiments" : quoi).Append("] numéro | nom | lignes de la fiche du jeu | mesures pour les plans\n");
                foreach (ItemProto p in LDB.items.dataArray.OrderBy(x => x.index).ThenBy(x => x.ID))
                {
                    if (p == null || !Contient(p.name, nom)) continue;
                    if (quoi == "batiments" && !p.CanBuild) continue;
                    if (quoi == "objets" && p.CanBuild) continue;
                    t.Append(p.ID).Append(" | ").Append(p.name).Append(" | ").Append(LignesDuJeu(p)).Append(" | pile ").Append(p.StackSize);
                    if (p.CanBuild && p.prefabDesc != null) t.Append(Mesures(p));
                    t.Append('\n');
                }
            }
            // The proliferation table appears only on the full sheet. It skips level 0 and stops
            // at the shortest of the three tables.
            if (quoi == "")
            {
                t.Append("[prolifération] niveau | produits en plus | vitesse en plus | courant\n");
                for (int i = 1; i < Cargo.incTableMilli.Length && i < Cargo.accTableMilli.Length && i < Cargo.powerTableRatio.Length; i++)
                    t.Append(i).Append(" | ").Append(Pct(Cargo.incTableMilli[i])).Append(" | ").Append(Pct(Cargo.accTableMilli[i])).Append(" | x").Append(V((float)Cargo.powerTableRatio[i])).Append('\n');
            }
            return t.ToString();
        }
        /// <summary>
        /// Ids and counts are paired by position. For example, ids [a, b] with counts [2, 1] print
        /// "2 A + 1 B", using names from NomObjet.
        /// </summary>
        static string Quantites(int[] objets, int[] nombres) { return string.Join(" + ", objets.Select((id, i) => nombres[i] + " " + NomObjet(id)).ToArray()); }
        static string LignesDuJeu(ItemProto p)
        {
            // une ligne par champ de la fiche du jeu, dans ses unités
            List<string> l = new List<string>();
            // One small buffer is reused for every GetPropValue call.
            StringBuilder tampon = new StringBuilder("         ", 12);
            for (int i = 0; p.DescFields != null && i < p.DescFields.Length; i++)
            {
                // A field whose value throws is skipped, and the other fields still appear.
                try
                {
                    string v = p.GetPropValue(i, tampon, 0);
                    // Line breaks are flattened so each item stays on a single line of the sheet.
                    if (!string.IsNullOrEmpty(v)) l.Add(p.GetPropName(i) + " " + v.Trim().Replace("\r", "").Replace("\n", " "));
                }
                catch (Exception) { }
            }
            return string.Join("; ", l.ToArray());
        }
        static string Mesures(ItemProto p)
        {
            PrefabDesc d = p.prefabDesc;
            StringBuilder t = new StringBuilder();
            t.Append(", modèle ").Append(p.ModelIndex);
            // The blueprint box appears only when it is non-zero.
            if (d.blueprintBoxSize.sqrMagnitude > 0) t.Append(", case de plan ").Append(V(d.blueprintBoxSize.x)).Append(" x ").Append(V(d.blueprintBoxSize.y));
            if (d.buildColliders != null && d.buildColliders.Length > 0)
                t.Append(", collision (centre / demi-taille) ").Append(string.Join(" ; ", d.buildColliders.Take(4).Select(c => V(c.pos) + " / " + V(c.ext)).ToArray()));
            if (d.portPoses != null && d.portPoses.Length > 0)
                t.Append(", ports convoyeur ").Append(string.Join(" ; ", d.portPoses.Select(x => V(x.position)).ToArray()));
            if (d.slotPoses != null && d.slotPoses.Length > 0)
                t.Append(", places de trieuse ").Append(string.Join(" ; ", d.slotPoses.Select(x => V(x.position)).ToArray()));
            // beltSpeed is multiplied by 6 to give items per second, so 1 prints 6.
            if (d.isBelt) t.Append(", convoyeur ").Append(d.beltSpeed * 6).Append(" objets par seconde");
            if (d.isInserter) t.Append(", trieuse stt ").Append(d.inserterSTT).Append(" délai ").Append(d.inserterDelay).Append(" pile ").Append(d.inserterStackSize);
            // Speeds are stored times 10000, so 10000 prints "1".
            if (d.isAssembler) t.Append(", vitesse ").Append(V(d.assemblerSpeed / 10000f)).Append(" type ").Append(d.assemblerRecipeType);
            if (d.isLab) t.Append(", labo vitesse ").Append(V(d.labAssembleSpeed / 10000f));
            if (d.isPowerNode) t.Append(", liaison ").Append(V(d.powerConnectDistance)).Append(" m, couverture ").Append(V(d.powerCoverRadius)).Append(" m");
            // Per-tick energy is multiplied by 60 and divided by 1000, so 5000 per tick prints
            // "300" kW.
            if (d.isPowerConsumer) t.Append(", courant ").Append(V(d.workEnergyPerTick * 60 / 1000f)).Append(" kW, au repos ").Append(V(d.idleEnergyPerTick * 60 / 1000f)).Append(" kW");
            if (d.isPowerGen) t.Append(", produit ").Append(V(d.genEnergyPerTick * 60 / 1000f)).Append(" kW");
            if (d.isStation) t.Append(", station ").Append(d.stationMaxItemKinds).Append(" objets de ").Append(d.stationMaxItemCount);
            if (d.multiLevel) t.Append(", empilable, étage ").Append(V(d.lapJoint));
            if (d.landPoints != null && d.landPoints.Length > 0) t.Append(", points sur le sol ").Append(string.Join(" ; ", d.landPoints.Select(x => V(x)).ToArray()));
            if (d.waterPoints != null && d.waterPoints.Length > 0) t.Append(", points sur l'eau ").Append(string.Join(" ; ", d.waterPoints.Select(x => V(x)).ToArray()));
            if (d.allowBuildInWater) t.Append(", se pose dans l'eau");
            return t.ToString();
        }

        /// <summary>Les trous laissés par les bases ennemies rasées, hors ceux déjà occupés par une centrale géothermique.</summary>
        static List<int> TrousOuverts(PlanetFactory f)
        {
            // Holds ruin ids, and stays empty when there is no factory or no enemy system.
            List<int> trous = new List<int>();
            if (f == null || f.enemySystem == null) return trous;
            HashSet<int> occupe = new HashSet<int>();
            PowerSystem ps = f.powerSystem;
            // Geothermal generators built on a ruin mark that ruin as occupied.
            for (int i = 1; ps != null && i < ps.genCursor; i++)
                if (ps.genPool[i].id == i && ps.genPool[i].geothermal && ps.genPool[i].baseRuinId > 0) occupe.Add(ps.genPool[i].baseRuinId);
            for (int i = 1; i < f.enemySystem.bases.cursor; i++)
            {
                DFGBaseComponent b = f.enemySystem.bases.buffer[i];
                // Keeps only live bases that have a ruin which is not occupied, and only when
                // BaseRasee holds.
                if (b == null || b.id != i || b.ruinId <= 0 || occupe.Contains(b.ruinId) || !BaseRasee(f, b)) continue;
                if (b.ruinId >= f.ruinCursor || f.ruinPool[b.ruinId].id != b.ruinId) continue;  // la ruine a disparu
                trous.Add(b.ruinId);
            }
            return trous;
        }
        /// <summary>
        /// Counts foundations in the inventory plus the stack in hand when it holds foundations.
        /// </summary>
        static long Fondations(Player j) { return j.package.GetItemCount(Fondation) + (j.inhandItemId == Fondation ? j.inhandItemCount : 0); }
        /// <summary>Compte les trous de la planète et propose de les reboucher.</summary>
        static string Reboucher()
        {
            PlanetData p = GameMain.localPlanet;
            Player j = GameMain.mainPlayer;
            // The player must be landed on a planet with a factory.
            if (p == null || p.factory == null || j == null || j.sailing) return T("Pose-toi sur la planète d'abord.");
            List<int> trous = TrousOuverts(p.factory);
            if (trous.Count == 0) return T("Aucun trou à reboucher sur {0}.", p.displayName);
            // The offer lasts 40 s and is bound to this planet, which ReboucherMaintenant checks
            // again.
            propositionPour = GameMain.data; propositionFin = DateTime.Now.AddSeconds(40);
            proposition = () => ReboucherMaintenant(p);
            return (trous.Count > 1 ? T("{0} trous sur {1}.", trous.Count, p.displayName) : T("{0} trou sur {1}.", trous.Count, p.displayName))
                + T(" Tu as {0} fondations et {1} de sable. Je rebouche ?", N(Fondations(j)), N(j.sandCount));
        }
        /// <summary>Rebouche par l'outil de terrassement du jeu, qui retire lui-même fondations et sable, et dit le coût constaté.</summary>
        static string ReboucherMaintenant(PlanetData p)
        {
            Player j = GameMain.mainPlayer;
            // The player may have left or taken off before accepting.
            if (GameMain.localPlanet != p || p.factory == null || j.sailing) return T("Tu as quitté la planète. Rien n'est rebouché.");
            // l'outil de terrassement doit appartenir à l'usine de cette planète
            BuildTool_Reform outil = j.controller.actionBuild.reformTool;
            if (outil == null || outil.factory != p.factory) return T("L'outil de terrassement du jeu n'est pas prêt. Rien n'est rebouché.");
            // Pits are counted again at run time, since they may have changed since the offer.
            List<int> trous = TrousOuverts(p.factory);
            if (trous.Count == 0) return T("Aucun trou à reboucher sur {0}.", p.displayName);
            long f0 = Fondations(j), s0 = j.sandCount;
            int fait = 0;
            foreach (int ruinId in trous)
            {
                // Stops at the first pit the tool refuses, leaving the remaining pits open.
                if (!outil.RemoveBasePit(ruinId)) break;
                fait++;
            }
            // The cost is measured as the before-and-after difference, not computed in advance.
            long fdep = f0 - Fondations(j), sdep = s0 - j.sandCount;
            string cout = T(" Coût : {0} fondations et {1} de sable.", N(fdep), N(sdep));
            // Gives one message when every pit was filled and a shortage message for a partial
            // run.
            return fait == trous.Count
                ? (fait > 1 ? T("{0} trous rebouchés.", fait) : T("Trou rebouché.")) + cout
                : T("{0} trous rebouchés sur {1}. Il manque des fondations ou du sable.", fait, trous.Count) + cout;
        }
        /// <summary>La langue des réponses : celle choisie à la main, sinon celle de l'interface du jeu.</summary>
        internal static string Langue
        {
            get
            {
                // A language chosen by hand wins over the game's.
                if (langue != "") return langue;
                try
                {
                    // Chinese or French interface give zh or fr, any other loaded localization
                    // gives en, and fr is used when localization is not loaded or throws.
                    return Localization.isZHCN ? "zh" : Localization.isFRFR ? "fr" : Localization.Loaded ? "en" : "fr";
                }
                catch { return "fr"; }
            }
        }
        /// <summary>`jarvis langue xx` : choisit la langue à la main.</summary>
        internal static string ChoisirLangue(string code)
        {
            code = (code ?? "").Trim().ToLowerInvariant();
            // An empty code keeps the current choice. Codes with characters that are invalid in
            // file names are refused, because the code becomes a folder name. The effective
            // language is returned.
            if (code != "" && code.IndexOfAny(Path.GetInvalidFileNameChars()) < 0) langue = code;
            return Langue;
        }
        internal static string DossierLangues()
        {
            // Language folders sit in "Langues" beside the plugin's assembly.
            return Path.Combine(Path.GetDirectoryName(typeof(Rapport).Assembly.Location), "Langues");
        }
        /// <summary>Le français est la langue de base ; Langues/xx/Réponses.txt donne les traductions, une ligne « fr: » suivie de sa traduction.</summary>
        static void ChargerTraductions()
        {
            string lg = Langue;
            // Translations are cached per language and reloaded only when Langue changes.
            if (lg == traductionsDe) return;
            traductionsDe = lg; traductions = new Dictionary<string, string>();
            // les nombres s'affichent selon la langue choisie
            try { affichage = lg == "fr" ? CultureInfo.GetCultureInfo("fr-FR") : lg == "zh" ? CultureInfo.GetCultureInfo("zh-CN") : CultureInfo.GetCultureInfo("en-US"); }
            catch { affichage = CultureInfo.InvariantCulture; }
            string f = Path.Combine(Path.Combine(DossierLangues(), lg), "Réponses.txt");
            // For French or a missing file the dictionary stays empty, and T returns the text
            // unchanged.
            if (lg == "fr" || !File.Exists(f)) return;
            string fr = null;
            foreach (string ligne in File.ReadAllLines(f, Encoding.UTF8))
            {
                string l = ligne.TrimEnd('\r', '\n');
                // A useful line has a two-letter code followed by a colon at index 2. Blank lines,
                // short lines and lines starting with # are skipped.
                if (l == "" || l[0] == '#' || l.Length < 3 || l[2] != ':') continue;
                // Spaces around the text are trimmed, and a literal \n becomes a real line break.
                string texte = l.Substring(3).Trim(' ').Replace("\\n", "\n");
                // A "fr:" line sets the pending key. The next line with another code gives its
                // translation, so "fr: Trou rebouché." followed by "en: Pit filled." maps one to
                // the other.
                if (l.StartsWith("fr:")) { fr = texte; continue; }
                if (fr == null) continue;
                if (texte != "") traductions[fr] = texte;   // une traduction vide laisse le français
                // Each key is consumed by one translation line, and further lines before the next
                // "fr:" are ignored.
                fr = null;
            }
        }
        /// <summary>Traduit une réponse française, en gardant les espaces qui l'entourent.</summary>
        internal static string T(string fr)
        {
            ChargerTraductions();
            // Returns the text unchanged when there are no translations.
            if (traductions.Count == 0) return fr;
            // The lookup uses the text without surrounding spaces, so " Coût : ..." matches the
            // key "Coût : ...".
            string nu = fr.Trim(' '), rendu;
            if (!traductions.TryGetValue(nu, out rendu)) return fr;
            // Counts the leading and trailing spaces so they can be put back around the
            // translation, keeping concatenated replies spaced.
            int av = fr.Length - fr.TrimStart(' ').Length, ap = fr.Length - fr.TrimEnd(' ').Length;
            return fr.Substring(0, av) + rendu + fr.Substring(fr.Length - ap);
        }
        internal static string T(string fr, params object[] valeurs)
        {
            string gabarit = T(fr);
            // A translated template whose placeholders do not fit the values falls back to
            // formatting the French text.
            try { return string.Format(gabarit, valeurs); }
            catch (FormatException) { return string.Format(fr, valeurs); }   // une traduction mal formée retombe sur le français
        }
        /// <summary>
        /// Reading this property loads the language first, so the number culture always matches
        /// Langue.
        /// </summary>
        static CultureInfo Affichage { get { ChargerTraductions(); return affichage; } }
    }
}
