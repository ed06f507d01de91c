// Reports of the factories through Rapport.Repondre (production, goulots, objet, energie, stations), then
// the rules they rest on: rates per window, sorting, the max fallback of Entier, item-name doubles.
using System.Collections.Generic;
using System.Linq;
using JarvisDSP;
using Xunit;

public class RapportsTests
{
    const int Minerai = 1001, Plaque = 1101, Engrenage = 1102, Circuit = 1103, VerreBrut = 1201, Verre = 1202;
    readonly PlanetFactory alpha, beta;

    // Two planets: on Alpha a plate smelter runs, a gear assembler lacks plates, a circuit assembler is
    // full; on Beta a plate smelter sits on a network with no power.
    public RapportsTests()
    {
        var r1 = new RecipeProto { ID = 1, name = "Plaque de fer", Items = new[] { Minerai }, ItemCounts = new[] { 1 }, Results = new[] { Plaque }, ResultCounts = new[] { 1 } };
        var r2 = new RecipeProto { ID = 2, name = "Engrenage", Items = new[] { Plaque }, ItemCounts = new[] { 2 }, Results = new[] { Engrenage }, ResultCounts = new[] { 1 } };
        var r3 = new RecipeProto { ID = 3, name = "Circuit", Items = new[] { Plaque, Engrenage }, ItemCounts = new[] { 1, 1 }, Results = new[] { Circuit }, ResultCounts = new[] { 1 } };
        var r4 = new RecipeProto { ID = 4, name = "Verre", Items = new[] { VerreBrut }, ItemCounts = new[] { 1 }, Results = new[] { Verre }, ResultCounts = new[] { 1 } };
        LDB.recipes.Ajouter(r1, r2, r3, r4);
        LDB.items.Ajouter(new ItemProto { ID = Minerai, name = "Minerai de fer" }, new ItemProto { ID = Plaque, name = "Plaque de fer", recipes = { r1 } },
            new ItemProto { ID = Engrenage, name = "Engrenage", recipes = { r2 } }, new ItemProto { ID = Circuit, name = "Circuit", recipes = { r3 } },
            new ItemProto { ID = VerreBrut, name = "Verre" }, new ItemProto { ID = Verre, name = "Verre", recipes = { r4 } });
        GameMain.instance = new GameMain();
        GameMain.data = new GameData();
        GameMain.isRunning = true;
        alpha = Usine("Alpha", 1f);
        beta = Usine("Beta", 0f);
        Machine(alpha, 1, true, 1);
        Machine(alpha, 2, false, 0);
        Machine(alpha, 3, false, 5);
        Machine(beta, 1, false, 1);
    }

    static PlanetFactory Usine(string nom, float courant)
    {
        PlanetFactory f = GameMain.data.GetOrCreateFactory(new PlanetData { id = GameMain.data.factoryCount * 100 + 101, name = nom, star = new StarData() });
        PowerNetwork n = f.powerSystem.AjouterReseau();
        n.energyRequired = 1000; n.energyCapacity = 1500;
        f.powerSystem.networkServes[n.id] = courant;
        return f;
    }

    static void Machine(PlanetFactory f, int recette, bool marche, int servi)
    {
        FactorySystem fs = f.factorySystem;
        PowerSystem ps = f.powerSystem;
        ps.consumerPool[ps.consumerCursor] = new PowerConsumerComponent { id = ps.consumerCursor, networkId = 1 };
        fs.assemblerPool[fs.assemblerCursor] = new AssemblerComponent { id = fs.assemblerCursor, recipeId = recette, pcId = ps.consumerCursor++, replicating = marche,
            served = Enumerable.Repeat(servi, LDB.recipes.Select(recette).Items.Length).ToArray() };
        fs.assemblerCursor++;
    }

    // Made and used over the windows 1, 10 and 60 minutes (total[1..3] and total[8..10]).
    static void Debits(PlanetFactory f, int objet, long[] faits, long[] pris)
    {
        ProductStat p = GameMain.statistics.production.factoryStatPool[f.index].Stat(objet);
        for (int t = 0; t < 3; t++) { p.total[t + 1] = faits[t]; p.total[t + 8] = pris[t]; }
    }

