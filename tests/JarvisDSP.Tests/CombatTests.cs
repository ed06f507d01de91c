// The orders of Rapport.Ordres.cs through Rapport.Repondre, in a fresh game of the stand-in world for each test:
// /itineraire, /combat (orders and questions), /annuler, /defense, /touches and /touche, then the rules they rest
// on (undo, target choice, distance and time, the loss and assault trackers).
using System.Collections.Generic;
using System.Linq;
using JarvisDSP;
using UnityEngine;
using Xunit;

public class CombatTests
{
    /// <summary>
    /// xUnit builds a new instance for each test, so these always point into that test's own game,
    /// made in the constructor.
    /// </summary>
    private readonly Player j;
    private readonly EnemyDFHiveSystem alpha;
    private readonly PlanetData heliade, tyrsa;

    // Icarus sur Héliade I ; la ruche alpha à 4,5 UA dans le même système ; une base debout sur Tyrsa I.
    public CombatTests()
    {
        // This runs before every test, so any change a test makes to the game is rebuilt for the
        // next one.
        Jeu.Lancer();
        Jeu.Menu();
        Jeu.Partie();
        j = GameMain.mainPlayer;
        alpha = GameMain.data.spaceSector.GetHiveByAstroId(1000001);
        heliade = GameMain.galaxy.PlanetById(101);
        tyrsa = GameMain.galaxy.PlanetById(201);
        // Rapport's flags are static and outlive the instance. Tests that switch one off rely on
        // this line to switch it back on for the next test.
        Rapport.CombatAutorise = Rapport.RepereAutorise = true;
    }

    private static string R(string chemin, string args = "")
    {
        // Turns "a=b&c=d" into the dictionary Rapport.Repondre takes, and an empty string into an
        // empty dictionary. A value that holds "=" keeps only the part before the next "=", and a
        // repeated key makes ToDictionary throw.
        return Rapport.Repondre(chemin, args == "" ? new Dictionary<string, string>()
            : args.Split('&').ToDictionary(x => x.Split('=')[0], x => x.Split('=')[1]));
    }

    // Icarus posé sur Tyrsa I, près de sa base.
    private void SurTyrsa()
    {
        GameMain.data.localPlanet = tyrsa;
        GameMain.data.localStar = tyrsa.star;
        j.factory = tyrsa.factory;
        // -8 and 120 are latitude and longitude on Tyrsa I's surface, at realRadius from its
        // centre.
        j.position = Maths.GetPosByLatitudeAndLongitude(-8, 120, tyrsa.realRadius);
        // The universe position is the planet's position plus the local offset, so the line above
        // must run first.
        j.uPosition = tyrsa.uPosition + j.position;
    }

    // ── /itineraire ──

    [Fact]
    public void ItineraireVersPoseLeRepere()
    {
        // The lower-case name still finds Tyrsa I. Only the start of the answer is checked, up to
        // where the travel time begins.
        Assert.StartsWith("Cap sur Tyrsa I, 3 années-lumière. Environ ", R("itineraire", "vers=tyrsa i"));
        Assert.Equal(201, j.navigation.indicatorAstroId);
    }

    [Fact]
    public void ItineraireVersUnLieuInconnuEstRefuse()
    {
        Assert.Equal("Je ne connais pas de lieu de ce nom : Atlantide", R("itineraire", "vers=Atlantide"));
        // An unknown place leaves the indicator at 0, the value it has when no course is set.
        Assert.Equal(0, j.navigation.indicatorAstroId);
    }

    [Fact]
    public void ItineraireSansArgumentDonneDistanceEtTemps()
    {
        Assert.Equal("Aucun itinéraire en cours", R("itineraire"));
        j.navigation.indicatorAstroId = 102;
        Assert.StartsWith("Héliade II, 0,8 unités astronomiques. Environ 15 secondes à vitesse maximale", R("itineraire"));
        j.navigation.indicatorAstroId = 201;
        Assert.StartsWith("Tyrsa I, 3 années-lumière. Environ 45 secondes en distorsion", R("itineraire"));
    }

    [Fact]
    public void ItineraireAnnuleRetireLeRepere()
    {
        j.navigation.indicatorAstroId = 201;
        // Cancelling clears the indicator to 0, and the second call then finds nothing to cancel.
        Assert.Equal("Itinéraire annulé", R("itineraire", "annule=1"));
        Assert.Equal(0, j.navigation.indicatorAstroId);
        Assert.Equal("Aucun itinéraire à annuler", R("itineraire", "annule=1"));
    }

