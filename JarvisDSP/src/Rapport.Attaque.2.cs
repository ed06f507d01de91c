/*
 * Handles the assistant's combat and navigation requests. Attaquer turns a spoken target into a
 * search key, a hive and a ground or space side. It finds the nearest match, launches and aims the
 * fleet, then stores that choice in the poursuite fields so ContinuerAttaque, polled repeatedly,
 * can retarget any fleet left without a target. Evasion recalls the fleets and sets a course to
 * the last planet, and SuivreRetour, also polled, waits for them to come back. Proposer,
 * ProposerPublic and ProposerGraine leave one pending question, valid for 40 seconds, which
 * Repondre consumes; the rest answers where items are made or stored, which planet is the main
 * base and where enemy seeds are heading.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection.Emit;
using UnityEngine;
using HarmonyLib;

namespace JarvisDSP {
    internal static partial class Rapport {

        // ---------- attaquer ----------

        // Il faut être assez près pour atteindre la cible.
        private static string Attaquer(Player j, string quoi, string lettre, string lieu) {
            // "proche" becomes "graine" only when a tracked seed (suivie > 0) is inside space
            // range and the player is off the ground; otherwise it falls back to "ruche".
            if (quoi == "proche")
                quoi = suivie > 0 && suivieDistance < Portee(false) && !AuSol(j) ? "graine" : "ruche";
            // && binds tighter than ||, so "bases" alone forces a ground attack, while a typed
            // target goes to the ground only without a hive letter, without an explicit "espace"
            // and with the player landed.
            bool sol = quoi == "bases" || TypeDe(quoi) != null && lieu != "espace" && lettre == "" && AuSol(j);
            TypeCible type = TypeDe(quoi);
            int ruche = 0;
            // quoiC is the phrase that names the target in replies; the branches below refine it
            // once the side and the hive are known.
            string quoiC = quoi == "relais" ? T("les relais") : quoi == "graine" ? T("la graine") : T("les bases");
            string derniere = "";
            if (sol) {
                if (!AuSol(j)) return T("Il faut être sur la planète");
                if (type != null && type.Sol == null) return T("Il n'y en a pas au sol");
                if (type != null) quoiC = quoi == "flotte" ? T("les {0} ennemis", type.Plusieurs) : T("les {0} des bases", type.Plusieurs);
            } else if (quoi == "graine") {
                if (AuSol(j)) return T("Il faut être dans l'espace");
            } else {
                if (GameMain.localStar == null) return T("Rien à attaquer ici, on est entre deux étoiles");
                if (quoi != "relais") {
                    if (type != null && type.Espace == null) return T("Il n'y en a pas sur une ruche");
                    EnemyDFHiveSystem h = RucheVisee(lettre);
                    if (h == null) return lettre == "" ? T("Aucune ruche active dans ce système") : T("Pas de ruche {0} active dans ce système", lettre);
                    ruche = h.hiveAstroId;
                    quoiC = quoi == "noyau" ? T("le noyau de {0}", NomRuche(h)) : type != null ? T("les {0} de {1}", type.Plusieurs, NomRuche(h)) : NomRuche(h);
                }
            }
            // Any request with no TypeCible searches every target ("tout"), except relais and
            // graine, which keep their own key.
            string cle = type == null && quoi != "relais" && quoi != "graine" ? "tout" : quoi;
            // centre is passed to ChercherCible and is true only for a core attack in space.
            bool centre = quoi == "noyau" && !sol;
            bool annoncer = !EnCombat();
            // tant qu'un combat est engagé l'historique n'est plus relu :
            // on garde celui de l'arrivée, seulement rafraîchi s'il est trop vieux
            int lieuDef = sol ? j.factory.planetId : ruche;
            // Noter runs only when there is a place to check (a planet id or a hive id). Its flag
            // is true outside combat when the stored bilan is missing, belongs to another place or
            // is older than 600 s of game time; e.g. bilan at 100 s and now 800 s gives 700 > 600,
            // so it is refreshed.
            Dictionary<string, int> defenseurs = lieuDef == 0 ? null : Noter(lieuDef,
                annoncer && (bilan == null || bilan.Lieu != lieuDef || GameMain.gameTick / 60.0 - bilan.Temps > 600));
            // The ground search uses the local position and the space search the universe
            // position, so each distance is measured in its own frame.
            VectorLF3 moi = sol ? (VectorLF3)j.position : j.uPosition;
            SkillTarget cible; double distance;
            bool trouvee = ChercherCible(j, sol, cle, ruche, false, moi, out cible, out distance);
            // When a typed search finds nothing, the defender count tells a shielded target apart
            // from one that does not exist.
            if (!trouvee && type != null) {
                if (defenseurs != null && defenseurs[quoi] > 0) return T("Ces cibles sont encore protégées. Détruis le reste d'abord");
                if (quoi != "noyau" || sol) return T("{0} ici", Plus(type));
                // A space core that is already gone is not an error: the search is retried over
                // everything, with centre set to true, and the reply gets a prefix.
                derniere = T("Noyau déjà détruit. ");
                quoiC = T("ce qui l'entourait");
                cle = "tout";
                trouvee = ChercherCible(j, sol, cle, ruche, true, moi, out cible, out distance);
            }
            if (!trouvee) {
                if (quoi == "graine") return T("Aucune graine dans le coin");
                if (quoi == "relais") return T("Aucun relais dans ce système");
                return sol ? T("Aucune base sur cette planète") : T("Je ne trouve aucune cible sur {0}", quoiC);
            }
            // In space the distance is given in AU: 90000 / 40000 = 2.25.
            if (distance > Portee(sol))
                return sol
                    ? T("La cible la plus proche est à {0} mètres, trop loin pour la flotte. Rapproche-toi, chef", N(distance))
                    : T("Cible à {0} unités astronomiques. La flotte fait demi-tour à 2. Rapproche-toi, chef", N(distance / 40000));
            CombatModuleComponent fleet = ModuleDe(j, sol);
            Bascule attendues = new Bascule();
            attendues.c = fleet;
            attendues.dehors = false;
            // Records whether any fleet slot already had a fleet out before this launch.
            for (int n = 0; n < fleet.fleetCount; n++) attendues.dehors |= fleet.moduleFleets[n].fleetId > 0;
            // Ground launches pass an empty string, space launches pass "spatiale".
            string reponse = Lancer(j, sol ? "" : "spatiale", new List<int>());
            // If Viser returns 0, only the launch reply is given and no pursuit is stored.
            if (Viser(j, sol, cible, false) == 0) return reponse;
            // These fields drive ContinuerAttaque; poursuitePour ties the pursuit to the current
            // game data, so loading another save ends it.
            evasion = 0; poursuite = cle; poursuiteSol = sol; poursuiteCentre = centre; poursuiteRuche = ruche;
            poursuitePour = GameMain.data;
            semees.Clear();
            // Resetting these lets each "too far" warning be spoken once more in the new pursuit.
            tropLoinDit = horsPortee = false;
            // The previous attack settings are kept before they are forced on; attendues.defaire
            // is then registered with Retenir, the same way Evasion and PoserCap register their
            // undo delegates.
            attendues.structures = attendues.c.attackBuilding;
            attendues.relais = attendues.c.attackRelay;
            if (quoi != "flotte") attendues.c.attackBuilding = true; // la cible se trouve aussi parmi les structures
            if (quoi == "relais") attendues.c.attackRelay = true;    // ce ne sont pas des structures
            // Only a setting this call actually switched on is reported, and the structures
            // message wins if both were switched.
            string coche = !attendues.structures && attendues.c.attackBuilding ? T(". J'ai coché « Attaquer les structures »")
                : !attendues.relais && attendues.c.attackRelay ? T(". J'ai coché l'attaque des relais") : "";
            Retenir(attendues.defaire);
            return derniere + T("La flotte attaque {0}", quoiC) + coche;
        }

        /// <summary>
        /// Polled with a speech callback that takes a message code. It does nothing without a
        /// pursuit, and it drops the pursuit if the save changed, the player died, combat is not
        /// allowed, or a ground pursuit has no factory.
        /// </summary>
        public static void ContinuerAttaque(Action<int, string, string> dire) {
            if (poursuite == "") return;
            Player j = GameMain.mainPlayer;
            bool sol = poursuiteSol;
            if (poursuitePour != GameMain.data || !j.isAlive || !CombatAutorise || (sol && j.factory == null)) {
                poursuite = "";
                return;
            }
            CombatModuleComponent fleet = ModuleDe(j, sol);
            int dehors = 0, commande = 0, planee = 0;
            // Counts the fleets that are out and those in command. In space a fleet out of command
            // is marked lost beyond 70000 and put back in command only once it is under 62000; the
            // gap stops it flipping on every call, e.g. a lost fleet at 65000 stays lost.
            for (int n = 0; n < fleet.fleetCount; n++) {
                // An empty slot can no longer be lost, so its index leaves semees.
                if (fleet.moduleFleets[n].fleetId <= 0) { semees.Remove(n); continue; }
                dehors++;
                if (!sol && !fleet.moduleFleets[n].inCommand) {
                    double dist = (PosFlotte(j, sol, fleet.moduleFleets[n].fleetId) - j.uPosition).magnitude;
                    if (dist > 70000) semees.Add(n);
                    else if (dist < 62000 && semees.Remove(n)) fleet.moduleFleets[n].inCommand = true;
                }
                if (fleet.moduleFleets[n].inCommand) commande++;
            }
            if (dehors == 0) { poursuite = ""; return; }
            // With no fleet in command, the pursuit ends unless some fleets are only lost; then
            // code 151 is spoken once and the next calls wait.
            if (commande == 0) {
                if (semees.Count == 0) { poursuite = ""; return; }
                if (!tropLoinDit) { tropLoinDit = true; dire(151, "", ""); }
                return;
            }
            tropLoinDit = false;
            FleetComponent[] flottes = Flottes(j, sol);
            // Only the first fleet that is in command and has no target (target.id <= 0) is
            // retargeted per call; the others wait for later calls.
            for (int n = 0; n < fleet.fleetCount && planee == 0; n++)
                if (fleet.moduleFleets[n].fleetId > 0 && fleet.moduleFleets[n].inCommand
                    && flottes[fleet.moduleFleets[n].fleetId].target.id <= 0)
                    planee = fleet.moduleFleets[n].fleetId;
            if (planee == 0) return;
            // Low mech energy ends the pursuit with code 152.
            if (j.mecha.EnergyIsLow()) { poursuite = ""; dire(152, "", ""); return; }
            SkillTarget cible; double distance;
            // The search starts from the fleet's position, so the next target is the one nearest
            // the fleet, not the player.
            VectorLF3 pointFlotte = PosFlotte(j, sol, planee);
            bool trouvee = ChercherCible(j, sol, poursuite, poursuiteRuche, poursuiteCentre, pointFlotte, out cible, out distance);
            TypeCible type = TypeDe(poursuite);
            // When the typed targets run out, the end is announced only if Compter shows none left
            // (159 for a core, 156 otherwise). The pursuit then switches to "tout" for good, and
            // in space structure attacks are enabled.
            if (!trouvee && type != null) {
                if (Compter(sol ? j.factory.planetId : poursuiteRuche)[poursuite] == 0) {
                    if (type.Cle == "noyau") dire(159, "", ""); else dire(156, "", Plus(type));
                }
                poursuite = "tout";
                if (!sol) fleet.attackBuilding = true;
                trouvee = ChercherCible(j, sol, poursuite, poursuiteRuche, poursuiteCentre, pointFlotte, out cible, out distance);
            }
            // A seed pursuit ends silently once no seed is found or the nearest one is beyond five
            // times the space range.
            if (poursuite == "graine" && (!trouvee || distance > 5 * Portee(false))) { poursuite = ""; return; }
            if (!trouvee) { poursuite = ""; dire(153, "", ""); return; }
            // On the ground, being out of range ends the pursuit; in space, horsPortee keeps the
            // warning to one and later calls keep trying.
            if (distance > Portee(sol)) {
                if (sol) { poursuite = ""; dire(151, "", ""); return; }
                if (!horsPortee) { horsPortee = true; dire(151, "", ""); }
                return;
            }
            horsPortee = false;
            // Unlike Attaquer, this aims with the flag set to true.
            Viser(j, sol, cible, true);
        }

        /// <summary>
        /// Prefers the planet SuivreRetour last recorded for this save; otherwise it returns the
        /// nearest planet whose factory has entities, and 0 when there is none.
        /// </summary>
        private static int DernierePlanete() {
            if (dernierePour == GameMain.data && dernierePlanete > 0) return dernierePlanete;
            VectorLF3 pos = GameMain.mainPlayer.uPosition;
            return Usines("").Where(f => f.entityCount > 0).OrderBy(f => (f.planet.uPosition - pos).magnitude)
                .Select(f => f.planet.astroId).FirstOrDefault();
        }

        /// <summary>
        /// Counts the fleets out in the space module, and in the ground module when a factory
        /// exists. distance is the farthest space fleet from the player; ground fleets add to the
        /// count only.
        /// </summary>
        private static int FlottesDehors(out double distance) {
            Player j = GameMain.mainPlayer;
            int n = 0; distance = 0;
            foreach (bool sol in new[] { false, true }) if (!sol || j.factory != null) {
                CombatModuleComponent fleet = ModuleDe(j, sol);
                for (int i = 0; fleet != null && i < fleet.fleetCount; i++) if (fleet.moduleFleets[i].fleetId > 0) {
                    n++;
                    if (!sol) distance = Math.Max(distance, (PosFlotte(j, false, fleet.moduleFleets[i].fleetId) - j.uPosition).magnitude);
                }
            }
            return n;
        }

        /// <summary>
        /// Starts an escape stage and restarts its call counter, tied to the current save.
        /// </summary>
        private static void AttendreFlotte(int etape) { evasion = etape; evasionSecondes = 0; evasionPour = GameMain.data; }

        private static string Evasion(Player j) {
            double loin;
            bool dehors = FlottesDehors(out loin) > 0;
            PlayerNavigation nav = j.navigation;
            // The current indicator is kept so the undo delegate below can restore it.
            int avant = nav.indicatorAstroId;
            int cap = DernierePlanete();
            if (dehors) { Rappeler(); AttendreFlotte(1); }
            string reponse = T("Évasion");
            // A course is set only when a last planet exists, markers are allowed and the player
            // is not standing on a planet (no local planet, or sailing).
            if (cap > 0 && RepereAutorise && (GameMain.localPlanet == null || j.sailing)) {
                nav.indicatorAstroId = cap;
                reponse += T(". Cap sur {0}", NomAstre(cap));
                EtatVol etat = LireVol();
                Astre coupee = etat == null ? null : Copilote.RucheSurTrajet(etat);
                if (coupee != null) reponse += T(". Attention, {0} est sur la route", coupee.Nom);
            }
            // The undo stops the escape follow-up and restores the previous indicator, which is
            // harmless when no course was set.
            Retenir(delegate { evasion = 0; nav.indicatorAstroId = avant; return T("Évasion annulée"); });
            return reponse + (dehors ? T(". La flotte revient") : "");
        }

        /// <summary>
        /// Each call records the landed planet for DernierePlanete and counts one second of the
        /// escape, giving up after 120. At stage 1 it waits while fleets are beyond 2000, under 20
        /// seconds and not warping, then calls Rentrer and moves to stage 2.
        /// </summary>
        public static void SuivreRetour(Action<int, string, string> dire) {
            Player j = GameMain.mainPlayer;
            if (!j.sailing && GameMain.localPlanet != null) { dernierePlanete = GameMain.localPlanet.astroId; dernierePour = GameMain.data; }
            if (evasion == 0) return;
            if (evasionPour != GameMain.data || !j.isAlive || ++evasionSecondes > 120) { evasion = 0; return; }
            double loin;
            int dehors = FlottesDehors(out loin);
            if (evasion == 1 && dehors > 0) {
                if (loin > 2000 && evasionSecondes < 20 && !j.warping) return;
                Rentrer();
                evasion = 2;
                return;
            }
            // Once no fleet is out, stage 3 or warping selects code 157, anything else 158, and
            // the escape ends.
            if (dehors > 0) return;
            dire(evasion == 3 || j.warping ? 157 : 158, "", "");
            evasion = 0;
        }

        /// <summary>
        /// No offer is made when there is no planet, markers are off, or the player is already
        /// landed on it. Otherwise the delegate keeps cap and the question stays valid for 40
        /// seconds in this save.
        /// </summary>
        private static string Proposer(int cap) {
            if (cap <= 0 || !RepereAutorise) return "";
            Player j = GameMain.mainPlayer;
            if (GameMain.localPlanet != null && GameMain.localPlanet.astroId == cap && !j.sailing) return "";
            propositionPour = GameMain.data;
            propositionFin = DateTime.Now.AddSeconds(40);
            proposition = delegate { return PoserCap(cap); };
            return T(". Je mets le cap ?");
        }

        /// <summary>
        /// The undo says "Itinéraire annulé" when there was no earlier course (avant &lt;= 0), and
        /// otherwise restores that course; the reply uses the flight phrase whenever the flight
        /// state has a target.
        /// </summary>
        private static string PoserCap(int cap) {
            PlayerNavigation nav = GameMain.mainPlayer.navigation;
            int avant = nav.indicatorAstroId;
            nav.indicatorAstroId = cap;
            Retenir(delegate { nav.indicatorAstroId = avant; return avant <= 0 ? T("Itinéraire annulé") : T("Retour au cap précédent"); });
            EtatVol etat = LireVol();
            return T("Cap sur {0}", etat == null || etat.Cible == "" ? NomAstre(cap) : Copilote.Phrase(etat));
        }

        /// <summary>
        /// Besides the question, this stores a refusal handler. refusDe records which question it
        /// belongs to, so a later Proposer that replaces proposition without touching refus cannot
        /// trigger a stale refusal.
        /// </summary>
        internal static void ProposerPublic(Func<string> f, Func<string> non) {
            propositionPour = GameMain.data;
            propositionFin = DateTime.Now.AddSeconds(40);
            proposition = f;
            refus = non;
            refusDe = f;
        }

        private static string Repondre(bool oui) {
            // An expired question, or one from another save, counts as no question.
            Func<string> question = propositionPour == GameMain.data && DateTime.Now < propositionFin ? proposition : null;
            Func<string> sinon = question != null && question == refusDe ? refus : null;
            // Pending state is cleared before the handler runs, so an answer is used once and any
            // question the handler poses itself survives.
            proposition = null; refus = null; refusDe = null;
            return (oui ? "OUI\n" : "NON\n") + (question == null ? T("Je n'ai rien demandé")
                : oui ? question() : sinon != null ? sinon() : T("D'accord"));
        }

        private static int IdObjet(string nom, out string erreur) {
            erreur = "";
            // Three passes, each run only if the last found nothing: exact simplified display
            // name, exact simplified internal name, then partial display name. Several matches
            // give 0 and list at most five names.
            List<ItemProto> trouves = LDB.items.dataArray.Where(p => Simple(NomObjet(p.ID)) == Simple(nom)).ToList();
            if (trouves.Count == 0) trouves = LDB.items.dataArray.Where(p => Simple(p.name) == Simple(nom)).ToList();
            if (trouves.Count == 0) trouves = LDB.items.dataArray.Where(p => Contient(NomObjet(p.ID), nom)).ToList();
            if (trouves.Count == 0) erreur = T("Objet introuvable : {0}", nom);
            else if (trouves.Count > 1) erreur = T("Plusieurs objets : {0}", string.Join(", ", trouves.Take(5).Select(p => NomObjet(p.ID)).ToArray()));
            return trouves.Count == 1 ? trouves[0].ID : 0;
        }

        // Ou('produit=condensateur') : où on en fabrique ; ou('trouve=condensateur') : où sont rangés ceux qu'on a fabriqués.
        private static string Ou(Dictionary<string, string> a) {
            string produit = Arg(a, "produit", ""), trouve = Arg(a, "trouve", "");
            if (produit == "" && trouve == "") return "OÙ\n" + T("Préciser ?produit= ou ?trouve=");
            string erreur;
            // When both arguments are given, produit wins.
            int id = IdObjet(produit != "" ? produit : trouve, out erreur);
            if (id == 0) return "OÙ\n" + erreur;
            return "OÙ\n" + NomObjet(id) + ". " + (produit != "" ? OuProduit(id) : OuTrouver(id));
        }

        private static string OuProduit(int id) {
            var produisent = new List<KeyValuePair<PlanetFactory, Objet>>();
            Objet o;
            foreach (PlanetFactory f in Usines("")) {
                var une = new List<PlanetFactory> { f };
                // Each factory is analysed alone. It counts when Prod[1], read by the reply as a
                // per-minute rate, or Total is positive, so a stopped line with items still
                // counts.
                if (Analyser(une, false).TryGetValue(id, out o) && (o.Prod[1] > 0 || o.Total > 0))
                    produisent.Add(new KeyValuePair<PlanetFactory, Objet>(f, o));
            }
            if (produisent.Count == 0) return T("Tu n'en produis nulle part");
            // Ranked by Prod[1], then by Total; the best is described, up to two others are named,
            // and a course to the best is offered.
            produisent = produisent.OrderByDescending(x => x.Value.Prod[1]).ThenByDescending(x => x.Value.Total).ToList();
            Objet ob = produisent[0].Value;
            return T("Sur {0}", NomPlanete(produisent[0].Key)) + (ob.Prod[1] > 0 ? T(", {0} par minute", N(ob.Prod[1])) : T(", à l'arrêt"))
                + (ob.Stock > 0 ? T(", {0} en stock", N(ob.Stock)) : "")
                + (produisent.Count > 1 ? T(". Aussi sur {0}", string.Join(", ", produisent.Skip(1).Take(2).Select(x => NomPlanete(x.Key)).ToArray())) : "")
                + Proposer(produisent[0].Key.planet.astroId);
        }

        private static string OuTrouver(int id) {
            Player j = GameMain.mainPlayer;
            // ici is null while sailing, so every station then uses the remote distance form.
            PlanetFactory ici = j.sailing ? null : j.factory;
            PlanetFactory meilleur = null;
            double d, meilleurDist = double.MaxValue;
            int bestSt = 0, bestCount = 0, bestCap = 0;
            string bestLieu = "";
            foreach (PlanetFactory f in Usines("")) {
                foreach (StationComponent st in StationsDe(f)) {
                    foreach (StationStore cell in st.storage) {
                        if (cell.itemId != id || cell.count <= 0) continue;
                        // Stations on the current planet use local distance; others use 10000 plus
                        // the planet's universe distance, which ranks them behind nearby local
                        // stations.
                        d = f == ici ? ((VectorLF3)j.position - (VectorLF3)f.entityPool[st.entityId].pos).magnitude : 10000 + (f.planet.uPosition - j.uPosition).magnitude;
                        bool suffisant = cell.count >= 100;
                        // bestCap is capped at 100. Until a cell with 100 or more is found, a
                        // bigger count wins; after that only closer cells with 100 or more win.
                        // E.g. 30 near, 80 far, 150 far, 120 near: 80 beats 30, 150 beats 80, then
                        // 120 wins by being closer.
                        if (bestCap >= 100 ? suffisant && d < meilleurDist : suffisant || cell.count > bestCap) {
                            meilleurDist = d; meilleur = f; bestSt = st.id; bestCount = cell.count;
                            bestCap = suffisant ? 100 : cell.count;
                            bestLieu = f == ici ? T(", à {0} mètres", N(d)) : "";
                        }
                    }
                }
            }
            if (meilleur == null) return T("Aucune station n'en a");
            return (meilleur == ici ? T("Ici même") : T("Sur {0}", NomPlanete(meilleur))) + T(", station {0}", bestSt) + bestLieu + T(", {0} dedans", N(bestCount)) + ProposerStation(meilleur, bestSt);
        }

        // Nombre de sortes de bâtiments qu'une planète sait fabriquer d'après ses recettes
        private static int SortesDeBatiments(PlanetFactory f) {
            // Scans assembler slots 1 to cursor - 1, skipping free slots (id != index) and those
            // without a recipe, and counts the distinct buildable results.
            var produits = new HashSet<int>();
            int curseur = f.factorySystem.assemblerCursor;
            for (int i = 1; i < curseur; i++) {
                AssemblerComponent a = f.factorySystem.assemblerPool[i];
                if (a.id != i || a.recipeId <= 0) continue;
                RecipeProto r = LDB.recipes.Select(a.recipeId);
                if (r == null) continue;
                foreach (int m in r.Results) {
                    ItemProto ip = LDB.items.Select(m);
                    if (ip != null && ip.CanBuild) produits.Add(m);
                }
            }
            return produits.Count;
        }

        private static PlanetFactory BasePrincipale(out int sortes) {
            // Ties on building sorts go to the factory with more entities; with no such factory it
            // returns null and 0 sorts.
            var v = Usines("").Where(f => f.entityCount > 0)
                .Select(f => new { F = f, N = SortesDeBatiments(f) })
                .OrderByDescending(x => x.N).ThenByDescending(x => x.F.entityCount).FirstOrDefault();
            sortes = v == null ? 0 : v.N;
            return v == null ? null : v.F;
        }

        // «Où est ma base principale» et «Sur quelles planètes sont mes bâtiments»:
        // La base principale est celle qui fabrique le plus de sortes de bâtiments.
        private static string MesPlanetes(bool principale) {
            int sortes;
            PlanetFactory baseP = BasePrincipale(out sortes);
            if (baseP == null) return "MES PLANÈTES\n" + T("Tu n'as encore aucune usine");
            string prefixe = T("Base principale : {0}", NomPlanete(baseP));
            string reponse = prefixe + (sortes > 0 ? T(", elle fabrique {0} sortes de bâtiments", sortes) : "");
            // The main-base answer offers a course; the full answer adds the planet list, largest
            // first, with a count per planet.
            if (principale) return "MES PLANÈTES\n" + reponse + Proposer(baseP.planet.astroId);
            List<PlanetFactory> avec = Usines("").Where(f => f.entityCount > 0).OrderByDescending(f => f.entityCount).ToList();
            // The two branches differ only in singular or plural wording.
            return "MES PLANÈTES\n" + (avec.Count > 1 ? T("{0} planètes avec des bâtiments. Les plus grosses : {1}", avec.Count,
                    string.Join(", ", avec.Take(5).Select(f => NomPlanete(f)).ToArray()))
                : T("{0} planète avec des bâtiments. Les plus grosses : {1}", avec.Count,
                    string.Join(", ", avec.Take(5).Select(f => NomPlanete(f)).ToArray()))) + ". " + reponse
                + "\n" + string.Join("\n", avec.Select(f => "- " + T("{0} ({1}) : {2} bâtiments", NomPlanete(f), f.planet.star.displayName, f.entityCount)).ToArray());
        }

        // mêmes règles que pour les ruches : le système où l'on est, sinon celui où l'on voit bien
        private static bool SystemeVisible(StarData s) {
            // A system counts as visible if it is the local star or the observe level is at least
            // 3.
            return s == GameMain.localStar || GameMain.history.universeObserveLevel >= 3;
        }

        // ---------- graines d'attaque ----------

        private static List<Graine> Graines() {
            // Empty outside combat mode. Tinder slots run from 1 to cursor - 1, skipping free
            // slots, idle ones (direction 0), those with no enemy and those whose enemy slot holds
            // another id.
            var res = new List<Graine>();
            SpaceSector ss = GameMain.data.spaceSector;
            if (ss == null || !ss.isCombatMode) return res;
            foreach (StarData star in GameMain.galaxy.stars) {
                foreach (EnemyDFHiveSystem h in Ruches(star)) {
                    if (h.tinders == null) continue;
                    for (int n = 1; n < h.tinders.cursor; n++) {
                        DFTinderComponent t = h.tinders.buffer[n];
                        if (t.id != n || t.direction == 0 || t.enemyId <= 0 || ss.enemyPool[t.enemyId].id != t.enemyId) continue;
                        var g = new Graine();
                        // Only target ids above 1000000 are looked up as hives; a seed with no
                        // hive found is skipped.
                        g.Vers = t.targetHiveAstroId > 1000000 ? ss.GetHiveByAstroId(t.targetHiveAstroId) : null;
                        if (g.Vers == null) continue;
                        g.Ennemi = t.enemyId;
                        g.Cible = t.targetHiveAstroId;
                        g.Etape = t.stage;
                        g.Vitesse = ss.enemyPool[t.enemyId].vel;
                        ss.TransformFromAstro(ss.enemyPool[t.enemyId].astroId, ref g.Pos, ss.enemyPool[t.enemyId].pos);
                        // A seed is kept if its target system is visible or it lies within 2.4e6
                        // of the local star. Its arrival time is its distance to the target hive
                        // divided by VitesseGraine.
                        if (!SystemeVisible(g.Vers.starData) && (GameMain.localStar == null || (g.Pos - GameMain.localStar.uPosition).magnitude > 2.4e6)) continue;
                        g.Arrivee = (PosRuche(g.Vers) - g.Pos).magnitude / VitesseGraine;
                        res.Add(g);
                    }
                }
            }
            return res;
        }

        /// <summary>
        /// Picks a unit by size: 3.6e6 gives 1.5 light-years, 100000 gives 2.5 AU, 15000 gives 15
        /// km.
        /// </summary>
        private static string Distance(double d) {
            if (d >= 240000) return T("{0} années-lumière", N(d / 2.4e6));
            if (d >= 20000) return T("{0} unités astronomiques", N(d / 40000));
            return T("{0} kilomètres", N(d / 1000));
        }

        /// <summary>
        /// 75 gives 75 seconds, 600 gives 10 minutes, 7200 gives 2 hours.
        /// </summary>
        private static string Temps(double s) {
            if (s < 90) return T("{0} secondes", Math.Round(s));
            if (s < 5400) return T("{0} minutes", Math.Round(s / 60));
            return T("{0} heures", N(s / 3600));
        }

        private static string PhraseGraine(Graine g, VectorLF3 moi, bool detail) {
            string j = T("vers {0}, à {1}", g.Vers.starData.displayName, Distance((g.Pos - moi).magnitude));
            // The warp time is added whenever EnDistorsion can compute one; the planting time only
            // when detail is asked.
            return j + EnDistorsion(g.Pos) + (detail ? T(". Elle se plantera dans {0}", Temps(g.Arrivee)) : "");
        }

        private static string EnDistorsion(VectorLF3 but) {
            EtatVol e = LireVol();
            VectorLF3 axe = but - GameMain.mainPlayer.uPosition;
            // Nothing is added unless warp is possible and the target is at least 40000 away.
            if (e == null || !e.DistorsionPossible || axe.magnitude < 40000) return "";
            // The flight state is overwritten to aim at the seed before Copilote.Simuler runs, and
            // the warp phase restarts unless the player is already warping.
            e.CibleGenre = 3; e.CibleRayon = 0;
            e.CX = axe.x; e.CY = axe.y; e.CZ = axe.z; e.Distance = axe.magnitude;
            if (!e.Distorsion) e.EtatDistorsion = 0;
            double t;
            // The simulated time is floored at 1 second.
            return T(", {0} en distorsion", Temps(Math.Max(1, Copilote.Simuler(e, out t))));
        }

        private static string ProposerGraine(Graine g, string question) {
            // Copying the ids into locals lets the delegate keep plain values instead of the
            // Graine object.
            int ennemi = g.Ennemi, cible = g.Cible;
            propositionPour = GameMain.data;
            propositionFin = DateTime.Now.AddSeconds(40);
            proposition = delegate { return CapGraine(ennemi, cible); };
            return question;
        }
    }
}
