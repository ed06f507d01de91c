// Tests of the orders of Rapport.12.cs through Rapport.Repondre: /itineraire, /combat, /annuler, /defense,
// /touches and /touche, then the rules they rest on (undo, target choice, distance and time, the trackers).
using System.Collections.Generic;
using System.Linq;
using JarvisDSP;
using UnityEngine;
using Xunit;

public class CombatTests
{
    private readonly GameData d;
    private readonly Player j;
    private readonly PlanetData terre, mars;
    private readonly EnemyDFHiveSystem alpha, beta;

    // Deux systèmes : le Soleil (Terre, où se tient le joueur, et Mars, avec deux ruches) et
    // Véga, droit devant le mécha.
    public CombatTests()
    {
        LDB.models.Ajouter(new ModelProto { ID = 1, displayName = "Chasseur", ObjectType = EObjectType.Craft },
            new ModelProto { ID = 2, displayName = "Corvette", ObjectType = EObjectType.Enemy });
        d = new GameData { galaxy = new GalaxyData() };
        StarData soleil = Etoile(1, "Soleil", new VectorLF3(0, 0, -200000));
        StarData vega = Etoile(2, "Véga", new VectorLF3(0, 0, 7.2e6));
        Etoile(3, "Sirius", new VectorLF3(7.2e6, 0, 0));
        terre = Planete(soleil, 1, "Terre", new VectorLF3(0, 0, 0));
        mars = Planete(soleil, 2, "Mars", new VectorLF3(0, 80000, 0));
        Planete(vega, 1, "Véga I", new VectorLF3(0, 40000, 7.2e6));
        d.spaceSector.galaxyAstros = new AstroData[400];
        foreach (StarData s in d.galaxy.stars)
        {
            d.spaceSector.galaxyAstros[s.astroId].uPos = s.uPosition;
            foreach (PlanetData p in s.planets) { d.spaceSector.galaxyAstros[p.astroId].uPos = p.uPosition; d.spaceSector.galaxyAstros[p.astroId].uRadius = p.realRadius; }
        }
        d.spaceSector.astros = new AstroData[3];
        alpha = Ruche(soleil, 0, new VectorLF3(60000, 0, 0));
        beta = Ruche(soleil, 1, new VectorLF3(-30000, 0, 0));
        alpha.nextSibling = beta;
        d.spaceSector.dfHives = new[] { alpha, null, null };
        j = d.mainPlayer = new Player { uPosition = terre.uPosition, position = new Vector3(0, 200, 0) };
        j.factory = d.GetOrCreateFactory(terre);
        d.GetOrCreateFactory(mars);
        d.localPlanet = terre;
        d.localStar = soleil;
        GameMain.data = d;
        GameMain.instance = new GameMain();
        GameMain.isRunning = true;
        GameMain.gameTick = 600;
        Rapport.CombatAutorise = Rapport.RepereAutorise = true;
    }

    private StarData Etoile(int id, string nom, VectorLF3 pos)
    {
        StarData s = new StarData { id = id, index = id - 1, name = nom, uPosition = pos };
        d.galaxy.stars = d.galaxy.stars.Concat(new[] { s }).ToArray();
        return s;
    }

    private PlanetData Planete(StarData s, int k, string nom, VectorLF3 pos)
    {
        PlanetData p = new PlanetData { id = s.id * 100 + k, name = nom, star = s, uPosition = pos };
        s.planets = s.planets.Concat(new[] { p }).ToArray();
        return p;
    }

    private EnemyDFHiveSystem Ruche(StarData s, int orbite, VectorLF3 pos)
    {
        EnemyDFHiveSystem h = new EnemyDFHiveSystem { starData = s, hiveOrbitIndex = orbite, hiveAstroId = 1000001 + orbite };
        d.spaceSector.astros[1 + orbite].uPos = pos;
        return h;
    }

    private static string R(string chemin, string args = "")
    {
        return Rapport.Repondre(chemin, args == "" ? new Dictionary<string, string>()
            : args.Split('&').ToDictionary(x => x.Split('=')[0], x => x.Split('=')[1]));
    }