    static string R(string chemin, params string[] kv)
    {
        var a = new Dictionary<string, string>();
        for (int i = 0; i < kv.Length; i += 2) a[kv[i]] = kv[i + 1];
        return Rapport.Repondre(chemin, a);
    }

    static string[] Lignes(string s) { return s.Split('\n').Where(l => l.StartsWith("- ")).ToArray(); }

    [Fact]
    public void ProductionDonneLeDeficitParMinute()
    {
        Debits(alpha, Plaque, new long[] { 0, 100, 0 }, new long[] { 0, 300, 0 });
        Assert.Equal("PRODUCTION par minute, sur 10 min\n- Plaque de fer : produit 10, consommé 30, DÉFICIT 20\n", R("production"));
    }

    [Fact]
    public void GoulotsNommentLAttenteLesPleinesEtLeCourant()
    {
        string s = R("goulots");
        Assert.Contains("- Plaque de fer : 1 machine(s) l'attendent, surtout sur Alpha ; 1 de ses 2 machine(s) sans courant\n", s);
        Assert.Contains("- Circuit : 1 machine(s) pleines, rien n'emporte ce qu'elles font, surtout sur Alpha\n", s);
        Assert.Contains("- Plaque de fer : 1 machine(s) sans courant\n", s);
        Assert.Equal(3, Lignes(s).Length);
        Assert.Equal("GOULOTS (machines bloquées)\n- Plaque de fer : 1 machine(s) l'attendent, surtout sur Alpha ; pas assez de machines (1 en marche)\n(+1 autres)\n", R("goulots", "planete", "alph", "max", "1"));
    }

    [Fact]
    public void ObjetPlaneteParPlanete()
    {
        Debits(alpha, Plaque, new long[] { 0, 50, 0 }, new long[] { 0, 0, 0 });
        string s = R("objet", "nom", "plaque");
        Assert.StartsWith("OBJET Plaque de fer\nEn tout : produit 5, consommé 0 par minute", s);
        Assert.Contains("- Alpha : produit 5, consommé 0, stock 0, 1 machine(s) : 1 en marche, 0 en manque, 0 pleines, 0 sans courant, 1 machine(s) l'attendent\n", s);
        Assert.Contains("- Beta : produit 0, consommé 0, stock 0, 1 machine(s) : 0 en marche, 0 en manque, 0 pleines, 1 sans courant\n", s);
        Assert.Equal("OBJET\nObjet introuvable : titane", R("objet", "nom", "titane"));
    }

    [Fact]
    public void EnergieParPlanete()
    {
        string s = R("energie");
        Assert.Contains("- Alpha : demande 60 kW, capacité 90 kW, servi à 100%\n", s);
        Assert.Contains("- Beta : demande 60 kW, capacité 90 kW, servi à 0%, MANQUE DE COURANT\n", s);
        Assert.Equal("ÉNERGIE\nAucune planète exploitée avec du courant ne correspond à « Gamma »\n", R("energie", "planete", "Gamma"));
    }

    static void Station(PlanetFactory f)
    {
        f.transport.stationPool[1] = new StationComponent { id = 1, isStellar = true, storage = new[] {
            new StationStore { itemId = Plaque, count = 5000, max = 5000, localLogic = ELogisticStorage.Supply, remoteLogic = ELogisticStorage.Supply },
            new StationStore { itemId = Engrenage, count = 20, max = 5000, localLogic = ELogisticStorage.Supply, remoteLogic = ELogisticStorage.None },
            new StationStore { itemId = Minerai, count = 0, max = 5000, localLogic = ELogisticStorage.Demand, remoteLogic = ELogisticStorage.Demand } } };
        f.transport.stationCursor = 2;
    }