    [Fact]
    public void ItineraireRucheProcheOuParLettre()
    {
        // ruche=proche picks alpha and sets the course to 1000001, the astro id the constructor
        // used to look up alpha.
        Assert.StartsWith("Cap sur la ruche alpha, 4,4 unités astronomiques", R("itineraire", "ruche=proche"));
        Assert.Equal(1000001, j.navigation.indicatorAstroId);
        // La ruche bêta vit chez Ombrelle, pas ici.
        Assert.Equal("Pas de ruche beta active dans ce système", R("itineraire", "ruche=beta"));
    }

    [Fact]
    public void ItineraireMenacePireOuParNumero()
    {
        // La base de Tyrsa I (70 %) passe devant la ruche alpha (45 %), puis l'inverse.
        R("itineraire", "menace=pire");
        Assert.Equal(201, j.navigation.indicatorAstroId);
        // Raising alpha's threat to 900 is the only change between the two calls with pire, and
        // the ranking turns around.
        alpha.evolve.threat = 900;
        R("itineraire", "menace=pire");
        Assert.Equal(1000001, j.navigation.indicatorAstroId);
        // La base numéro 1 d'Héliade I est rasée : celle de Tyrsa I.
        R("itineraire", "menace=1");
        Assert.Equal(201, j.navigation.indicatorAstroId);
        // A base number that matches nothing is refused.
        Assert.Equal("Aucune base numéro 7", R("itineraire", "menace=7"));
    }

    [Fact]
    public void ItineraireDevantViseLEtoileDansLAxe()
    {
        Vector3 versTyrsa = (Vector3)(tyrsa.star.uPosition - j.uPosition);
        j.uRotation = Quaternion.LookRotation(versTyrsa, Vector3.up);
        Assert.StartsWith("Cap sur Tyrsa, ", R("itineraire", "devant=1"));
        Assert.Equal(200, j.navigation.indicatorAstroId);
        // À 10° de l'axe, hors du cône.
        j.uRotation = Quaternion.AngleAxis(10, Vector3.up) * Quaternion.LookRotation(versTyrsa, Vector3.up);
        Assert.Equal("Aucune étoile droit devant", R("itineraire", "devant=1"));
    }

    [Fact]
    public void ItineraireBaliseEtRepereInterdit()
    {
        // balise=proche names the nearest beacon and gives a distance. balise=titane finds a
        // beacon by a word, and the course is set to Héliade II.
        Assert.StartsWith("Balise Dépôt nord, à ", R("itineraire", "balise=proche"));
        Assert.StartsWith("Balise Titane. Cap sur Héliade II", R("itineraire", "balise=titane"));
        Assert.Equal(102, j.navigation.indicatorAstroId);
        // With the marker switched off, the order is refused and the earlier course to 102 stays
        // as it was.
        Rapport.RepereAutorise = false;
        Assert.Equal("Le repère de navigation est désactivé dans la configuration du mod", R("itineraire", "vers=Tyrsa I"));
        Assert.Equal(102, j.navigation.indicatorAstroId);
    }

    // ── /combat ──

    [Fact]
    public void CombatRefuseLesOrdresQuandCeNEstPasAutorise()
    {
        Rapport.CombatAutorise = false;
        // Every order word gets the same refusal. fleetId 0 in the first ground slot shows that
        // nothing was launched.
        foreach (string o in new[] { "mode", "quitter", "lancer", "rappeler", "rentrer", "evasion", "attaquer" })
            Assert.Equal("Les ordres de combat sont désactivés dans la configuration du mod", R("combat", "ordre=" + o));
        Assert.Equal(0, j.mecha.groundCombatModule.moduleFleets[0].fleetId);
        // Les questions restent permises.
        Assert.Equal("Hors mode combat. Aucune flotte dehors", R("combat", "ordre=etat"));
    }

    [Fact]
    public void CombatModeEtQuitter()
    {
        // mode sets mecha.combatMode, and the etat question reports it along with the fleets that
        // are out.
        Assert.Equal("Mode combat", R("combat", "ordre=mode"));
        Assert.True(j.mecha.combatMode);
        Assert.Equal("Mode combat. Aucune flotte dehors. On est au combat", R("combat", "ordre=etat"));
        Assert.Equal("Fin du mode combat", R("combat", "ordre=quitter"));
        Assert.False(j.mecha.combatMode);
    }