    // Une corvette de la ruche, dans son repère.
    private int Corvette(EnemyDFHiveSystem h, VectorLF3 pos)
    {
        return d.spaceSector.AjouterEnnemi(new EnemyData { astroId = 0, originAstroId = h.hiveAstroId, unitId = 1, protoId = 2, pos = (Vector3)pos });
    }

    // ── /itineraire ──

    [Fact]
    public void ItineraireVersPoseLeRepere()
    {
        Assert.StartsWith("Cap sur Véga", R("itineraire", "vers=vega"));
        Assert.Equal(200, j.navigation.indicatorAstroId);
    }

    [Fact]
    public void ItineraireVersUnLieuInconnuEstRefuse()
    {
        Assert.Equal("Je ne connais pas de lieu de ce nom : Atlantide", R("itineraire", "vers=Atlantide"));
        Assert.Equal(0, j.navigation.indicatorAstroId);
    }

    [Fact]
    public void ItineraireSansArgumentDonneDistanceEtTemps()
    {
        Assert.Equal("Aucun itinéraire en cours", R("itineraire"));
        j.navigation.indicatorAstroId = mars.astroId;
        string r = R("itineraire");
        Assert.StartsWith("Mars, 2 unités astronomiques. Environ ", r);
        Assert.Contains("à vitesse maximale", r);
    }

    [Fact]
    public void ItineraireAnnuleRetireLeRepere()
    {
        j.navigation.indicatorAstroId = 200;
        Assert.Equal("Itinéraire annulé", R("itineraire", "annule=1"));
        Assert.Equal(0, j.navigation.indicatorAstroId);
        Assert.Equal("Aucun itinéraire à annuler", R("itineraire", "annule=1"));
    }

    [Fact]
    public void ItineraireRucheProcheEtParLettre()
    {
        Assert.StartsWith("Cap sur la ruche bêta", R("itineraire", "ruche=proche"));
        Assert.StartsWith("Cap sur la ruche alpha", R("itineraire", "ruche=alpha"));
        Assert.Equal("Pas de ruche gamma active dans ce système", R("itineraire", "ruche=gamma"));
    }

    [Fact]
    public void ItineraireMenacePireEtParNumero()
    {
        alpha.evolve = new EvolveData { threat = 100, maxThreat = 1000 };
        beta.evolve = new EvolveData { threat = 900, maxThreat = 1000 };
        R("itineraire", "menace=pire");
        Assert.Equal(beta.hiveAstroId, j.navigation.indicatorAstroId);
        mars.factory.enemySystem.bases.Ajouter(i => new DFGBaseComponent { id = i, builderId = 1, evolve = new EvolveData { threat = 950, maxThreat = 1000 } });
        mars.factory.enemySystem.builders.Ajouter(i => new EnemyBuilderComponent { id = i, sp = 10 });
        R("itineraire", "menace=pire");
        Assert.Equal(mars.astroId, j.navigation.indicatorAstroId);
        j.navigation.indicatorAstroId = 0;
        R("itineraire", "menace=1");
        Assert.Equal(mars.astroId, j.navigation.indicatorAstroId);
        Assert.Equal("Aucune base numéro 7", R("itineraire", "menace=7"));
    }

    [Fact]
    public void ItineraireDevantViseLEtoileDansLAxe()
    {
        Assert.StartsWith("Cap sur Véga", R("itineraire", "devant=1"));
        // Tourné vers +x : Sirius.
        j.uRotation = Quaternion.AngleAxis(90, Vector3.up);
        Assert.StartsWith("Cap sur Sirius", R("itineraire", "devant=1"));
        j.uRotation = Quaternion.AngleAxis(90, Vector3.right);
        Assert.Equal("Aucune étoile droit devant", R("itineraire", "devant=1"));
    }