    // The summary reads the same reports, shorter: the deficits, power only where it lacks, the station alerts.
    [Fact]
    public void ResumeReprendGoulotsDeficitsCourantEtStations()
    {
        Station(beta);
        Debits(alpha, Plaque, new long[] { 0, 100, 0 }, new long[] { 0, 300, 0 });
        string s = R("resume");
        Assert.Contains("GOULOTS (machines bloquées)\n- Plaque de fer : 1 machine(s) l'attendent", s);
        Assert.Contains("PRODUCTION par minute, sur 10 min\n- Plaque de fer : produit 10, consommé 30, DÉFICIT 20\n", s);
        Assert.Contains("ÉNERGIE\n- Beta : demande 60 kW, capacité 90 kW, servi à 0%, MANQUE DE COURANT\nSTATIONS\n"
            + "- Beta, station 1 : Plaque de fer offert, PLEIN\n- Beta, station 1 : Minerai de fer demandé, VIDE\nRECHERCHE", s);
    }

    [Fact]
    public void StationsLesCasesAnormalesDAbord()
    {
        Station(beta);
        Assert.Equal("STATIONS\n- Beta, station 1 : Plaque de fer 5000/5000, local offre, interstellaire offre, offert, PLEIN\n"
            + "- Beta, station 1 : Minerai de fer 0/5000, local demande, interstellaire demande, demandé, VIDE\n"
            + "- Beta, station 1 : Engrenage 20/5000, local offre, interstellaire stock\n", R("stations"));
        Assert.Equal("STATIONS\n- Beta, station 1 : Engrenage 20/5000, local offre, interstellaire stock\n", R("stations", "objet", "engren"));
        Assert.Equal("STATIONS\nAucune case de station ne correspond\n", R("stations", "planete", "Gamma"));
    }

    [Fact]
    public void LesDebitsSuiventLaFenetre()
    {
        Debits(alpha, Plaque, new long[] { 3, 100, 1200 }, new long[] { 0, 0, 0 });
        Debits(beta, Plaque, new long[] { 2, 0, 600 }, new long[] { 0, 0, 0 });
        Assert.Contains("Plaque de fer : produit 5,", R("production", "duree", "1"));
        Assert.Contains("Plaque de fer : produit 10,", R("production", "duree", "10"));
        Assert.Contains("Plaque de fer : produit 30,", R("production", "duree", "60"));
        Assert.StartsWith("PRODUCTION par minute, sur 10 min\n- Plaque de fer : produit 10,", R("production", "duree", "5"));
    }

    [Fact]
    public void TriParDeficitVolumeOuNom()
    {
        Debits(alpha, Plaque, new long[] { 0, 100, 0 }, new long[] { 0, 50, 0 });
        Debits(alpha, Engrenage, new long[] { 0, 10, 0 }, new long[] { 0, 200, 0 });
        Debits(alpha, Circuit, new long[] { 0, 20, 0 }, new long[] { 0, 20, 0 });
        string Ordre(string tri) { return string.Join(",", Lignes(R("production", "tri", tri)).Select(l => l.Substring(2, 4)).ToArray()); }
        Assert.Equal("Engr,Circ,Plaq", Ordre("deficit"));
        Assert.Equal("Engr,Plaq,Circ", Ordre("volume"));
        Assert.Equal("Circ,Engr,Plaq", Ordre("nom"));
    }

    [Fact]
    public void MaxNulNegatifOuIlliblePrendLeDefaut()
    {
        Debits(alpha, Plaque, new long[] { 0, 10, 0 }, new long[] { 0, 0, 0 });
        Debits(alpha, Engrenage, new long[] { 0, 20, 0 }, new long[] { 0, 0, 0 });
        Debits(alpha, Circuit, new long[] { 0, 30, 0 }, new long[] { 0, 0, 0 });
        foreach (string max in new[] { "0", "-3", "abc" }) Assert.Equal(3, Lignes(R("production", "max", max)).Length);
        Assert.EndsWith("(+2 autres)\n", R("production", "max", "1"));
        Assert.Single(Lignes(R("production", "max", "1")));
    }

    [Fact]
    public void UnNomPartageDitBrutOuTransforme()
    {
        Debits(alpha, VerreBrut, new long[] { 0, 10, 0 }, new long[] { 0, 0, 0 });
        Assert.Contains("- Verre (brut) : produit 1,", R("production"));
        Assert.Contains("\nVerre (brut)\nVerre (transformé)", R("noms"));
        Assert.StartsWith("OBJET Verre (transformé)\n", R("objet", "nom", "verre (transformé)"));
    }
}
