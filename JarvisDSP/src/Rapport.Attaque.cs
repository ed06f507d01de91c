/*
 * Drives the combat fleet and answers the companion's location questions. Attaquer turns a spoken
 * target into ground or space mode, checks range, launches and aims the fleet, stores its choice
 * in the shared pursuit fields and passes Retenir an undo closure. ContinuerAttaque then retargets
 * idle fleets on each call until nothing is left. Evasion recalls fleets and points navigation at
 * the last planet, and SuivreRetour advances that recall while also recording visited planets.
 * Proposer, ProposerPublic and ProposerGraine leave a pending closure that Repondre runs or drops
 * on yes or no, within 40 seconds and for the same save. The rest builds French answers about
 * where an item is made or stocked, the player's factory planets, and seeds in flight.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace JarvisDSP
{
    internal static partial class Rapport
    {
        // ───────────── ATTAQUER / DÉFENDRE ─────────────

        private static string Attaquer(Player j, string quoi, string lettre, string lieu)
        {
            // "proche" becomes the seed only when a followed seed (suivie > 0) is within space
            // range and the player is not on the ground; in every other case it falls back to the
            // hive.
            if (quoi == "proche")
                quoi = suivie > 0 && suivieDistance < Portee(false) && !AuSol(j) ? "graine" : "ruche";
            // && binds tighter than ||, so ground mode is chosen for "bases" outright, or for a
            // known type when no hive letter is given, the place is not "espace" and the player
            // stands on a planet.
            bool sol = quoi == "bases" || TypeDe(quoi) != null && lieu != "espace" && lettre == "" && AuSol(j);
            TypeCible type = TypeDe(quoi);
            int ruche = 0;
            string cible = quoi == "relais" ? T("les relais") : quoi == "graine" ? T("la graine") : T("les bases");
            string avantPhrase = "";
            if (sol)
            {
                // Can only trigger for "bases", since the typed ground case already requires
                // AuSol.
                if (!AuSol(j)) return T("Il faut être sur la planète");
                // A type with no Sol counterpart cannot be fought on a planet.
                if (type != null && type.Sol == null) return T("Il n'y en a pas au sol");
                if (type != null)
                    cible = quoi == "flotte" ? T("les {0} ennemis", type.Plusieurs) : T("les {0} des bases", type.Plusieurs);
            }
            else if (quoi == "graine")
            {
                if (AuSol(j)) return T("Il faut être dans l'espace");
            }
            else
            {
                // Hive and relay attacks both need a local star to search in.
                if (GameMain.localStar == null) return T("Rien à attaquer ici, on est entre deux étoiles");
                if (quoi != "relais")
                {
                    if (type != null && type.Espace == null) return T("Il n'y en a pas sur une ruche");
                    EnemyDFHiveSystem visee = RucheVisee(lettre);
                    if (visee == null)
                        return lettre != "" ? T("Pas de ruche {0} active dans ce système", lettre) : T("Aucune ruche active dans ce système");
                    // ruche stays 0 in ground, seed and relay modes, which later yields the planet
                    // id or no tally at all.
                    ruche = visee.hiveAstroId;
                    cible = quoi == "noyau" ? T("le noyau de {0}", NomRuche(visee))
                        : type != null ? T("les {0} de {1}", type.Plusieurs, NomRuche(visee)) : NomRuche(visee);
                }
            }
            // genre is the filter given to ChercherCible and kept for the pursuit: untyped targets
            // such as "bases" or a plain hive become "tout", while relais, graine and typed names
            // keep their own key.
            string genre = type == null && quoi != "relais" && quoi != "graine" ? "tout" : quoi;
            // Only a space attack on the core sets centre, which is stored for later searches.
            bool centre = quoi == "noyau" && !sol;
            bool calme = !EnCombat();
            int lieuId = sol ? j.factory.planetId : ruche;
            // With no place the tally stays null; otherwise Noter gets its refresh flag only out
            // of combat and when the last bilan is missing, for another place, or more than 600
            // gameTick/60 units old.
            Dictionary<string, int> restants = lieuId == 0 ? null
                : Noter(lieuId, calme && (bilan == null || bilan.Lieu != lieuId || GameMain.gameTick / 60.0 - bilan.Temps > 600.0));
            VectorLF3 depuis = sol ? (VectorLF3)j.position : j.uPosition;
            SkillTarget but;
            double loin;
            // The first search passes false for the flag that the core fallback below sets to
            // true.
            bool trouve = ChercherCible(j, sol, genre, ruche, false, depuis, out but, out loin);
            if (!trouve && type != null)
            {
                // Targets of this kind still exist but none could be picked, so the player is told
                // to clear the rest first.
                if (restants != null && restants[quoi] > 0) return T("Ces cibles sont encore protégées. Détruis le reste d'abord");
                if (quoi != "noyau" || sol) return T("{0} ici", Plus(type));
                // Space core attack with the core gone: the attack widens to everything around the
                // hive and the answer gets a leading note.
                avantPhrase = T("Noyau déjà détruit. ");
                cible = T("ce qui l'entourait");
                genre = "tout";
                trouve = ChercherCible(j, sol, genre, ruche, true, depuis, out but, out loin);
            }
            if (!trouve)
            {
                if (quoi == "graine") return T("Aucune graine dans le coin");
                if (quoi == "relais") return T("Aucun relais dans ce système");
                return sol ? T("Aucune base sur cette planète") : T("Je ne trouve aucune cible sur {0}", cible);
            }
            // Space distances are spoken in AU by dividing by 40000, as in Distance; 100000 units
            // is said as 2.5.
            if (loin > Portee(sol))
                return sol
                    ? T("La cible la plus proche est à {0} mètres, trop loin pour la flotte. Rapproche-toi, chef", N(loin))
                    : T("Cible à {0} unités astronomiques. La flotte fait demi-tour à 2. Rapproche-toi, chef", N(loin / Copilote.UA));
            CombatModuleComponent c = ModuleDe(j, sol);
            bool dehors = false;
            // dehors records whether any fleet was already out before this launch; the undo calls
            // Rentrer only when none was, so fleets the player had sent stay out.
            for (int i = 0; i < c.fleetCount; i++) dehors |= c.moduleFleets[i].fleetId > 0;
            string lance = Lancer(j, sol ? "" : "spatiale", new List<int>());
            // If aiming fails, only the launch message is returned and the pursuit fields stay
            // untouched.
            if (Viser(j, sol, but, false) == 0) return lance;
            // A new attack ends any evasion in progress and resets the one-time notices and the
            // set of lost fleets.
            evasion = 0;
            poursuite = genre;
            poursuiteSol = sol;
            poursuiteCentre = centre;
            poursuiteRuche = ruche;
            // Binds the pursuit to this save; ContinuerAttaque drops it once GameMain.data
            // changes.
            poursuitePour = GameMain.data;
            semees.Clear();
            tropLoinDit = horsPortee = false;
            // Both options are saved before being forced on, so the undo restores exactly what the
            // player had.
            bool structures = c.attackBuilding, relais = c.attackRelay;
            if (quoi != "flotte") c.attackBuilding = true;
            if (quoi == "relais") c.attackRelay = true;
            // Only one change is reported: if both boxes get ticked, as for relais with both off,
            // the message names the structures option.
            string coche = !structures && c.attackBuilding ? T(". J'ai coché « Attaquer les structures »")
                : !relais && c.attackRelay ? T(". J'ai coché l'attaque des relais") : "";
            // The undo stops the pursuit, restores both options and recalls fleets launched by
            // this command.
            Retenir(() =>
            {
                poursuite = "";
                c.attackBuilding = structures;
                c.attackRelay = relais;
                if (!dehors) Rentrer();
                return T("Attaque annulée");
            });
            return avantPhrase + T("La flotte attaque {0}", cible) + coche;
        }

        /// <summary>
        /// Each call retargets at most one idle fleet under command, and ends the pursuit by
        /// setting poursuite to empty; dire receives a numeric message code and up to two strings.
        /// </summary>
        public static void ContinuerAttaque(Action<int, string, string> dire)
        {
            if (poursuite == "") return;
            Player j = GameMain.mainPlayer;
            bool sol = poursuiteSol;
            // Save change, death, combat no longer allowed, or ground mode without a factory end
            // the pursuit silently.
            if (poursuitePour != GameMain.data || !j.isAlive || !CombatAutorise || sol && j.factory == null) { poursuite = ""; return; }
            CombatModuleComponent c = ModuleDe(j, sol);
            int dehors = 0, enMain = 0, libre = 0;
            for (int i = 0; i < c.fleetCount; i++)
            {
                // Empty slots are removed from semees so a reused slot does not start out flagged
                // as lost.
                if (c.moduleFleets[i].fleetId <= 0) { semees.Remove(i); continue; }
                dehors++;
                // Space fleets out of command are tracked by distance: beyond 70000 they join
                // semees, and only those in semees regain command once back under 62000. The gap
                // keeps a fleet near one threshold from toggling on every call.
                if (!sol && !c.moduleFleets[i].inCommand)
                {
                    double d = (PosFlotte(j, sol, c.moduleFleets[i].fleetId) - j.uPosition).magnitude;
                    if (d > 70000.0) semees.Add(i);
                    else if (d < 62000.0 && semees.Remove(i)) c.moduleFleets[i].inCommand = true;
                }
                if (c.moduleFleets[i].inCommand) enMain++;
            }
            if (dehors == 0) { poursuite = ""; return; }
            if (enMain == 0)
            {
                // All fleets out of command: the pursuit ends if none is merely too far; otherwise
                // the too-far notice is given once, until a fleet is back in hand.
                if (semees.Count == 0) { poursuite = ""; return; }
                if (!tropLoinDit) { tropLoinDit = true; dire(151, "", ""); }
                return;
            }
            tropLoinDit = false;
            FleetComponent[] flottes = Flottes(j, sol);
            // Stops at the first commanded fleet whose target id is not positive; fleets already
            // engaged are left alone.
            for (int i = 0; i < c.fleetCount && libre == 0; i++)
                if (c.moduleFleets[i].fleetId > 0 && c.moduleFleets[i].inCommand && flottes[c.moduleFleets[i].fleetId].target.id <= 0)
                    libre = c.moduleFleets[i].fleetId;
            if (libre == 0) return;
            // Low mecha energy ends the pursuit with its own notice before any new target is
            // sought.
            if (j.mecha.EnergyIsLow()) { poursuite = ""; dire(152, "", ""); return; }
            SkillTarget but;
            double loin;
            // The search starts from the idle fleet's position, so the chosen target is the one
            // nearest that fleet.
            VectorLF3 depuis = PosFlotte(j, sol, libre);
            bool trouve = ChercherCible(j, sol, poursuite, poursuiteRuche, poursuiteCentre, depuis, out but, out loin);
            TypeCible type = TypeDe(poursuite);
            // Typed target not found: the type is announced as finished only if a fresh count at
            // the planet or hive is zero, the core having its own code; then the pursuit widens to
            // "tout" and, in space, enables structure attacks.
            if (!trouve && type != null)
            {
                if (Compter(sol ? j.factory.planetId : poursuiteRuche)[poursuite] == 0)
                {
                    if (type.Cle == "noyau") dire(159, "", "");
                    else dire(156, "", Plus(type));
                }
                poursuite = "tout";
                if (!sol) c.attackBuilding = true;
                trouve = ChercherCible(j, sol, poursuite, poursuiteRuche, poursuiteCentre, depuis, out but, out loin);
            }
            // Seeds end the pursuit quietly when none is found or the nearest is over five times
            // the space range.
            if (poursuite == "graine" && (!trouve || loin > 5.0 * Portee(false))) { poursuite = ""; return; }
            if (!trouve) { poursuite = ""; dire(153, "", ""); return; }
            // Out of range on the ground ends the pursuit; in space it is announced once through
            // horsPortee and retried on each call until a target comes back within reach.
            if (loin > Portee(sol))
            {
                if (sol) { poursuite = ""; dire(151, "", ""); return; }
                if (!horsPortee) { horsPortee = true; dire(151, "", ""); }
                return;
            }
            horsPortee = false;
            Viser(j, sol, but, true);
        }

        // ─────────── ACTIONS : évasion, besoin de repère, oui/non ───────────

        private static void AttendreFlotte(int etape)
        {
            // Restarts the counter that SuivreRetour increments and binds the evasion to the
            // current save.
            evasion = etape;
            evasionSecondes = 0;
            evasionPour = GameMain.data;
        }

        /// <summary>
        /// Recalls any fleet out, moves the navigation marker to the last planet when allowed, and
        /// registers an undo that ends the evasion and restores the old marker.
        /// </summary>
        private static string Evasion(Player j)
        {
            double loin;
            bool siDehors = FlottesDehors(out loin) > 0;
            PlayerNavigation nav = j.navigation;
            int avant = nav.indicatorAstroId;
            int cap = DernierePlanete();
            if (siDehors)
            {
                Rappeler();              // on s'enfuit : on rappelle les vaisseaux
                AttendreFlotte(1);
            }
            string annoncer = T("Évasion");
            // The marker moves only when there is a planet to head for, markers are allowed, and
            // the player is not resting on a planet.
            if (cap > 0 && RepereAutorise && (GameMain.localPlanet == null || j.sailing))
            {
                nav.indicatorAstroId = cap;
                annoncer += T(". Cap sur {0}", NomAstre(cap));
                EtatVol vol = LireVol();
                // The warning about a hive on the route needs a flight state; without one no check
                // is made.
                Astre menace = vol != null ? Copilote.RucheSurTrajet(vol) : null;
                if (menace != null) annoncer += T(". Attention, {0} est sur la route", menace.Nom);
            }
            Retenir(() => { evasion = 0; nav.indicatorAstroId = avant;
                return T("Évasion annulée"); });
            return annoncer + (siDehors ? T(". La flotte revient") : "");
        }

        /// <summary>
        /// Picks the planet to flee to: the last planet SuivreRetour recorded, else the one before
        /// it, else the nearest planet with buildings, never the planet the player stands on; 0
        /// when none qualifies.
        /// </summary>
        private static int DernierePlanete()
        {
            Player j = GameMain.mainPlayer;
            // ici is 0 in space or while sailing, so then no planet is excluded.
            int ici = (!j.sailing && GameMain.localPlanet != null) ? GameMain.localPlanet.astroId : 0;
            if (dernierePour == GameMain.data)
            {
                if (dernierePlanete > 0 && dernierePlanete != ici) return dernierePlanete;
                // Demandé pendant la transition : la planète que l'on vient de quitter est
                // déjà « ici », alors on revient d'un pas.
                if (planetePrecedente > 0 && planetePrecedente != ici) return planetePrecedente;
            }
            // FirstOrDefault over ids gives 0 when no other planet has entities.
            VectorLF3 pos = j.uPosition;
            return Usines("")
                .Where(f => f.entityCount > 0 && f.planet.astroId != ici)
                .OrderBy(f => (f.planet.uPosition - pos).magnitude)
                .Select(f => f.planet.astroId).FirstOrDefault();
        }

        /// <summary>
        /// Les vaisseaux d'attaque dehors, et la distance du plus lointain d'entre eux dans l'espace.
        /// </summary>
        private static int FlottesDehors(out double distance)
        {
            Player j = GameMain.mainPlayer;
            int dehors = 0;
            distance = 0;
            // The false pass reads the module Attaquer uses in space, the true pass the ground
            // one, which needs a factory; distance is only measured in the false pass.
            foreach (bool sol in new[] { false, true })
            {
                if (sol && j.factory == null) continue;
                CombatModuleComponent comb = ModuleDe(j, sol);
                for (int i = 0; comb != null && i < comb.fleetCount; i++)
                {
                    if (comb.moduleFleets[i].fleetId <= 0) continue;
                    dehors++;
                    if (!sol) distance = Math.Max(distance,
                        (PosFlotte(j, false, comb.moduleFleets[i].fleetId) - j.uPosition).magnitude);
                }
            }
            return dehors;
        }

        /// <summary>
        /// Each call first keeps the last two landed planets for DernierePlanete, then, if an
        /// evasion is running, waits for the fleets and announces their return.
        /// </summary>
        public static void SuivreRetour(Action<int, string, string> dire)
        {
            Player j = GameMain.mainPlayer;
            // The record shifts only on landing at a planet other than the one stored for this
            // save; landing on A then B leaves B as last and A as previous, and a save change
            // resets the previous one to 0.
            if (!j.sailing && GameMain.localPlanet != null &&
                (dernierePour != GameMain.data || dernierePlanete != GameMain.localPlanet.astroId))
            {
                planetePrecedente = dernierePour == GameMain.data ? dernierePlanete : 0;
                dernierePlanete = GameMain.localPlanet.astroId;
                dernierePour = GameMain.data;
            }
            if (evasion == 0) return;
            // The evasion is dropped on a save change, on death, or on the 121st call.
            if (evasionPour != GameMain.data || !j.isAlive || ++evasionSecondes > 120) { evasion = 0; return; }
            double d;
            int dehors = FlottesDehors(out d);
            if (evasion == 1 && dehors > 0)
            {
                if (d > 2000.0 && evasionSecondes < 20 && !j.warping) return;
                Rentrer();           // dès 2 km, ou après 20 s s'il n'avance pas
                evasion = 2; return;
            }
            // Once no fleet is out, code 157 is used for stage 3 or while warping and 158
            // otherwise, and the evasion ends; this branch is also reached directly when stage 1
            // starts with no fleet out.
            if (dehors == 0)
            {
                dire(evasion == 3 || j.warping ? 157 : 158, "", "");
                evasion = 0;
            }
        }

        /// <summary>
        /// Leaves an offer to set the marker to cap, valid 40 seconds for this save, and returns
        /// the question to append; empty when there is no cap, markers are off, or the player
        /// already stands on that planet.
        /// </summary>
        private static string Proposer(int cap)
        {
            if (cap <= 0 || !RepereAutorise) return "";
            Player j = GameMain.mainPlayer;
            if (GameMain.localPlanet != null && GameMain.localPlanet.astroId == cap && !j.sailing) return "";
            propositionPour = GameMain.data;
            propositionFin = DateTime.Now.AddSeconds(40);
            proposition = () => PoserCap(cap);
            return T(". Je mets le cap ?");
        }

        /// <summary>
        /// Moves the marker and registers an undo that restores the previous marker, or reports the
        /// route cancelled when there was none.
        /// </summary>
        private static string PoserCap(int cap)
        {
            PlayerNavigation n = GameMain.mainPlayer.navigation;
            int avant = n.indicatorAstroId;
            n.indicatorAstroId = cap;
            Retenir(() => { n.indicatorAstroId = avant;
                return avant > 0 ? T("Retour au cap précédent") : T("Itinéraire annulé"); });
            EtatVol vol = LireVol();
            return T("Cap sur {0}", vol == null || vol.Cible == "" ? NomAstre(cap) : Copilote.Phrase(vol));
        }

        /// <summary>
        /// refusDe records which offer the refusal belongs to, so Repondre runs refus only while
        /// that same delegate is pending; a later offer from Proposer or ProposerGraine replaces
        /// proposition and thereby disables an older refus.
        /// </summary>
        internal static void ProposerPublic(Func<string> f, Func<string> non)
        { propositionPour = GameMain.data; propositionFin = DateTime.Now.AddSeconds(40); proposition = f; refus = non; refusDe = f; }
        private static string Repondre(bool oui)
        {
            // An offer counts only for the same save and before its deadline.
            Func<string> offre = propositionPour == GameMain.data && DateTime.Now < propositionFin ? proposition : null;
            Func<string> refusOffre = offre != null && offre == refusDe ? refus : null;
            // All three fields are cleared before the callback runs, so an answer is used once and
            // a callback can leave a new offer.
            proposition = null; refus = null; refusDe = null;
            return (oui ? "OUI\n" : "NON\n") + (offre == null ? T("Je n'ai rien demandé") : oui ? offre() : refusOffre != null ? refusOffre() : T("D'accord"));
        }

        // ───────────── OÙ / MES PLANÈTES ─────────────

        private static int IdObjet(string nom, out string erreur)
        {
            erreur = "";
            // Three passes, each only if the previous found nothing: equal displayed name after
            // Simple, then equal prototype name, then containment in the displayed name. One hit
            // gives its ID; none or several give 0 and an error naming at most five items.
            List<ItemProto> trouves = LDB.items.dataArray.Where(p => Simple(NomObjet(p.ID)) == Simple(nom)).ToList();
            if (trouves.Count == 0) trouves = LDB.items.dataArray.Where(p => Simple(p.name) == Simple(nom)).ToList();
            if (trouves.Count == 0) trouves = LDB.items.dataArray.Where(p => Contient(NomObjet(p.ID), nom)).ToList();
            if (trouves.Count == 0) erreur = T("Objet introuvable : {0}", nom);
            else if (trouves.Count > 1)
                erreur = T("Plusieurs objets : {0}", string.Join(", ", trouves.Take(5).Select(p => NomObjet(p.ID)).ToArray()));
            return trouves.Count == 1 ? trouves[0].ID : 0;
        }

        private static string Ou(Dictionary<string, string> a)
        {
            // produit wins when both are given; every reply carries the OÙ header.
            string produit = Arg(a, "produit", ""), trouve = Arg(a, "trouve", "");
            if (produit == "" && trouve == "") return "OÙ\n" + T("Préciser ?produit= ou ?trouve=");
            string erreur;
            int id = IdObjet(produit != "" ? produit : trouve, out erreur);
            if (id == 0) return "OÙ\n" + erreur;
            return "OÙ\n" + NomObjet(id) + ". " + (produit != "" ? OuProduit(id) : OuTrouver(id));
        }

        /// <summary>
        /// Each factory is analysed alone so the figures belong to that planet. A planet is kept if
        /// Prod[1] is positive or it has a Total; the best has the highest Prod[1], spoken per
        /// minute, then Total, up to two others are named, and the offer targets the best.
        /// </summary>
        private static string OuProduit(int id)
        {
            List<KeyValuePair<PlanetFactory, Objet>> ou = new List<KeyValuePair<PlanetFactory, Objet>>();
            foreach (PlanetFactory f in Usines(""))
            {
                Objet x;
                if (Analyser(new List<PlanetFactory> { f }, false).TryGetValue(id, out x)
                    && (x.Prod[1] > 0 || x.Total > 0))
                    ou.Add(new KeyValuePair<PlanetFactory, Objet>(f, x));
            }
            if (ou.Count == 0) return T("Tu n'en produis nulle part");
            ou = ou.OrderByDescending(x => x.Value.Prod[1]).ThenByDescending(x => x.Value.Total).ToList();
            Objet o = ou[0].Value;
            return T("Sur {0}", NomPlanete(ou[0].Key))
                + (o.Prod[1] > 0 ? T(", {0} par minute", N(o.Prod[1])) : T(", à l'arrêt"))
                + (o.Stock > 0 ? T(", {0} en stock", N(o.Stock)) : "")
                + (ou.Count > 1 ? T(". Aussi sur {0}", string.Join(", ", ou.Skip(1).Take(2).Select(x => NomPlanete(x.Key)).ToArray())) : "")
                + Proposer(ou[0].Key.planet.astroId);
        }

        /// <summary>
        /// Picks one station slot holding the item: the highest count capped at 100 wins, and
        /// distance only decides between slots that reach the cap.
        /// </summary>
        private static string OuTrouver(int id)
        {
            Player j = GameMain.mainPlayer;
            PlanetFactory ici = j.sailing ? null : j.factory;
            PlanetFactory ouC = null; double ouD = double.MaxValue;
            int ouId = 0, ouCount = 0, ouPuis = 0; string ouDim = "";
            foreach (PlanetFactory f in Usines(""))
                foreach (StationComponent s in StationsDe(f))
                    foreach (StationStore e in s.storage)
                        if (e.itemId == id && e.count > 0)
                        {
                            // On the current planet d is metres from player to station; elsewhere
                            // it is 10000 plus the distance from the planet to the player, so a
                            // remote slot never scores under 10000.
                            double d = f == ici
                                ? ((VectorLF3)j.position - (VectorLF3)f.entityPool[s.entityId].pos).magnitude
                                : 10000.0 + (f.planet.uPosition - j.uPosition).magnitude;
                            // Ce qu'on peut charger d'un coup, d'abord : un stock de 1000 qu'on
                            // plafonne à 100 compte pour 100.
                            int puis = Math.Min(e.count, 100);
                            // A local slot with 40 loses to a remote one with 500, capped to 100;
                            // two capped slots go to the nearer; below the cap a tie keeps the
                            // first found, because the comparison is strict.
                            if (puis > ouPuis || (puis == 100 && ouPuis == 100 && d < ouD)) { ouPuis = puis; ouD = d; ouC = f; ouId = s.id; ouCount = e.count; ouDim = f == ici ? T(", à {0} mètres", N(d)) : ""; }
                        }
            if (ouC == null) return T("Aucune station n'en a");
            return (ouC == ici ? T("Ici même") : T("Sur {0}", NomPlanete(ouC)))
                + T(", station {0}", ouId) + ouDim + T(", {0} dedans", N(ouCount))
                + ProposerStation(ouC, ouId);
        }

        /// <summary>
        /// Counts distinct buildable items that the planet's assemblers are set to produce; the set
        /// makes ten assemblers of one item count once.
        /// </summary>
        private static int SortesDeBatiments(PlanetFactory f)
        {
            HashSet<int> sortes = new HashSet<int>();
            for (int i = 1; i < f.factorySystem.assemblerCursor; i++)
            {
                // Slots whose id differs from their index, and assemblers without a recipe, are
                // skipped.
                if (f.factorySystem.assemblerPool[i].id != i || f.factorySystem.assemblerPool[i].recipeId <= 0) continue;
                RecipeProto rp = LDB.recipes.Select(f.factorySystem.assemblerPool[i].recipeId);
                if (rp == null) continue;
                // Seulement les bâtiments : on ne compte pas les plaques, les vis et le fer.
                foreach (int res in rp.Results)
                {
                    ItemProto ip = LDB.items.Select(res);
                    if (ip != null && ip.CanBuild) sortes.Add(res);
                }
            }
            return sortes.Count;
        }

        /// <summary>
        /// La planète où l'on vit : celle qui fabrique le plus de sortes de bâtiments,
        /// puis celle qui a le plus de bâtiments.
        /// </summary>
        private static PlanetFactory BasePrincipale(out int sortes)
        {
            // Planets without entities are ignored; when none remain the result is null and sortes
            // is 0.
            var meilleure = Usines("").Where(f => f.entityCount > 0)
                .Select(f => new { F = f, N = SortesDeBatiments(f) })
                .OrderByDescending(x => x.N).ThenByDescending(x => x.F.entityCount).FirstOrDefault();
            sortes = meilleure == null ? 0 : meilleure.N;
            return meilleure == null ? null : meilleure.F;
        }

        /// <summary>
        /// With principale only the main base is named and offered as a destination; otherwise
        /// planets with buildings are ranked by entity count, five are named, the singular text is
        /// used for one planet, and one line per planet follows.
        /// </summary>
        private static string MesPlanetes(bool principale)
        {
            int sortes;
            PlanetFactory basePrinc = BasePrincipale(out sortes);
            if (basePrinc == null) return "MES PLANÈTES\n" + T("Tu n'as encore aucune usine");
            string basePhrase = T("Base principale : {0}", NomPlanete(basePrinc))
                              + (sortes > 0 ? T(", elle fabrique {0} sortes de bâtiments", sortes) : "");
            if (principale) return "MES PLANÈTES\n" + basePhrase + Proposer(basePrinc.planet.astroId);
            List<PlanetFactory> fermes = Usines("").Where(f => f.entityCount > 0)
                .OrderByDescending(f => f.entityCount).ToList();
            return "MES PLANÈTES\n"
                + (fermes.Count > 1
                    ? T("{0} planètes avec des bâtiments. Les plus grosses : {1}", fermes.Count, string.Join(", ", fermes.Take(5).Select(f => NomPlanete(f)).ToArray()))
                    : T("{0} planète avec des bâtiments. Les plus grosses : {1}", fermes.Count, string.Join(", ", fermes.Take(5).Select(f => NomPlanete(f)).ToArray()))) + ". " + basePhrase
                + "\n" + string.Join("\n", fermes.Select(f => "- " + T("{0} ({1}) : {2} bâtiments", NomPlanete(f), f.planet.star.displayName, f.entityCount)).ToArray());
        }

        private static bool SystemeVisible(StarData s)
        {
            // A system counts as visible when it is the local one or once universeObserveLevel
            // reaches 3.
            return s == GameMain.localStar || GameMain.history.universeObserveLevel >= NiveauExploration;
        }

        /// <summary>
        /// Les graines en vol vers une ruche, avec leur position et leur temps d'arrivée.
        /// </summary>
        private static List<Graine> Graines()
        {
            var vol = new List<Graine>();
            var sp = GameMain.data.spaceSector;
            // Empty without a space sector or outside combat mode.
            if (sp == null || !sp.isCombatMode) return vol;
            foreach (StarData s in GameMain.galaxy.stars)
                foreach (EnemyDFHiveSystem ruche in Ruches(s))
                {
                    if (ruche.tinders == null) continue;
                    // Slots start at 1; entries whose id differs from their index, and those with
                    // direction 0, are skipped.
                    for (int i = 1; i < ruche.tinders.cursor; i++)
                    {
                        DFTinderComponent g = ruche.tinders.buffer[i];
                        if (g.id != i || g.direction == 0) continue;
                        // The linked enemy must still occupy its own pool slot.
                        if (g.enemyId <= 0 || sp.enemyPool[g.enemyId].id != g.enemyId) continue;
                        Graine x = new Graine();
                        // Only target ids above 1000000 are looked up as hives; seeds whose hive
                        // is not found are dropped.
                        x.Vers = g.targetHiveAstroId > 1000000 ? sp.GetHiveByAstroId(g.targetHiveAstroId) : null;
                        if (x.Vers == null) continue;
                        x.Ennemi = g.enemyId; x.Cible = g.targetHiveAstroId; x.Etape = g.stage;
                        x.Vitesse = sp.enemyPool[g.enemyId].vel;
                        // Converts the enemy position from its astro frame into universe
                        // coordinates, comparable with player and hive positions.
                        sp.TransformFromAstro(sp.enemyPool[g.enemyId].astroId, out x.Pos, sp.enemyPool[g.enemyId].pos);
                        // Seeds heading for a system that is not visible are kept only while the
                        // player is in a star system and the seed is within 2400000 units of that
                        // star, one light-year on Distance's scale.
                        if (!SystemeVisible(x.Vers.starData))
                        {
                            if (GameMain.localStar == null) continue;
                            if ((x.Pos - GameMain.localStar.uPosition).magnitude > Copilote.AL) continue;
                        }
                        // Straight-line distance to the hive divided by the constant
                        // VitesseGraine.
                        x.Arrivee = (PosRuche(x.Vers) - x.Pos).magnitude / VitesseGraine;
                        vol.Add(x);
                    }
                }
            return vol;
        }

        private static string Distance(double d)
        {
            // 15000 is said as 15 kilometres, 100000 as 2.5 AU, 4800000 as 2 light-years.
            if (d < 20000.0) return T("{0} kilomètres", N(d / 1000.0));
            if (d < 240000.0) return T("{0} unités astronomiques", N(d / Copilote.UA));
            return T("{0} années-lumière", N(d / Copilote.AL));
        }

        private static string Temps(double s)
        {
            // 45 stays in seconds, 600 gives 10 minutes, anything from 5400 (90 minutes) up is
            // given in hours, so 7200 gives 2.
            if (s < 90) return T("{0} secondes", Math.Round(s));
            if (s < 5400) return T("{0} minutes", Math.Round(s / 60.0));
            return T("{0} heures", N(s / 3600.0));
        }

        private static string PhraseGraine(Graine g, VectorLF3 moi, bool detail)
        {
            // Distance is measured from moi; the planting time is added only with detail.
            string phrase = T("vers {0}, à {1}", g.Vers.starData.displayName, Distance((g.Pos - moi).magnitude));
            return phrase + EnDistorsion(g.Pos) + (detail ? T(". Elle se plantera dans {0}", Temps(g.Arrivee)) : "");
        }

        private static string EnDistorsion(VectorLF3 but)
        {
            // Estimates warp time to a point by writing it as an untyped target into the EtatVol
            // from LireVol and running Copilote.Simuler; empty with no flight state, warp
            // impossible, or the point nearer than 40000 units. At least 1 second is reported.
            EtatVol vol = LireVol(); VectorLF3 d = but - GameMain.mainPlayer.uPosition;
            if (vol == null || !vol.DistorsionPossible || d.magnitude < Copilote.UA) return "";
            vol.CibleGenre = TypeAstre.Inconnu; vol.CibleRayon = 0;
            vol.CX = d.x; vol.CY = d.y; vol.CZ = d.z; vol.Distance = d.magnitude;
            if (!vol.Distorsion) vol.EtatDistorsion = 0;    // sinon il garde une ancienne charge
            double a; double t = Copilote.Simuler(vol, out a);
            return T(", {0} en distorsion", Temps(Math.Max(1, t)));
        }

        private static string ProposerGraine(Graine g, string question)
        {
            // The ids are copied into locals so the offer captures plain values; no refusal is
            // set, and the question returns unchanged for the caller to append.
            int e = g.Ennemi, c = g.Cible;
            propositionPour = GameMain.data; propositionFin = DateTime.Now.AddSeconds(40);
            proposition = () => CapGraine(e, c);
            return question;
        }
    }
}