    [Fact]
    public void ItineraireBaliseEtRepereInterdit()
    {
        d.galacticDigital.AjouterBalise(mars.astroId, 0, "Fer");
        Assert.StartsWith("Balise Fer. Cap sur Mars, 2 unités astronomiques. Environ 40 secondes", R("itineraire", "balise=fer"));
        Rapport.RepereAutorise = false;
        Assert.Equal("Le repère de navigation est désactivé dans la configuration du mod", R("itineraire", "vers=Mars"));
    }

    // ── /combat ──

    [Fact]
    public void CombatRefuseLesOrdresQuandCeNEstPasAutorise()
    {
        Rapport.CombatAutorise = false;
        foreach (string o in new[] { "mode", "quitter", "lancer", "rappeler", "rentrer", "evasion", "attaquer" })
            Assert.Equal("Les ordres de combat sont désactivés dans la configuration du mod", R("combat", "ordre=" + o));
        Assert.Equal(0, j.mecha.groundCombatModule.moduleFleets[0].fleetId);
        // Les questions restent permises.
        Assert.StartsWith("Hors mode combat", R("combat", "ordre=etat"));
    }

    [Fact]
    public void CombatModeEtQuitter()
    {
        Assert.Equal("Mode combat", R("combat", "ordre=mode"));
        Assert.True(j.mecha.combatMode);
        Assert.True(Rapport.EnCombat());
        Assert.Equal("Fin du mode combat", R("combat", "ordre=quitter"));
        Assert.False(j.mecha.combatMode);
    }

    [Fact]
    public void CombatLancerChoisitLesEscadrilles()
    {
        CombatModuleComponent sol = j.mecha.groundCombatModule;
        Assert.Equal("2 escadrilles lancées", R("combat", "ordre=lancer&unites=moitie"));
        Assert.True(sol.moduleFleets[1].fleetId > 0 && sol.moduleFleets[2].fleetId == 0);
        Assert.Equal("Escadrille lancée", R("combat", "ordre=lancer&unites=c"));
        Assert.Equal("La flotte est déjà dehors", R("combat", "ordre=lancer"));
        Assert.Equal("Il n'y a pas d'escadrille D", R("combat", "ordre=lancer&unites=D"));
        Assert.Equal("3 escadrilles lancées", R("combat", "ordre=lancer&unites=spatiale"));
        Assert.Equal("6 escadrilles dehors", R("combat", "ordre=etat").Split('.')[1].Trim());
    }

    [Fact]
    public void CombatRappelerEtRentrer()
    {
        Assert.Equal("Aucune flotte dehors", R("combat", "ordre=rappeler"));
        R("combat", "ordre=lancer&unites=deux");
        FleetComponent[] flottes = j.factory.combatGroundSystem.fleets.buffer;
        int f = j.mecha.groundCombatModule.moduleFleets[0].fleetId;
        flottes[f].target = new SkillTarget { id = 5, type = ETargetType.Enemy };
        Assert.True(Rapport.EnCombat());
        Assert.Equal("La flotte revient", R("combat", "ordre=rappeler"));
        Assert.Equal(0, flottes[f].target.id);
        Assert.False(Rapport.EnCombat());
        Assert.Equal("La flotte rentre", R("combat", "ordre=rentrer"));
        Assert.Equal(0, j.mecha.groundCombatModule.moduleFleets[0].fleetId);
        Assert.Equal("Aucune flotte dehors", R("combat", "ordre=rentrer"));
    }

    [Fact]
    public void CombatAttaquerLancheEtViseLaRuche()
    {
        int e = Corvette(alpha, new VectorLF3(50000, 0, 0));
        Assert.Equal("La flotte attaque la ruche alpha", R("combat", "ordre=attaquer&ruche=alpha"));
        int f = j.mecha.spaceCombatModule.moduleFleets[0].fleetId;
        Assert.Equal(e, d.spaceSector.combatSpaceSystem.fleets.buffer[f].target.id);
        Assert.Equal("Pas de ruche gamma active dans ce système", R("combat", "ordre=attaquer&ruche=gamma"));
    }

