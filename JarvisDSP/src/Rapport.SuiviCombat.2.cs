/*
 * Tracks a combat from start to end and builds the sentences the mod speaks about it, using the
 * tally saved when the fight began as the baseline for what has changed since. SuivreCombat runs
 * every second: it starts a combat, reports losses at growing thresholds while fighting, and gives
 * a short report plus any leftover relays once the fight ends. A separate scan counts the targets
 * left on a planet or around a hive and saves that count in bilan, so later short reports and the
 * leftover check measure progress against it. ChercherCible and Viser then pick an enemy in range
 * and hand it to the player's fleets. Every saved state is dropped or ignored once GameMain.data
 * is no longer the game it was taken from.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace JarvisDSP;

/// <summary>
/// Suit un combat : le compte pris au début du cycle est comparé à l'état de
/// chaque réplique, le résultat est dit aussi à la voix.
/// </summary>
internal static partial class Rapport
{
    static string RapportCombat(bool detail)
    {
        // Nothing is reported without a starting tally from the same game, so loading another save
        // yields an empty report instead of mixing counts from two games.
        if (depart == null || departPour != GameMain.data) return "";
        var bateaux = new List<KeyValuePair<string, long>>();
        var flottes = new List<KeyValuePair<string, long>>();
        var batiments = new List<KeyValuePair<string, long>>();
        // Each entry of Destructions is a model id with a running total; only the part above the
        // starting count belongs to this fight, so totals that did not grow are skipped.
        foreach (var d in Destructions())
        {
            depart.TryGetValue(d.Key, out long avant);
            if (d.Value <= avant) continue;
            // The model's object type decides the bucket: enemies destroyed, own craft lost, or
            // own buildings lost; other types and unknown ids are dropped.
            ModelProto modele = LDB.models.Select(d.Key);
            if (modele == null) continue;
            var eleve = new KeyValuePair<string, long>(modele.displayName.Trim(), d.Value - avant);
            if (modele.ObjectType == EObjectType.Enemy) bateaux.Add(eleve);
            else if (modele.ObjectType == EObjectType.Craft) flottes.Add(eleve);
            else if (modele.ObjectType == EObjectType.Entity) batiments.Add(eleve);
        }
        // This flag is set here as a side effect and read by SuivreCombat, which is why the short
        // report must be built before the hunt check there.
        batimentsPerdus = batiments.Count > 0;
        if (bateaux.Count + flottes.Count + batiments.Count == 0) return "";
        if (!detail)
        {
            string court = T("Ennemis détruits : {0}. Vaisseaux perdus : {1}", bateaux.Sum(x => x.Value), flottes.Sum(x => x.Value));
            return court + (batiments.Count == 0 ? "" : T(". Bâtiments perdus : {0}", batiments.Sum(x => x.Value)));
        }
        // The detailed form lists ships lost by kind, then buildings, and ends with the enemy
        // total, which is given even when it is zero.
        return (flottes.Count == 0 ? T("Aucun vaisseau perdu") : T("Vaisseaux perdus, {0} : {1}", flottes.Sum(x => x.Value), Liste(flottes))) +
               (batiments.Count == 0 ? "" : T(". Bâtiments perdus, {0} : {1}", batiments.Sum(x => x.Value), Liste(batiments))) +
               T(". Ennemis détruits : {0}", bateaux.Sum(x => x.Value));
    }

    static string Liste(List<KeyValuePair<string, long>> l)
    {
        // Only the four largest groups are named. For counts 9, 7, 5, 3, 2 and 1, the four largest
        // are listed by name and the last two are merged into one "and 3 others" tail.
        string tete = string.Join(", ", l.OrderByDescending(x => x.Value).Take(4).Select(x => x.Value + " " + x.Key).ToArray());
        return l.Count <= 4 ? tete : tete + T(", et {0} autres", l.OrderByDescending(x => x.Value).Skip(4).Sum(x => x.Value));
    }

    /// <summary>Appelé chaque seconde par le mod.</summary>
    public static void SuivreCombat(bool combat, Action<int, string, string> dire)
    {
        // A different game was loaded since the tally was taken, so the combat state is reset
        // before the transition tests below.
        if (departPour != null && departPour != GameMain.data)
        {
            combatAvant = false;
            depart = null;
            departPour = null;
        }
        // Only the rising edge starts a combat, so a fight that stays on keeps its first tally.
        if (combat && !combatAvant) CommencerCombat();
        if (!combat && combatAvant)
        {
            string court = RapportCombat(false);
            string reste = Restes();
            // While a hunt ordered in the last 60 seconds is still running, end-of-combat speech
            // is held back, unless buildings were lost.
            bool chasseEnCours = DateTime.Now - chasse < TimeSpan.FromSeconds(60) && !batimentsPerdus;
            if (court != "" && court != dernierRapport && !chasseEnCours)
                dire(150, "", court);
            // The last report is remembered even when it was not spoken, so the same text is not
            // spoken at the end of a later lull.
            dernierRapport = court;
            if (!chasseEnCours && reste != "" && reste != derniersRestes)
                dire(155, "", reste);
            derniersRestes = reste;
        }
        if (combat) SuivrePertes(dire);
        combatAvant = combat;
    }

    /// <summary>Annonce les vaisseaux perdus chaque fois qu'un nouveau palier est franchi.</summary>
    static void SuivrePertes(Action<int, string, string> dire)
    {
        // The counter goes up on every call, so with one call per second the losses are checked
        // every fifth second.
        if (depart == null || ++secondes % 5 != 0) return;
        long perdus = VaisseauxPerdus();
        if (perdus < palierPertes) return;
        while (palierPertes <= perdus) palierPertes *= 2;
        dire(154, "", "vaisseaux=" + perdus);
    }

    static string RapportDemande()
    {
        // Unlike the automatic end report, an explicit request always gets an answer.
        string r = RapportCombat(true);
        return r != "" ? r : T("Rien n'a été détruit pendant ce combat");
    }

    // -------------------------------------------------------------------
    // Scanner : les bases qu'il reste
    // -------------------------------------------------------------------

    /// <summary>Le nombre suivi du nom au singulier ou au pluriel.</summary>
    static string Nombre(TypeCible t, int n)
    {
        // Only counts above 1 take the plural, so both 0 and 1 use the singular name.
        return n + " " + (n > 1 ? t.Plusieurs : t.Un);
    }

    static TypeCible TypeDe(string cle)
    {
        // Returns null for a key that no target type uses, and ChercherCible relies on that.
        return Types.FirstOrDefault(t => t.Cle == cle);
    }

    static bool AuSol(Player joueur)
    {
        // Being on the ground needs both a landed player and a loaded planet factory, since the
        // ground scan reads that factory.
        return !joueur.sailing && joueur.factory != null;
    }

    static bool NoyauDebout(PlanetFactory f, int baseId)
    {
        DFGBaseComponent noyau = f.enemySystem.bases.buffer[baseId];
        // A core counts as standing only if its base slot is live and the builder that belongs to
        // it still has sp above zero.
        return noyau != null && noyau.id == baseId && f.enemySystem.builders.buffer[noyau.builderId].sp > 0;
    }

    static bool BaseRasee(PlanetFactory f, DFGBaseComponent b)
    {
        // A base with a relay still attached is never counted as razed, even if the game could
        // erase it.
        return b.relayId <= 0 && f.enemySystem.CanEraseBase(b);
    }

    /// <summary>Les bases de la planète qui peuvent être effacées.</summary>
    static int Rasees(PlanetFactory f)
    {
        int n = 0;
        // Slot 0 is skipped; a slot is live only when its stored id equals its index, and planets
        // without an enemy system count zero.
        for (int i = 1; f.enemySystem != null && i < f.enemySystem.bases.cursor; i++)
        {
            DFGBaseComponent b = f.enemySystem.bases.buffer[i];
            if (b != null && b.id == i && BaseRasee(f, b)) n++;
        }
        return n;
    }

    static string Trous(PlanetFactory f)
    {
        int n = Rasees(f);
        if (n == 0) return "";
        // One base gets a singular sentence; larger counts get the plural with the number.
        return n <= 1 ? T("1 base rasée, trou ouvert") : T("{0} bases rasées, trous ouverts", n);
    }

    static Dictionary<string, int> Compter(int lieu)
    {
        // Every type starts at zero, so callers can index any key, even when nothing was found or
        // the planet is not loaded.
        var total = Types.ToDictionary(t => t.Cle, t => 0);
        // Location ids above 1,000,000 are read as hives in the space sector, and all others as
        // planet ids whose factory holds the enemies.
        bool espace = lieu > 1_000_000;
        PlanetFactory usine = espace ? null : GameMain.galaxy.PlanetById(lieu).factory;
        if (!espace && usine == null) return total;
        SpaceSector ss = GameMain.data.spaceSector;
        EnemyData[] pool = espace ? ss.enemyPool : usine.enemyPool;
        int fin = espace ? ss.enemyCursor : usine.enemyCursor;
        for (int j = 1; j < fin; j++)
        {
            if (pool[j].id != j) continue;
            // The space pool is shared by every hive, so only enemies that originate from the
            // scanned hive are kept.
            if (espace && pool[j].originAstroId != lieu) continue;
            foreach (TypeCible t in Types)
            {
                // The types are tried in order and the first that matches claims the enemy, so an
                // enemy is counted once even if several tests would accept it.
                var que = espace ? t.Espace : t.Sol;
                if (que == null || !que(pool[j])) continue;
                // A ground core whose builder is dead is not counted at all, and break stops it
                // from falling through to a later type.
                if (!espace && t.Cle == "noyau" && !NoyauDebout(usine, pool[j].dfGBaseId)) break;
                total[t.Cle]++;
                // The hive core position is kept in centres; ChercherCible ranks in-range targets
                // by their distance to it.
                if (espace && t.Cle == "noyau") centres[lieu] = pool[j].pos;
                break;
            }
        }
        return total;
    }

    static Dictionary<string, int> Noter(int lieu, bool neuf)
    {
        var bases = Compter(lieu);
        // The game runs 60 ticks per second, so this is the game time in seconds, used to notice a
        // clock that went backwards after a reload.
        double t = GameMain.gameTick / 60.0;
        if (bilanPour != GameMain.data) centres.Clear();
        // un nouveau scan, un autre lieu ou un autre tick qui recule reprend le compte
        if (bilan == null || bilanPour != GameMain.data || bilan.Lieu != lieu || t < bilan.Temps || neuf)
        {
            Compter(lieu);
            // The counts taken at this moment become the baseline that RapportCourt subtracts
            // from.
            bilan = new Bilan { Lieu = lieu, Depart = bases };
            bilanPour = GameMain.data;
        }
        bilan.Temps = t;
        return bases;
    }

    // -------------------------------------------------------------------
    // La ruche
    // -------------------------------------------------------------------

    // ruche indiquée : celle de la manche, sinon le cap, sinon la plus proche
    static EnemyDFHiveSystem RucheVisee(string lettre)
    {
        // A spoken letter picks the hive whose orbit index maps to that letter, compared after
        // Simple on both sides; otherwise the ordering below picks one.
        var actives = Ruches(GameMain.localStar).Where(x => x.isAlive).ToList();
        if (lettre != "") return actives.FirstOrDefault(x => Simple(Lettres[x.hiveOrbitIndex % Lettres.Length]) == Simple(lettre));
        int cap = GameMain.mainPlayer.navigation.indicatorAstroId;
        // The space target of a running pursuit ranks first, then the hive the navigation
        // indicator points at, then all others; within a rank the nearest to the player wins.
        return actives.OrderBy(x => poursuite != "" && !poursuiteSol && x.hiveAstroId == poursuiteRuche ? 0 : x.hiveAstroId == cap ? 1 : 2)
                      .ThenBy(x => (PosRuche(x) - GameMain.mainPlayer.uPosition).magnitude).FirstOrDefault();
    }

    /// <summary>Le nombre de relais de la ruche, et la planète qu'ils visent le plus.</summary>
    static int RelaisDe(EnemyDFHiveSystem h, out int planete)
    {
        // Relays are tallied per target astro id to find where most of them are headed.
        var par = new Dictionary<int, int>();
        int total = 0;
        for (int i = 1; i < h.relays.cursor; i++)
        {
            DFRelayComponent r = h.relays.buffer[i];
            if (r == null || r.id != i) continue;
            total++;
            int c; par.TryGetValue(r.targetAstroId, out c);
            par[r.targetAstroId] = c + 1;
        }
        // Targets of 0 or less are ignored; with no relay aimed at an astro, planete comes out as
        // 0.
        planete = par.Where(x => x.Key > 0).OrderByDescending(x => x.Value).Select(x => x.Key).FirstOrDefault();
        return total;
    }

    static string Survie(int ruche)
    {
        EnemyDFHiveSystem h = GameMain.data.spaceSector.GetHiveByAstroId(ruche);
        // A missing or dead hive gets the short answer; the rest explains why the game still
        // counts a hive alive when no target is left.
        if (h == null || !h.isAlive) return T(". Elle est morte");
        EnemyData[] pool = GameMain.data.spaceSector.enemyPool;
        int morceaux = 0;
        for (int i = 1; i < GameMain.data.spaceSector.enemyCursor; i++)
            if (pool[i].id == i && pool[i].originAstroId == ruche && !pool[i].dynamic) morceaux++;
        int bati = 0;
        for (int i = 1; i < h.pbuilders.Length; i++) if (h.pbuilders[i].instId > 0) bati++;
        string reste = (morceaux > 0 ? T(", {0} autres morceaux debout", morceaux) : "") +
                       (h.tinderCount > 0 ? h.tinderCount > 1 ? T(", {0} graines", h.tinderCount) : T(", {0} graine", h.tinderCount) : "");
        // The spoken part comes before the newline; the raw hive figures come after it.
        return T(", mais le jeu la compte encore vivante") + (reste == "" ? "" : " :" + reste.TrimStart(',')) + "\n" +
               T("racine {0}, relais {1}, graines {2}, bâtiments {3}, morceaux {4}", h.rootEnemyId, h.relayCount, h.tinderCount, bati, morceaux);
    }

    static string Scanner(Player joueur, string lettre, bool sol)
    {
        int lieu;
        string d;
        string relais = "";
        if (sol)
        {
            // The ground scan needs the player landed on a loaded planet.
            if (!AuSol(joueur)) return T("Il faut être sur la planète");
            lieu = joueur.factory.planetId;
            d = T("Bases de {0}", joueur.factory.planet.displayName);
        }
        else
        {
            if (GameMain.localStar == null) return T("Aucune ruche ici, on est entre deux étoiles");
            EnemyDFHiveSystem ruche = RucheVisee(lettre);
            if (ruche == null) return lettre != "" ? T("Pas de ruche {0} active dans ce système", lettre) : T("Aucune ruche active dans ce système");
            // A hive that is not realized cannot be scanned, because its components are only read
            // when realized.
            if (!ruche.realized) return T("{0} est trop loin pour un scan", NomRuche(ruche));
            lieu = ruche.hiveAstroId;
            d = T("{0}, niveau {1}", NomRuche(ruche), ruche.evolve.level);
            int planete; int nb = RelaisDe(ruche, out planete);
            if (nb > 0) relais = T(", {0} relais", nb);
        }
        // A fresh baseline is taken only out of combat, so scanning again during a fight keeps the
        // counts from before the fight.
        Dictionary<string, int> n = Noter(lieu, !EnCombat());

        // The core is left out of this list because it is phrased on its own below.
        string[] reste = Types.Where(t => n[t.Cle] > 0 && t.Cle != "noyau").Select(t => Nombre(t, n[t.Cle])).ToArray();
        // With no core and no other target left, only the relays, the razed bases or the hive's
        // survival details remain to report.
        if (reste.Length == 0 && n["noyau"] == 0)
            return d + T(". Plus rien à détruire") + (relais == "" ? "" : T(", sauf") + relais.TrimStart(',')) +
                   (sol ? (Rasees(joueur.factory) == 0 ? "" : ". " + Trous(joueur.factory)) : Survie(lieu));

        // On the ground the number of cores is given, while in space there is a single core, which
        // is either active or destroyed.
        string core = d + ". " + (sol ? Nombre(TypeDe("noyau"), n["noyau"]) : n["noyau"] > 0 ? T("Noyau actif") : T("Noyau détruit")) +
                      (reste.Length == 0 ? "" : ", " + string.Join(", ", reste)) + relais;
        CombatModuleComponent module = sol ? joueur.mecha.groundCombatModule : joueur.mecha.spaceCombatModule;
        // Warns when the module no longer refills its fleets on its own.
        if (module != null && !module.autoReplenishFleet)
            core += T(". Attention, le remplissage automatique de la flotte est coupé");
        return core + T(". On attaque quoi ?");
    }

    // la matière et l'énergie stockées par les constructeurs de la ruche
    static string Reserves(string lettre)
    {
        EnemyDFHiveSystem ruche = GameMain.localStar == null ? null : RucheVisee(lettre);
        if (ruche == null) return T("Aucune ruche active dans ce système");
        if (!ruche.realized) return T("{0} est trop loin pour un scan", NomRuche(ruche));
        double m = 0, mmax = 0, e = 0, emax = 0;
        for (int i = 1; i < ruche.builders.cursor; i++)
        {
            EnemyBuilderComponent b = ruche.builders.buffer[i];
            if (b.id != i) continue;
            // Slots whose id does not match their index are empty and are skipped.
            m += b.matter; mmax += b.maxMatter; e += b.energy; emax += b.maxEnergy;
        }
        // Dividing by at least 1 keeps a hive with zero capacity at 0 percent, with no division by
        // zero.
        string r = T("Réserves de {0}. Matière {1}, énergie {2}", NomRuche(ruche), Pct(m / Math.Max(1, mmax)), Pct(e / Math.Max(1, emax)));
        return r + "\n" + T("matière {0}/{1}, énergie {2}/{3}, matière produite {4}, dépensée {5}", m, mmax, e, emax, ruche.matterProduction, ruche.matterConsumption);
    }

    /// <summary>Le bilan du combat suivi, assez court pour tenir dans une réplique.</summary>
    static string RapportCourt()
    {
        // Short reports need a scan from the current game, which sets bilan.
        if (bilan == null || bilanPour != GameMain.data) return T("Aucun combat suivi. Dis d'abord : scanne la ruche");
        var bases = Compter(bilan.Lieu);
        var parts = new List<string>();
        // In space the core is reported only if the scan saw one, as active or destroyed.
        if (bilan.Lieu > 1_000_000 && bilan.Depart["noyau"] > 0)
            parts.Add(bases["noyau"] > 0 ? T("Noyau actif") : T("Noyau détruit"));
        foreach (TypeCible t in Types)
        {
            int de = bilan.Depart[t.Cle];
            // Types absent at scan time are skipped, and so are flotte and ponts.
            if (de == 0 || t.Cle == "flotte" || t.Cle == "ponts") continue;
            if (bilan.Lieu > 1_000_000 && t.Cle == "noyau") continue;
            // Each line is destroyed out of starting. Starting with 12 and 5 left gives "7 of 12";
            // if more appeared than at the start, the clamp keeps it at 0.
            parts.Add(T("{0} sur {1}", Nombre(t, Math.Max(0, de - bases[t.Cle])), de));
        }
        return parts.Count == 0 ? T("Rien à compter ici") : string.Join(". ", parts.ToArray());
    }

    /// <summary>Le noyau tombé : les relais qui restent à la ruche et la planète qu'ils visent.
    /// Rien s'il ne reste aucun relais.</summary>
    static string Restes()
    {
        // Only space scans are checked, since planet ids fall below 1,000,000.
        if (bilan == null || bilanPour != GameMain.data || bilan.Lieu < 1_000_000) return "";
        EnemyDFHiveSystem h = GameMain.data.spaceSector.GetHiveByAstroId(bilan.Lieu);
        if (h == null || !h.realized) return "";
        // While the core is still standing there are no leftovers to report.
        if (Compter(bilan.Lieu)["noyau"] > 0) return "";
        int planete;
        int relais = RelaisDe(h, out planete);
        string dou = NomAstre(planete);
        if (relais != 0)
        {
            string r = T("Noyau de {0} détruit, mais il reste {1} relais", NomRuche(h), relais);
            // The target is named only when it resolves to a name, and the heading offer is added
            // only when Proposer has one to give.
            return r + (dou == "" ? "." : (relais > 1 ? T(", surtout vers {0}", dou) : T(", vers {0}", dou)) + (Proposer(planete) == "" ? "." : T(". Je mets le cap ?")));
        }
        return "";
    }

    static string Plus(TypeCible t)
    {
        // In French, "de" becomes "d'" before a vowel, y or accented e, so a plural starting with
        // "é" reads "Plus d'…".
        return Langue != "fr" ? T("Plus de {0}", t.Plusieurs) :
            "Plus " + (("aeiouyéèê".IndexOf(char.ToLowerInvariant(t.Plusieurs[0])) >= 0) ? "d'" : "de ") + t.Plusieurs;
    }

    // -------------------------------------------------------------------
    // Les attaques, cible par cible
    // -------------------------------------------------------------------

    static double Portee(bool sol)
    {
        // au sol, la portée réglée par le jeu ; dans l'espace, la portée fixe
        return sol ? Configs.freeMode.mechaCommandGroundFleetRange : PorteeEspace;
    }

    /// <summary>La plus proche cible du type demandé. Si le centre de la ruche est connu,
    /// la cible la plus proche de ce centre l'emporte sur un bateau à l'autre bout du champ.</summary>
    static bool ChercherCible(Player j, bool sol, string quoi, int ruche, bool centre, VectorLF3 depuis, out SkillTarget t, out double distance)
    {
        // The target is typed as an enemy from the start, and an id that stays 0 means nothing was
        // found.
        t = new SkillTarget { type = ETargetType.Enemy };
        distance = double.MaxValue;
        if (sol && j.factory == null) return false;
        SpaceSector ss = GameMain.data.spaceSector;
        EnemyData[] pool = sol ? j.factory.enemyPool : ss.enemyPool;
        int fin = sol ? j.factory.enemyCursor : ss.enemyCursor;
        TypeCible type = TypeDe(quoi);
        var que = type == null ? null : sol ? type.Sol : type.Espace;
        // A known type with no test for this side (ground or space) cannot be found there at all.
        if (type != null && que == null) return false;
        VectorLF3 pj = sol ? (VectorLF3)j.position : j.uPosition;
        VectorLF3 centreRuche = new VectorLF3(0, 0, 0);
        // Ranking by the hive centre applies only in space and only once Compter has recorded the
        // core position of this hive.
        centre = centre && !sol && centres.TryGetValue(ruche, out centreRuche);
        double limite = Portee(sol);
        double bestPlay = double.MaxValue;
        bool nouveaux = false;
        // For seeds, the candidate ids come from Graines instead of from a type test.
        System.Collections.Generic.HashSet<int> graines = quoi != "graine" ? null :
            new System.Collections.Generic.HashSet<int>(Graines().Select(g => g.Ennemi));
        for (int i = 1; i < fin; i++)
        {
            EnemyData e = pool[i];
            if (e.id != i || e.isInvincible) continue;
            // Seeds match by id, relays by their relay link from any hive, and anything else on
            // the ground, or from this hive in space.
            bool la = graines != null ? graines.Contains(i) : quoi == "relais" ? e.dfRelayId > 0 : sol || e.originAstroId == ruche;
            if (!la) continue;
            if (que != null && !que(e)) continue;
            // With no type given, moving units are left out unless seeds or relays were asked for.
            if (que == null && graines == null && quoi != "relais" && e.dynamic) continue;
            VectorLF3 p = e.pos;
            if (!sol) ss.TransformFromAstro(e.astroId, ref p, e.pos);
            double dp = (p - pj).magnitude;
            // Space enemies farther than 2,400,000 from the player are never picked.
            if (!sol && dp > 2_400_000.0) continue;
            // Candidates in range always beat ones out of range, and once an in-range candidate is
            // held, out-of-range ones are skipped.
            bool bien = dp <= limite;
            if (nouveaux && !bien) continue;
            // In range, the ranking key is the distance to the hive centre for enemies on the
            // hive, and otherwise the distance to depuis; out of range it is the distance to the
            // player.
            double k = bien
                ? (centre && e.astroId == ruche ? (e.pos - centreRuche).magnitude : (p - depuis).magnitude)
                : dp;
            // The first in-range candidate replaces an out-of-range best whatever its key. If an
            // in-range enemy 50 from the centre beats one 80 away, it wins even when it is farther
            // from the player.
            if (bien == nouveaux && k >= bestPlay) continue;
            nouveaux = bien; bestPlay = k;
            distance = dp;
            t.id = i;
            // On the ground the target lives on the player's planet; in space it carries the hive
            // it came from.
            t.astroId = sol ? j.factory.planetId : e.originAstroId;
        }
        return t.id > 0;
    }

    static CombatModuleComponent ModuleDe(Player j, bool sol)
    {
        return sol ? j.mecha.groundCombatModule : j.mecha.spaceCombatModule;
    }

    static FleetComponent[] Flottes(Player j, bool sol)
    {
        // Ground fleets are stored in the current planet factory, so the player must be on a
        // planet; space fleets come from the shared sector.
        return sol ? j.factory.combatGroundSystem.fleets.buffer
                   : GameMain.data.spaceSector.combatSpaceSystem.fleets.buffer;
    }

    static VectorLF3 PosFlotte(Player j, bool sol, int flotte)
    {
        int craft = Flottes(j, sol)[flotte].craftId;
        if (sol) return j.factory.craftPool[craft].pos;
        SpaceSector ss = GameMain.data.spaceSector;
        VectorLF3 p = default;
        // Space craft positions are relative to their astro, so they are converted to universe
        // coordinates before being compared with other positions.
        ss.TransformFromAstro(ss.craftPool[craft].astroId, ref p, ss.craftPool[craft].pos);
        return p;
    }

    /// <summary>Commande le tir. Sans préciser de flotte, les flottes sans cible
    /// achèvent les pirates pendant que les autres gardent leur objectif.</summary>
    static int Viser(Player j, bool sol, SkillTarget t, bool libres)
    {
        CombatModuleComponent module = ModuleDe(j, sol);
        FleetComponent[] fleets = Flottes(j, sol);
        int cmd = 0;
        for (int slot = 0; slot < module.fleetCount; slot++)
        {
            int f = module.moduleFleets[slot].fleetId;
            if (f <= 0 || !module.moduleFleets[slot].inCommand) continue;
            // With libres set, fleets that already have a target keep it and only idle fleets get
            // the new order.
            if (libres && fleets[f].target.id > 0) continue;
            fleets[f].GiveAttackTargetOrder(ref t);
            cmd++;
        }
        // The returned count tells the caller how many fleets were given the order; 0 means none
        // were.
        return cmd;
    }
}