    [Fact]
    public void CombatLancerChoisitLesEscadrilles()
    {
        CombatModuleComponent sol = j.mecha.groundCombatModule;
        // moitie launches two squadrons, filling slot 1 and leaving slot 2 empty. Letters pick
        // squadrons without regard to case, and D has no squadron. spatiale then launches three
        // space squadrons, so etat counts six.
        Assert.Equal("2 escadrilles lancées", R("combat", "ordre=lancer&unites=moitie"));
        Assert.True(sol.moduleFleets[1].fleetId > 0 && sol.moduleFleets[2].fleetId == 0);
        Assert.Equal("Escadrille lancée", R("combat", "ordre=lancer&unites=c"));
        Assert.Equal("La flotte est déjà dehors", R("combat", "ordre=lancer"));
        Assert.Equal("Il n'y a pas d'escadrille D", R("combat", "ordre=lancer&unites=D"));
        Assert.Equal("3 escadrilles lancées", R("combat", "ordre=lancer&unites=spatiale"));
        Assert.Equal("Hors mode combat. 6 escadrilles dehors", R("combat", "ordre=etat"));
    }

    [Fact]
    public void CombatRappelerEtRentrer()
    {
        Assert.Equal("Aucune flotte dehors", R("combat", "ordre=rappeler"));
        R("combat", "ordre=lancer&unites=deux");
        FleetComponent[] flottes = j.factory.combatGroundSystem.fleets.buffer;
        int f = j.mecha.groundCombatModule.moduleFleets[0].fleetId;
        // Giving the launched fleet an enemy target is what makes EnCombat true. rappeler clears
        // the target to 0 while the fleet stays out, and rentrer frees the slot, setting fleetId
        // back to 0.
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
    public void CombatAttaquerLaRucheOuLesBases()
    {
        // Trop loin d'abord : rien ne part.
        Assert.Equal("Cible à 4,5 unités astronomiques. La flotte fait demi-tour à 2. Rapproche-toi, chef", R("combat", "ordre=attaquer&ruche=alpha"));
        Assert.Equal(0, j.mecha.spaceCombatModule.moduleFleets[0].fleetId);
        j.sailing = true;
        // Sailing 30000 units from astros[1] puts the player within reach. The fleet's target must
        // be an enemy whose origin is alpha, 1000001.
        j.uPosition = GameMain.data.spaceSector.astros[1].uPos + new VectorLF3(0, 0, -30000);
        Assert.Equal("La flotte attaque la ruche alpha", R("combat", "ordre=attaquer&ruche=alpha"));
        int f = j.mecha.spaceCombatModule.moduleFleets[0].fleetId;
        Assert.Equal(1000001, GameMain.data.spaceSector.enemyPool[GameMain.data.spaceSector.combatSpaceSystem.fleets.buffer[f].target.id].originAstroId);
        SurTyrsa();
        j.sailing = false;
        // On Tyrsa I, the ground fleet goes for the planet's bases, and a target id above 0 shows
        // one was picked.
        Assert.Equal("La flotte attaque les bases", R("combat", "ordre=attaquer&cible=bases"));
        f = j.mecha.groundCombatModule.moduleFleets[0].fleetId;
        Assert.True(tyrsa.factory.combatGroundSystem.fleets.buffer[f].target.id > 0);
    }

    [Fact]
    public void CombatEvasionMetLeCapSurLaBaseLaPlusProche()
    {
        j.sailing = true;
        // While sailing, evasion sets the course to the nearest base, which from here is Héliade I
        // (101).
        Assert.Equal("Évasion. Cap sur Héliade I", R("combat", "ordre=evasion"));
        Assert.Equal(101, j.navigation.indicatorAstroId);
    }

    [Fact]
    public void CombatQuestionsEnLectureSeule()
    {
        // Before any scan, rapport has no combat to follow, while pertes, reserves and scan answer
        // at once.
        Assert.Equal("Aucun combat suivi. Dis d'abord : scanne la ruche", R("combat", "ordre=rapport"));
        Assert.Equal("Rien n'a été détruit pendant ce combat", R("combat", "ordre=pertes"));
        Assert.StartsWith("Réserves de la ruche alpha. Matière 40%, énergie 30%", R("combat", "ordre=reserves"));
        Assert.Equal("la ruche alpha, niveau 6. Noyau actif, 1 usine, 1 tourelle, 1 récepteur, 1 pont, 5 vaisseaux, 1 relais. On attaque quoi ?", R("combat", "ordre=scan&ruche=alpha"));
        Assert.Equal("Bases de Héliade I. Plus rien à détruire. 1 base rasée, trou ouvert", R("combat", "ordre=scan&lieu=sol"));
        // Scanning alpha again starts the follow that rapport needs. The loop then zeroes the id
        // of alpha's enemies whose dfSTurretId is above 0, and the report compares what is left
        // with the counts the scan recorded.
        R("combat", "ordre=scan&ruche=alpha");
        SpaceSector sp = GameMain.data.spaceSector;
        for (int i = 1; i < sp.enemyCursor; i++) if (sp.enemyPool[i].dfSTurretId > 0 && sp.enemyPool[i].originAstroId == 1000001) sp.enemyPool[i].id = 0;
        Assert.Equal("Noyau actif. 0 usine sur 1. 1 tourelle sur 1. 0 récepteur sur 1", R("combat", "ordre=rapport"));
        Assert.Equal("Ordre de combat inconnu : danser", R("combat", "ordre=danser"));
    }

    // ── /annuler ──

    [Fact]
    public void AnnulerDefaitLeDernierOrdreUneFois()
    {
        j.navigation.indicatorAstroId = 102;
        R("itineraire", "vers=Tyrsa I");
        // annuler restores the course held before the last order (102). A second call finds
        // nothing, so each order is undone at most once. Undoing a launch calls the fleet back in.
        Assert.Equal("Retour au cap précédent", R("annuler"));
        Assert.Equal(102, j.navigation.indicatorAstroId);
        Assert.Equal("Rien à annuler", R("annuler"));
        R("combat", "ordre=lancer&unites=A");
        Assert.Equal("La flotte rentre", R("annuler"));
        Assert.Equal(0, j.mecha.groundCombatModule.moduleFleets[0].fleetId);
    }

    [Fact]
    public void AnnulerRentrerRelanceLesMemesEscadrilles()
    {
        R("combat", "ordre=lancer&unites=B");
        R("combat", "ordre=lancer&unites=spatiale");
        R("combat", "ordre=rentrer");
        // Undoing rentrer launches again exactly the squadrons that were out: ground B alone and
        // all three space squadrons.
        Assert.Equal("La flotte repart", R("annuler"));
        Assert.Equal(new[] { false, true, false }, j.mecha.groundCombatModule.moduleFleets.Select(x => x.fleetId > 0));
        Assert.Equal(new[] { true, true, true }, j.mecha.spaceCombatModule.moduleFleets.Select(x => x.fleetId > 0));
    }

    [Fact]
    public void AnnulerNeDefaitRienDUneAutrePartie()
    {
        R("combat", "ordre=mode");
        // The menu and a new game start a fresh game. The same player is put back, so combat mode
        // set in the old game is still on, and annuler must leave it alone.
        Jeu.Menu();
        Jeu.Partie();
        GameMain.data.mainPlayer = j;
        Assert.Equal("Rien à annuler", R("annuler"));
        Assert.True(j.mecha.combatMode);
    }

    [Fact]
    public void AnnulerLAttaqueRentreLaFlotteQuIlALancee()
    {
        j.sailing = true;
        j.uPosition = GameMain.data.spaceSector.astros[1].uPos + new VectorLF3(0, 0, -30000);
        R("combat", "ordre=attaquer&ruche=alpha");
        // Undoing the attack calls back in the space fleet that the attack launched.
        Assert.Equal("Attaque annulée", R("annuler"));
        Assert.Equal(0, j.mecha.spaceCombatModule.moduleFleets[0].fleetId);
        // Le retour de la flotte n'est pas à son tour un ordre à défaire.
        Assert.Equal("Rien à annuler", R("annuler"));
    }

    // ── /defense ──

    [Fact]
    public void DefenseDeLaPlaneteOuLOnEst()
    {
        Assert.Equal("DÉFENSE\n- Héliade I : 3 tourelles, 1 sans munitions\n- Pas de bouclier\n- Aucune base ennemie\n- 1 base rasée, trou ouvert", R("defense"));
        SurTyrsa();
        Assert.Equal("DÉFENSE\n- Tyrsa I : 1 tourelles, 0 sans munitions\n- Pas de bouclier\n- Base numéro 1 : niveau 4, menace 70%", R("defense"));
        GameMain.data.localPlanet = null;
        Assert.Equal("DÉFENSE\nIl faut être sur une planète exploitée", R("defense"));
    }

    // ── /touches, /touche ──

    [Fact]
    public void TouchesDansLaFormeQueLitLaVoix()
    {
        // Each line after the TOUCHES heading reads id|name|key.
        string[] l = R("touches").Split('\n');
        Assert.Equal("TOUCHES", l[0]);
        Assert.Contains("20|Carte stellaire|V", l);
        Assert.Contains("250|Jarvis : parler (maintenir)|Mouse3", l);
        // La voix garde « nom|valeur » des lignes d'au moins trois champs.
        Assert.Contains("Carte stellaire|20", l.Skip(1).Select(x => x.Split('|')).Where(x => x.Length > 2 && x[1] != "").Select(x => x[1] + "|" + x[0]));
        Assert.Equal("Carte stellaire : V", R("touche", "id=20"));
        // Overriding key 20 with Mouse4 changes the answer. The override is then reset because
        // VFInput.override_keys is static and would otherwise reach later tests.
        VFInput.override_keys[20] = new CombineKey((int)KeyCode.Mouse4, 0, ECombineKeyAction.OnceClick, false);
        Assert.Equal("Carte stellaire : Mouse4", R("touche", "id=20"));
        VFInput.override_keys[20] = default(CombineKey);
        Assert.Equal("Aucune touche numéro 77", R("touche", "id=77"));
    }

    // ── le suivi du combat ──

    [Fact]
    public void PertesAnnonceesAuxPaliersDepuisLeDebutDuCombat()
    {
        // LDB is shared by all tests, so model 601 is added only when absent, under the name the
        // loss report prints.
        if (LDB.models.Select(601) == null) LDB.models.Ajouter(new ModelProto { ID = 601, displayName = "Chasseur", ObjectType = EObjectType.Craft });
        // Pas de poursuite de graine récente (un autre test en fait une) : elle ferait taire la fin du combat.
        typeof(Rapport).GetField("chasse", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static).SetValue(null, System.DateTime.MinValue);
        List<string> dits = new List<string>();
        // The first call sees 4 losses of model 601, and later calls see 29, so 25 ships are
        // counted as lost since the start. The 12 kills of model 503 come out as enemies
        // destroyed.
        long[] kills = GameMain.statistics.kill.modelKills = new long[602];
        kills[601] = 4;
        Rapport.SuivreCombat(true, (c, l, n) => dits.Add(c + " " + n));
        kills[601] = 29;
        kills[503] = 12;
        // Five calls after the rise still give a single announcement, code 154 with 25 ships, so
        // each step is spoken once.
        for (int i = 0; i < 5; i++) Rapport.SuivreCombat(true, (c, l, n) => dits.Add(c + " " + n));
        Assert.Equal(new[] { "154 vaisseaux=25" }, dits);
        Assert.Equal("Vaisseaux perdus, 25 : 25 Chasseur. Ennemis détruits : 12", R("combat", "ordre=pertes"));
        // Ending the combat (false) gives the closing summary with code 150, listing both counts.
        Rapport.SuivreCombat(false, (c, l, n) => dits.Add(c + " " + n));
        Assert.Equal("150 Ennemis détruits : 12. Vaisseaux perdus : 25", dits.Last());
    }

    [Fact]
    public void AssautSuiviJusquALArrivee()
    {
        List<string> dits = new List<string>();
        SpaceSector sp = GameMain.data.spaceSector;
        // The first alpha enemy that has a unitId gets astroId 0 and alpha's hasAssaultingUnit set
        // to true, the state this test follows as an assault under way.
        int e = Enumerable.Range(1, sp.enemyCursor - 1).First(i => sp.enemyPool[i].originAstroId == 1000001 && sp.enemyPool[i].unitId > 0);
        sp.enemyPool[e].astroId = 0;
        alpha.hasAssaultingUnit = true;
        long depart = GameMain.gameTick;
        for (int t = 0; t <= 8; t++)
        {
            GameMain.gameTick = depart + t * 60;
            sp.enemyPool[e].pos = (Vector3)(heliade.uPosition + new VectorLF3(0, 20200 - 1000 * t, 0));
            Rapport.SuivreAssauts((c, l, n) => dits.Add(c + " " + l + " " + n));
        }
        Assert.True(Rapport.EnCombat());
        Assert.Equal("140 Héliade I vaisseaux=5,temps=13", dits[0]);
        // Once the assault ends, code 143 comes with an empty last field, and EnCombat falls back
        // to false.
        alpha.hasAssaultingUnit = false;
        Rapport.SuivreAssauts((c, l, n) => dits.Add(c + " " + l + " " + n));
        Assert.Equal("143 Héliade I ", dits.Last());
        Assert.False(Rapport.EnCombat());
    }
}