    [Fact]
    public void CombatEvasionMetLeCapSurLaDernierePlanete()
    {
        j.sailing = true;
        mars.factory.entityPool[1].id = 1;
        mars.factory.entityCursor = 2;
        Assert.Equal("Évasion. Cap sur Mars", R("combat", "ordre=evasion"));
        Assert.Equal(mars.astroId, j.navigation.indicatorAstroId);
    }

    [Fact]
    public void CombatQuestionsEnLectureSeule()
    {
        int t = Corvette(alpha, new VectorLF3(50000, 0, 0));
        d.spaceSector.enemyPool[t].unitId = 0;
        d.spaceSector.enemyPool[t].dfSTurretId = 1;
        Assert.Equal("Aucun combat suivi. Dis d'abord : scanne la ruche", R("combat", "ordre=rapport"));
        Assert.Equal("Rien n'a été détruit pendant ce combat", R("combat", "ordre=pertes"));
        Assert.StartsWith("Réserves de la ruche alpha. Matière 0%", R("combat", "ordre=reserves&ruche=alpha"));
        Assert.StartsWith("la ruche alpha, niveau 0. Noyau détruit, 1 tourelle. ", R("combat", "ordre=scan&ruche=alpha"));
        Assert.Equal("Bases de Terre. Plus rien à détruire", R("combat", "ordre=scan&lieu=sol"));
        R("combat", "ordre=scan&ruche=alpha");
        d.spaceSector.enemyPool[t].id = 0;
        Assert.Equal("1 tourelle sur 1", R("combat", "ordre=rapport"));
        Assert.Equal("Ordre de combat inconnu : danser", R("combat", "ordre=danser"));
    }

    // ── /annuler ──

    [Fact]
    public void AnnulerDefaitLeDernierOrdreUneFois()
    {
        j.navigation.indicatorAstroId = mars.astroId;
        R("itineraire", "vers=Véga");
        Assert.Equal("Retour au cap précédent", R("annuler"));
        Assert.Equal(mars.astroId, j.navigation.indicatorAstroId);
        Assert.Equal("Rien à annuler", R("annuler"));
        R("combat", "ordre=lancer");
        Assert.Equal("La flotte rentre", R("annuler"));
        Assert.Equal(0, j.mecha.groundCombatModule.moduleFleets[2].fleetId);
    }

    [Fact]
    public void AnnulerNeDefaitRienDUneAutrePartie()
    {
        R("combat", "ordre=mode");
        GameMain.data = new GameData { galaxy = d.galaxy, mainPlayer = j };
        Assert.Equal("Rien à annuler", R("annuler"));
        Assert.True(j.mecha.combatMode);
    }

    [Fact]
    public void AnnulerLAttaqueRentreLaFlotteQuIlALancee()
    {
        Corvette(alpha, new VectorLF3(50000, 0, 0));
        R("combat", "ordre=attaquer&ruche=alpha");
        Assert.Equal("Attaque annulée", R("annuler"));
        Assert.Equal(0, j.mecha.spaceCombatModule.moduleFleets[0].fleetId);
        // Le retour de la flotte n'est pas à son tour un ordre à défaire.
        Assert.Equal("Rien à annuler", R("annuler"));
    }

    // ── /defense ──

    [Fact]
    public void DefenseDeLaPlaneteOuLOnEst()
    {
        DefenseSystem def = j.factory.defenseSystem;
        def.turrets.Ajouter(i => new TurretComponent { id = i, type = ETurretType.Gauss, itemCount = 10 });
        def.turrets.Ajouter(i => new TurretComponent { id = i, type = ETurretType.Gauss });
        def.turrets.Ajouter(i => new TurretComponent { id = i, type = ETurretType.Laser });
        j.factory.entityPool[1] = new EntityData { id = 1, fieldGenId = 1 };
        j.factory.entityCursor = 2;
        j.factory.enemySystem.bases.Ajouter(i => new DFGBaseComponent { id = i, builderId = 1, evolve = new EvolveData { level = 4, threat = 50, maxThreat = 100 }, hasAssaultingUnit = true });
        j.factory.enemySystem.builders.Ajouter(i => new EnemyBuilderComponent { id = i, sp = 10 });
        Assert.Equal("DÉFENSE\n- Terre : 3 tourelles, 1 sans munitions\n- Bouclier : 1 générateurs\n- Base numéro 1 : niveau 4, menace 50%, ATTAQUE EN COURS", R("defense"));
        d.localPlanet = null;
        Assert.Equal("DÉFENSE\nIl faut être sur une planète exploitée", R("defense"));
    }

