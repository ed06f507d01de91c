/*
 * The player's orders: the navigation marker (/itineraire), the combat orders and their read-only
 * questions (/combat), the undo of the last order (/annuler), plus the defence of the planet where
 * the player stands (/defense) and the key list the voice program loads (/touches, /touche). Each
 * order that writes into the game passes Retenir a closure that puts things back; Annuler runs it
 * once, in the same game only. The trackers polled each second by JarvisPlugin live here too:
 * EnCombat gives the combat flag, CommencerCombat takes the destruction counts that SuivreCombat
 * later diffs, and SuivreAssauts follows each hive's wave towards our planets through Assaut.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace JarvisDSP
{
    /// <summary>
    /// Genre of a flight target, as EtatVol.CibleGenre holds it: 0 star, 1 planet, 2 hive; a bare
    /// point (a seed, a spot in space) is Inconnu, which Copilote stops short of like a seed.
    /// </summary>
    internal static class TypeAstre
    {
        public const int Inconnu = 3;
    }

    internal static partial class Rapport
    {
        // ───────────── ITINÉRAIRE ─────────────

        private static string Itineraire(Dictionary<string, string> a)
        {
            string vers = Arg(a, "vers", ""), balise = Arg(a, "balise", ""), menace = Arg(a, "menace", ""), ruche = Arg(a, "ruche", "");
            bool annule = Arg(a, "annule", "") != "", devant = Arg(a, "devant", "") != "";
            // Sans argument : où mène le repère, à quelle distance et en combien de temps.
            if (vers == "" && balise == "" && menace == "" && ruche == "" && !annule && !devant)
            {
                EtatVol vol = LireVol();
                return vol == null || vol.Cible == "" ? T("Aucun itinéraire en cours") : Copilote.Phrase(vol);
            }
            if (!RepereAutorise) return T("Le repère de navigation est désactivé dans la configuration du mod");
            PlayerNavigation nav = GameMain.mainPlayer.navigation;
            if (annule)
            {
                int avant = nav.indicatorAstroId, bete = nav.indicatorEnemyId;
                if (avant <= 0 && bete <= 0) return T("Aucun itinéraire à annuler");
                nav.indicatorAstroId = 0;
                nav.indicatorEnemyId = 0;
                baliseVisee = stationVisee = 0;
                Retenir(() => { nav.indicatorAstroId = avant; if (bete > 0) nav.indicatorEnemyId = bete; return T("Itinéraire rétabli"); });
                return T("Itinéraire annulé");
            }
            if (balise != "") return ItineraireBalise(balise);
            if (menace != "") return CapMenace(menace);
            if (ruche != "")
            {
                if (GameMain.localStar == null) return T("Aucune ruche ici, on est entre deux étoiles");
                VectorLF3 moi = GameMain.mainPlayer.uPosition;
                // « proche » : la plus proche des ruches vivantes, sinon celle de cette lettre.
                EnemyDFHiveSystem h = ruche == "proche"
                    ? Ruches(GameMain.localStar).Where(x => x.isAlive).OrderBy(x => (PosRuche(x) - moi).magnitude).FirstOrDefault()
                    : RucheVisee(ruche);
                if (h == null)
                    return ruche != "proche" ? T("Pas de ruche {0} active dans ce système", ruche) : T("Aucune ruche active dans ce système");
                return PoserCap(h.hiveAstroId);
            }
            if (devant)
            {
                EtatVol vol = LireVol();
                if (vol == null) return T("Je ne sais pas où tu regardes");
                // En vol, la direction suivie ; à l'arrêt, celle où regarde le mécha.
                VectorLF3 sens = vol.EnVol && vol.Vitesse > 1 ? new VectorLF3(vol.VX, vol.VY, vol.VZ) : new VectorLF3(vol.FX, vol.FY, vol.FZ);
                int etoile = EtoileDevant(GameMain.mainPlayer.uPosition, sens, 5);
                return etoile == 0 ? T("Aucune étoile droit devant") : PoserCap(etoile);
            }
            // Le nom entier d'abord, puis une partie du nom.
            List<KeyValuePair<int, string>> lieux = Lieux().ToList();
            KeyValuePair<int, string> lieu = lieux.FirstOrDefault(x => Simple(x.Value) == Simple(vers));
            if (lieu.Key == 0) lieu = lieux.FirstOrDefault(x => Contient(x.Value, vers));
            if (lieu.Key == 0) return T("Je ne connais pas de lieu de ce nom : {0}", vers);
            return PoserCap(lieu.Key);
        }

        /// <summary>
        /// "pire" aims at the hive or ground base with the highest threat ratio, as Menace computes
        /// it; a number aims at the planet that holds the live ground base of that number, the
        /// nearest one when several planets do.
        /// </summary>
        private static string CapMenace(string quoi)
        {
            VectorLF3 moi = GameMain.mainPlayer.uPosition;
            int cap = 0;
            double pire = -1;
            int numero;
            bool parNumero = int.TryParse(quoi, out numero);
            if (!parNumero && quoi != "pire") return T("Préciser ?menace=pire ou le numéro de la base");
            if (!parNumero && GameMain.data.spaceSector != null && GameMain.data.spaceSector.dfHives != null)
                foreach (EnemyDFHiveSystem r in GameMain.data.spaceSector.dfHives)
                    for (EnemyDFHiveSystem h = r; h != null; h = h.nextSibling)
                    {
                        double m = (double)h.evolve.threat / Math.Max(1, h.evolve.maxThreat);
                        if (h.isAlive && m > pire) { pire = m; cap = h.hiveAstroId; }
                    }
            double loin = double.MaxValue;
            foreach (PlanetFactory f in Usines(""))
                for (int b = 1; f.enemySystem != null && b < f.enemySystem.bases.cursor; b++)
                {
                    DFGBaseComponent x = f.enemySystem.bases.buffer[b];
                    if (x == null || x.id != b || BaseRasee(f, x)) continue;
                    double m = (double)x.evolve.threat / Math.Max(1, x.evolve.maxThreat);
                    double d = (f.planet.uPosition - moi).magnitude;
                    if (parNumero ? b == numero && d < loin : m > pire) { pire = m; loin = d; cap = f.planet.astroId; }
                }
            if (cap == 0) return parNumero ? T("Aucune base numéro {0}", numero) : T("Aucune menace en vue");
            return PoserCap(cap);
        }

        /// <summary>
        /// The star whose direction from depuis lies within degres of sens, the nearest first, as
        /// an astroId; 0 when none does or sens has no length.
        /// </summary>
        private static int EtoileDevant(VectorLF3 depuis, VectorLF3 sens, int degres)
        {
            double n = sens.magnitude;
            if (n < 1e-6) return 0;
            double cos = Math.Cos(degres * Math.PI / 180);
            int etoile = 0;
            double loin = double.MaxValue;
            foreach (StarData s in GameMain.galaxy.stars)
            {
                if (s == null) continue;
                VectorLF3 v = s.uPosition - depuis;
                double d = v.magnitude;
                if (d < 1 || (v.x * sens.x + v.y * sens.y + v.z * sens.z) / (d * n) < cos || d >= loin) continue;
                loin = d;
                etoile = s.astroId;
            }
            return etoile;
        }

        // ───────────── COMBAT ─────────────

        private static string Combat(Dictionary<string, string> a)
        {
            Player j = GameMain.mainPlayer;
            string ordre = Arg(a, "ordre", "etat");
            string ruche = Arg(a, "ruche", "");
            // Les questions se posent toujours ; seuls les ordres tiennent au réglage.
            switch (ordre)
            {
                case "etat": return EtatCombat(j);
                case "rapport": return RapportCourt();
                case "pertes": return RapportDemande();
                case "reserves": return Reserves(ruche);
                case "scan": return Scanner(j, ruche, Arg(a, "lieu", "") == "sol");
            }
            if (!CombatAutorise) return T("Les ordres de combat sont désactivés dans la configuration du mod");
            switch (ordre)
            {
                case "mode":
                case "quitter":
                    bool avant = j.mecha.combatMode;
                    j.mecha.combatMode = ordre == "mode";
                    Retenir(() => { j.mecha.combatMode = avant; return avant ? T("Retour en mode combat") : T("Fin du mode combat"); });
                    return ordre == "mode" ? T("Mode combat") : T("Fin du mode combat");
                case "lancer":
                    List<int> lances = new List<int>();
                    string dit = Lancer(j, Arg(a, "unites", "toutes"), lances);
                    if (lances.Count > 0)
                    {
                        CombatModuleComponent c = ModuleDe(j, Arg(a, "unites", "") != "spatiale" && AuSol(j));
                        Retenir(() => { foreach (int i in lances) c.RetractFleet(j, i); return T("La flotte rentre"); });
                    }
                    return dit;
                case "rappeler":
                    string suivie = poursuite;
                    string rappel = Rappeler();
                    if (rappel != T("Aucune flotte dehors")) Retenir(() => { poursuite = suivie; return T("Rappel annulé"); });
                    return rappel;
                case "rentrer":
                    List<KeyValuePair<CombatModuleComponent, int>> rentrees = new List<KeyValuePair<CombatModuleComponent, int>>();
                    string rentre = Rentrer(rentrees);
                    if (rentrees.Count > 0)
                        Retenir(() => { foreach (KeyValuePair<CombatModuleComponent, int> x in rentrees) x.Key.DeployFleet(j, x.Value); return T("La flotte repart"); });
                    return rentre;
                case "evasion": return Evasion(j);
                case "attaquer": return Attaquer(j, Arg(a, "cible", "proche"), ruche, Arg(a, "lieu", ""));
            }
            return T("Ordre de combat inconnu : {0}", ordre);
        }

        /// <summary>
        /// Launches fleet slots of the ground module, or of the space one for "spatiale" or when
        /// the player is not on the ground: all of them ("toutes" or empty), the first half rounded
        /// up ("moitie"), two ("deux"), or the slot named by its letter ("A" is the first). Slots
        /// already out are left alone; each slot launched is added to lances and put under
        /// command.
        /// </summary>
        private static string Lancer(Player j, string unites, List<int> lances)
        {
            bool sol = unites != "spatiale" && AuSol(j);
            CombatModuleComponent c = ModuleDe(j, sol);
            if (c == null || c.fleetCount == 0) return sol ? T("Aucune flotte au sol dans le mécha") : T("Aucune flotte spatiale dans le mécha");
            int premier = 0, combien = c.fleetCount;
            if (unites == "moitie") combien = (c.fleetCount + 1) / 2;
            else if (unites == "deux") combien = 2;
            else if (unites.Length == 1 && char.IsLetter(unites[0])) { premier = char.ToUpperInvariant(unites[0]) - 'A'; combien = 1; }
            if (premier >= c.fleetCount) return T("Il n'y a pas d'escadrille {0}", unites.ToUpperInvariant());
            for (int i = premier; i < c.fleetCount && i < premier + combien; i++)
            {
                if (c.moduleFleets[i].fleetId > 0) continue;
                c.DeployFleet(j, i);
                if (c.moduleFleets[i].fleetId <= 0) continue;
                c.moduleFleets[i].inCommand = true;
                lances.Add(i);
            }
            if (lances.Count == 0) return T("La flotte est déjà dehors");
            return lances.Count > 1 ? T("{0} escadrilles lancées", lances.Count) : T("Escadrille lancée");
        }

        /// <summary>
        /// Ends the pursuit and gives every fleet out an empty target, so they come back to the
        /// mecha; they stay out until Rentrer.
        /// </summary>
        private static string Rappeler()
        {
            Player j = GameMain.mainPlayer;
            poursuite = "";
            SkillTarget rien = new SkillTarget();
            int n = 0;
            foreach (bool sol in new[] { false, true })
            {
                if (sol && j.factory == null) continue;
                CombatModuleComponent c = ModuleDe(j, sol);
                FleetComponent[] flottes = Flottes(j, sol);
                for (int i = 0; c != null && i < c.fleetCount; i++)
                {
                    int f = c.moduleFleets[i].fleetId;
                    if (f <= 0) continue;
                    c.moduleFleets[i].inCommand = true;
                    flottes[f].GiveAttackTargetOrder(ref rien);
                    n++;
                }
            }
            return n == 0 ? T("Aucune flotte dehors") : T("La flotte revient");
        }

        // Les escadrilles rentrent dans le mécha ; rentrees, si on la donne, reçoit chaque case rentrée.
        private static string Rentrer(List<KeyValuePair<CombatModuleComponent, int>> rentrees = null)
        {
            Player j = GameMain.mainPlayer;
            poursuite = "";
            int n = 0;
            foreach (bool sol in new[] { false, true })
            {
                if (sol && j.factory == null) continue;
                CombatModuleComponent c = ModuleDe(j, sol);
                for (int i = 0; c != null && i < c.fleetCount; i++)
                {
                    if (c.moduleFleets[i].fleetId <= 0) continue;
                    c.RetractFleet(j, i);
                    if (rentrees != null) rentrees.Add(new KeyValuePair<CombatModuleComponent, int>(c, i));
                    n++;
                }
            }
            return n == 0 ? T("Aucune flotte dehors") : T("La flotte rentre");
        }

        private static string EtatCombat(Player j)
        {
            double loin;
            int dehors = FlottesDehors(out loin);
            string etat = (j.mecha.combatMode ? T("Mode combat") : T("Hors mode combat"))
                + ". " + (dehors == 0 ? T("Aucune flotte dehors") : dehors > 1 ? T("{0} escadrilles dehors", dehors) : T("1 escadrille dehors"))
                + (loin >= 1000 ? T(", la plus loin à {0}", Distance(loin)) : "");
            if (poursuite != "" && poursuitePour == GameMain.data) etat += T(". Attaque en cours");
            if (evasion != 0 && evasionPour == GameMain.data) etat += T(". Évasion en cours");
            return etat + (EnCombat() ? T(". On est au combat") : "");
        }

        // ───────────── ANNULER ─────────────

        // Chaque ordre laisse de quoi se défaire ; seul le dernier compte.
        private static void Retenir(Func<string> f)
        {
            defaire = f;
            defairePour = GameMain.data;
        }

        /// <summary>
        /// Runs the undo of the last order once, and only in the game it was given in. The field is
        /// cleared before the call, so an undo that itself leaves an undo keeps it.
        /// </summary>
        private static string Annuler()
        {
            Func<string> f = defairePour == GameMain.data ? defaire : null;
            defaire = null;
            return f == null ? T("Rien à annuler") : f();
        }

        // ───────────── DÉFENSE ─────────────

        /// <summary>
        /// Counts live turrets. A non-laser turret is empty when it has neither items nor bullets
        /// loaded; laser turrets are never counted as empty.
        /// </summary>
        private static int Tourelles(PlanetFactory f, out int vides)
        {
            int tourelles = 0; vides = 0;
            DataPool<TurretComponent> tu = f.defenseSystem.turrets;
            for (int i = 1; i < tu.cursor; i++)
            {
                if (tu.buffer[i].id != i) continue;
                tourelles++;
                if (tu.buffer[i].type != ETurretType.Laser && tu.buffer[i].itemCount <= 0 && tu.buffer[i].bulletCount <= 0) vides++;
            }
            return tourelles;
        }

        private static string Defense()
        {
            PlanetData p = GameMain.localPlanet;
            if (p == null || p.factory == null) return "DÉFENSE\n" + T("Il faut être sur une planète exploitée");
            PlanetFactory f = p.factory;
            List<string> l = new List<string>();
            int vides, tourelles = Tourelles(f, out vides);
            l.Add(p.displayName + " : " + (tourelles == 0 ? T("aucune tourelle") : T("{0} tourelles, {1} sans munitions", tourelles, vides)));
            int champs = 0;
            for (int i = 1; i < f.entityCursor; i++)
                if (f.entityPool[i].id == i && f.entityPool[i].fieldGenId > 0) champs++;
            l.Add(champs == 0 ? T("Pas de bouclier") : T("Bouclier : {0} générateurs", champs));
            int bases = 0;
            for (int b = 1; f.enemySystem != null && b < f.enemySystem.bases.cursor; b++)
            {
                DFGBaseComponent x = f.enemySystem.bases.buffer[b];
                if (x == null || x.id != b || BaseRasee(f, x)) continue;
                bases++;
                l.Add(T("Base numéro {0} : niveau {1}, menace {2}", x.id, x.evolve.level, Pct((double)x.evolve.threat / Math.Max(1, x.evolve.maxThreat)))
                    + (x.hasAssaultingUnit || x.hasIncomingAssaultingUnit ? T(", ATTAQUE EN COURS") : ""));
            }
            if (bases == 0) l.Add(T("Aucune base ennemie"));
            string trous = Trous(f);
            if (trous != "") l.Add(trous);
            return "DÉFENSE\n" + string.Join("\n", l.Select(x => "- " + x).ToArray());
        }

        // ───────────── TOUCHES ─────────────

        // La touche réglée : celle du joueur, sinon celle par défaut.
        private static string TexteTouche(BuiltinKey k)
        {
            CombineKey[] ors = VFInput.override_keys;
            CombineKey c = ors == null || k.id >= ors.Length || ors[k.id].IsNull() ? k.key : ors[k.id];
            return c.IsNull() ? T("aucune touche") : c.ToString();
        }

        /// <summary>
        /// One line per key, "id|name|key", the form the voice program loads: the name is what the
        /// player says, the id what it sends back to /touche.
        /// </summary>
        private static string Touches()
        {
            KeyConfig c = DSPGame.key;
            if (c == null || c.builtinKeys == null) return "TOUCHES\n" + T("Touches introuvables");
            return "TOUCHES\n" + string.Join("\n", c.builtinKeys
                .Select(k => k.id + "|" + Propre(TouchesJarvis.Nom(k)) + "|" + Propre(TexteTouche(k))).ToArray());
        }

        private static string Touche(int id)
        {
            if (id == 0) return T("Préciser ?id=");
            KeyConfig c = DSPGame.key;
            BuiltinKey[] k = c == null || c.builtinKeys == null ? new BuiltinKey[0] : c.builtinKeys.Where(x => x.id == id).ToArray();
            if (k.Length == 0) return T("Aucune touche numéro {0}", id);
            return TouchesJarvis.Nom(k[0]) + " : " + TexteTouche(k[0]);
        }

        // ───────────── SUIVI DU COMBAT ─────────────

        /// <summary>
        /// In combat: the mecha in combat mode, a fleet out with a target, or a wave followed by
        /// SuivreAssauts.
        /// </summary>
        public static bool EnCombat()
        {
            Player j = GameMain.mainPlayer;
            if (j == null || j.mecha == null) return false;
            if (j.mecha.combatMode || assautsPour == GameMain.data && assauts.Count > 0) return true;
            foreach (bool sol in new[] { false, true })
            {
                if (sol && j.factory == null) continue;
                CombatModuleComponent c = ModuleDe(j, sol);
                FleetComponent[] flottes = Flottes(j, sol);
                for (int i = 0; c != null && i < c.fleetCount; i++)
                    if (c.moduleFleets[i].fleetId > 0 && flottes[c.moduleFleets[i].fleetId].target.id > 0) return true;
            }
            return false;
        }

        // Au début d'un combat : les compteurs de destructions servent de point de départ, et le
        // premier avis de pertes attend 10 vaisseaux.
        private static void CommencerCombat()
        {
            depart = Destructions();
            departPour = GameMain.data;
            secondes = 0;
            palierPertes = 10;
        }

        /// <summary>
        /// Total destructions so far per model id, from the game's kill statistics; models never
        /// destroyed are left out.
        /// </summary>
        private static Dictionary<int, long> Destructions()
        {
            Dictionary<int, long> d = new Dictionary<int, long>();
            KillStatistics k = GameMain.statistics.kill;
            for (int i = 1; k != null && k.modelKills != null && i < k.modelKills.Length; i++)
                if (k.modelKills[i] > 0) d[i] = k.modelKills[i];
            return d;
        }

        // Nos vaisseaux détruits depuis le début du combat.
        private static long VaisseauxPerdus()
        {
            if (depart == null || departPour != GameMain.data) return 0;
            long n = 0;
            foreach (KeyValuePair<int, long> k in Destructions())
            {
                ModelProto p = LDB.models.Select(k.Key);
                if (p == null || p.ObjectType != EObjectType.Craft) continue;
                long avant;
                depart.TryGetValue(k.Key, out avant);
                n += Math.Max(0, k.Value - avant);
            }
            return n;
        }

        /// <summary>
        /// Each hive that attacks one of our systems gets an Assaut, fed with the distance from its
        /// nearest unit to the nearest of our planets there and its number of units; a hive no
        /// longer attacking closes its Assaut. Another game, or game time going back, drops them
        /// all without a word.
        /// </summary>
        public static void SuivreAssauts(Action<int, string, string> dire)
        {
            double maintenant = GameMain.gameTick / 60.0;
            if (assautsPour != GameMain.data || maintenant < tempsAssauts)
            {
                assauts.Clear();
                assautsPour = GameMain.data;
            }
            tempsAssauts = maintenant;
            SpaceSector sp = GameMain.data.spaceSector;
            HashSet<int> vues = new HashSet<int>();
            if (sp != null && sp.isCombatMode)
            {
                List<PlanetData> nos = Usines("").Select(f => f.planet).ToList();
                foreach (StarData s in nos.Select(p => p.star).Distinct())
                    foreach (EnemyDFHiveSystem h in Ruches(s))
                    {
                        if (!h.isAlive || !h.hasAssaultingUnit && !h.hasIncomingAssaultingUnit) continue;
                        int vaisseaux = 0;
                        double loin = double.MaxValue;
                        string lieu = "";
                        for (int i = 1; i < sp.enemyCursor; i++)
                        {
                            EnemyData e = sp.enemyPool[i];
                            if (e.id != i || e.originAstroId != h.hiveAstroId || e.unitId <= 0) continue;
                            vaisseaux++;
                            VectorLF3 pos;
                            sp.TransformFromAstro(e.astroId, out pos, e.pos);
                            foreach (PlanetData p in nos.Where(x => x.star == s))
                            {
                                double d = (pos - p.uPosition).magnitude - p.realRadius;
                                if (d < loin) { loin = d; lieu = p.displayName; }
                            }
                        }
                        // Une vague annoncée mais pas encore partie : rien à suivre.
                        if (vaisseaux == 0) continue;
                        Assaut x;
                        if (!assauts.TryGetValue(h.hiveAstroId, out x)) assauts[h.hiveAstroId] = x = new Assaut();
                        x.Lieu = lieu;
                        x.Suivre(maintenant, Math.Max(0, loin), vaisseaux, dire);
                        vues.Add(h.hiveAstroId);
                    }
            }
            foreach (int fini in assauts.Keys.Where(k => !vues.Contains(k)).ToList())
            {
                assauts[fini].Finir(dire);
                assauts.Remove(fini);
            }
        }
    }
}