    // ── /touches, /touche ──

    [Fact]
    public void TouchesDansLaFormeQueLitLaVoix()
    {
        DSPGame.key.builtinKeys = new[] { new BuiltinKey("Jump", 5, (int)KeyCode.Mouse3, 0, ECombineKeyAction.OnceClick, false, true, 0),
            new BuiltinKey("Map", 9, 0, 0, ECombineKeyAction.OnceClick, false, true, 0) };
        DSPGame.InitBuiltinKeyStringTokens();
        VFInput.override_keys[9] = new CombineKey((int)KeyCode.Mouse4, 0, ECombineKeyAction.OnceClick, false);
        string r = R("touches");
        Assert.Equal(new[] { "TOUCHES", "5|Jump|Mouse3", "9|Map|Mouse4" }, r.Split('\n'));
        // La voix garde "nom|valeur" des lignes d'au moins trois champs.
        Assert.Equal(new[] { "Jump|5", "Map|9" }, r.Split('\n').Skip(1).Select(x => x.Split('|')).Where(x => x.Length > 2 && x[1] != "").Select(x => x[1] + "|" + x[0]));
        Assert.Equal("Map : Mouse4", R("touche", "id=9"));
        Assert.Equal("Aucune touche numéro 77", R("touche", "id=77"));
        VFInput.override_keys[9] = default(CombineKey);
    }

    // ── le suivi du combat ──

    [Fact]
    public void PertesAnnonceesAuxPaliersDepuisLeDebutDuCombat()
    {
        List<string> dits = new List<string>();
        d.statistics.kill.modelKills = new long[] { 0, 4, 0 };
        Rapport.SuivreCombat(true, (c, l, n) => dits.Add(c + " " + n));
        d.statistics.kill.modelKills = new long[] { 0, 29, 12 };
        for (int i = 0; i < 5; i++) Rapport.SuivreCombat(true, (c, l, n) => dits.Add(c + " " + n));
        Assert.Equal(new[] { "154 vaisseaux=25" }, dits);
        Assert.Equal("Vaisseaux perdus, 25 : 25 Chasseur. Ennemis détruits : 12", R("combat", "ordre=pertes"));
        Rapport.SuivreCombat(false, (c, l, n) => dits.Add(c + " " + n));
        Assert.Equal("150 Ennemis détruits : 12. Vaisseaux perdus : 25", dits.Last());
    }

    [Fact]
    public void AssautSuiviJusquALArrivee()
    {
        List<string> dits = new List<string>();
        alpha.hasAssaultingUnit = true;
        int e = Corvette(alpha, new VectorLF3(0, 0, 20200));
        for (int t = 0; t <= 8; t++)
        {
            GameMain.gameTick = 600 + t * 60;
            d.spaceSector.enemyPool[e].pos = new Vector3(0, 0, 20200 - 1000 * t);
            Rapport.SuivreAssauts((c, l, n) => dits.Add(c + " " + l + " " + n));
        }
        Assert.True(Rapport.EnCombat());
        Assert.Equal("140 Terre vaisseaux=1,temps=13", dits[0]);
        alpha.hasAssaultingUnit = false;
        Rapport.SuivreAssauts((c, l, n) => dits.Add(c + " " + l + " " + n));
        Assert.Equal("143 Terre ", dits.Last());
        Assert.False(Rapport.EnCombat());
    }
}
