// Stand-in for the game's content (the host program, not rebuilt): the data tables (items, recipes, veins, research,
// models) and the small world that a game starts with, built with plain code through the game's own building calls:
// three planets with factories (miners, smelters, assemblers, labs, power, stations, storage, turrets), veins, ruins,
// a mecha with its inventory, research in progress, production statistics taken from the machines that run, enemy
// hives and ground bases, beacons, trash and a cosmic message. Avancer moves the world on by one tick.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public static partial class Monde
{
    /// <summary>
    /// Creer rebuilds the whole world on each call, and the order of steps matters. It fills the
    /// tables, clears debits and sets GameMain.data before any factory exists, because Foreuse
    /// reads GameMain.data.history. Usine registers the Debits entry that Machine, Foreuse and
    /// Statistiques read. Each planet builder ends with AjusterCourant, so Statistiques finds
    /// networkServes[1] already set. Machine counts recipes per minute into RefProd and RefCons,
    /// and into Prod and Cons only when running. A smelter on recipe 1 gives 3600/60 × 10000/10000
    /// = 60 ingots a minute. Statistiques scales each window by that served share, and Depart gives
    /// 720 minutes, which caps the 6000 window at 720.
    /// </summary>
    public const long Depart = 12 * 216000;             // une partie neuve : 12 h de jeu
    private const double AU = 40000, AL = 2400000;      // unité astronomique, année-lumière (m)

    // ==== tables ====

    private static ItemProto Objet(int id, string nom, int pile = 100, PrefabDesc d = null)
    {
        var p = new ItemProto { ID = id, name = nom, StackSize = pile, prefabDesc = d, CanBuild = d != null, IsEntity = d != null };
        if (d != null) { d.modelIndex = id - 1900; p.ModelIndex = d.modelIndex; }
        return p;
    }

    private static PrefabDesc Batiment(float cote, long conso = 0) { return new PrefabDesc { hasBuildCollider = true, buildCollider = new ColliderData { ext = new Vector3(cote, 2, cote) }, isPowerConsumer = conso > 0, workEnergyPerTick = conso }; }

    private static RecipeProto Recette(int id, string nom, ERecipeType type, int secondes, int[] entrees, int[] nbEntrees, int[] sorties, int[] nbSorties)
    {
        return new RecipeProto { ID = id, name = nom, Type = type, TimeSpend = secondes * 60, Items = entrees, ItemCounts = nbEntrees, Results = sorties, ResultCounts = nbSorties };
    }

    // Les tables du jeu, remplies à l'ouverture et à chaque partie.
    public static void Tables()
    {
        LDB.items.Ajouter(
            Objet(1000, "Eau", 50), Objet(1001, "Minerai de fer"), Objet(1002, "Minerai de cuivre"), Objet(1003, "Minerai de silicium"),
            Objet(1004, "Minerai de titane"), Objet(1005, "Pierre"), Objet(1006, "Charbon", 50), Objet(1007, "Pétrole brut", 20),
            Objet(1011, "Glace combustible", 50), Objet(1101, "Lingot de fer"), Objet(1102, "Aimant", 50), Objet(1104, "Lingot de cuivre"),
            Objet(1105, "Silicium haute pureté"), Objet(1106, "Lingot de titane"), Objet(1120, "Hydrogène", 20), Objet(1121, "Deutérium", 20),
            Objet(1131, "Fondation", 1000), Objet(1201, "Engrenage"), Objet(1202, "Bobine magnétique", 50), Objet(1210, "Distorteur spatial", 20),
            Objet(1301, "Circuit imprimé", 200), Objet(1601, "Chargeur de munitions", 100), Objet(6001, "Matrice électromagnétique", 200),
            Objet(2001, "Tapis roulant", 300, new PrefabDesc { isBelt = true, beltSpeed = 1 }),
            Objet(2011, "Trieur", 50, new PrefabDesc { isInserter = true, inserterSTT = 60, inserterStackSize = 1 }),
            Objet(2101, "Boîte de stockage Mk.I", 50, new PrefabDesc { isStorage = true, storageCol = 10, storageRow = 3 }),
            Objet(2102, "Boîte de stockage Mk.II", 50, new PrefabDesc { isStorage = true, storageCol = 10, storageRow = 6 }),
            Objet(2106, "Réservoir", 20, new PrefabDesc { isTank = true, fluidStorageCount = 10000 }),
            Objet(2103, "Station logistique planétaire", 20, Station(false)), Objet(2104, "Station logistique interstellaire", 10, Station(true)),
            Objet(2201, "Tour électrique", 50, new PrefabDesc { isPowerNode = true, powerConnectDistance = 10.5f, powerCoverRadius = 10f }),
            Objet(2202, "Relais sans fil", 50, new PrefabDesc { isPowerNode = true, powerConnectDistance = 40.5f, powerCoverRadius = 15f }),
            Objet(2212, "Sous-station satellite", 50, new PrefabDesc { isPowerNode = true, powerConnectDistance = 60.5f, powerCoverRadius = 30f }),
            Objet(2203, "Éolienne", 50, new PrefabDesc { isPowerGen = true, genEnergyPerTick = 5000 }),
            Objet(2204, "Centrale thermique", 50, new PrefabDesc { isPowerGen = true, genEnergyPerTick = 36000 }),
            Objet(2213, "Centrale géothermique", 50, new PrefabDesc { isPowerGen = true, geothermal = true, genEnergyPerTick = 80000 }),
            Objet(2207, "Accumulateur (plein)", 50), Objet(2401, "Balise holographique", 50, new PrefabDesc()),
            Objet(2301, "Foreuse", 50, Foreuse(Batiment(3.5f, 6000), 1200000)), Objet(2316, "Grande foreuse", 50, Foreuse(Batiment(4.5f, 24000), 600000)),
            Objet(2302, "Fonderie", 50, Machine(Batiment(2f, 6000), ERecipeType.Smelt, 10000)),
            Objet(2303, "Assembleur Mk.I", 50, Machine(Batiment(2.5f, 4500), ERecipeType.Assemble, 7500)),
            Objet(2901, "Centre de recherche", 50, Machine(Batiment(2.5f, 8000), ERecipeType.Research, 10000)),
            Objet(3001, "Tourelle gauss", 50, Batiment(2f)), Objet(3002, "Tourelle laser", 50, Batiment(2f, 10000)),
            Objet(3009, "Base de combat", 20, Batiment(4f, 2000)));
        // Deux objets du même nom, l'un brut, l'autre fabriqué : les noms partagés que le plug-in départage.
        LDB.items.Ajouter(Objet(1012, "Cristal"), Objet(1113, "Cristal"));
        LDB.items.Select(2901).prefabDesc.isLab = true;
        LDB.items.Select(1006).HeatValue = 2700000;
        LDB.items.Select(1120).HeatValue = 8000000;
        foreach (int f in new[] { 1000, 1007, 1120, 1121 }) LDB.items.Select(f).IsFluid = true;
        LDB.recipes.Ajouter(
            Recette(1, "Lingot de fer", ERecipeType.Smelt, 1, new[] { 1001 }, new[] { 1 }, new[] { 1101 }, new[] { 1 }),
            Recette(2, "Aimant", ERecipeType.Smelt, 2, new[] { 1001 }, new[] { 1 }, new[] { 1102 }, new[] { 1 }),
            Recette(3, "Lingot de cuivre", ERecipeType.Smelt, 1, new[] { 1002 }, new[] { 1 }, new[] { 1104 }, new[] { 1 }),
            Recette(5, "Engrenage", ERecipeType.Assemble, 1, new[] { 1101 }, new[] { 1 }, new[] { 1201 }, new[] { 1 }),
            Recette(6, "Bobine magnétique", ERecipeType.Assemble, 1, new[] { 1102, 1104 }, new[] { 2, 1 }, new[] { 1202 }, new[] { 2 }),
            Recette(50, "Circuit imprimé", ERecipeType.Assemble, 1, new[] { 1101, 1104 }, new[] { 2, 1 }, new[] { 1301 }, new[] { 2 }),
            Recette(9, "Matrice électromagnétique", ERecipeType.Research, 3, new[] { 1202, 1301 }, new[] { 1, 1 }, new[] { 6001 }, new[] { 1 }),
            Recette(17, "Lingot de titane", ERecipeType.Smelt, 2, new[] { 1004 }, new[] { 2 }, new[] { 1106 }, new[] { 1 }),
            Recette(31, "Fondation", ERecipeType.Assemble, 1, new[] { 1005, 1101 }, new[] { 3, 1 }, new[] { 1131 }, new[] { 1 }));
        LDB.recipes.Ajouter(Recette(32, "Cristal", ERecipeType.Smelt, 2, new[] { 1012 }, new[] { 1 }, new[] { 1113 }, new[] { 1 }));
        foreach (RecipeProto r in LDB.recipes.dataArray)
            foreach (int s in r.Results) LDB.items.Select(s).recipes.Add(r);
        LDB.veins.Ajouter(new VeinProto { ID = 1, name = "Fer", MiningItem = 1001 }, new VeinProto { ID = 2, name = "Cuivre", MiningItem = 1002 },
            new VeinProto { ID = 3, name = "Silicium", MiningItem = 1003 }, new VeinProto { ID = 4, name = "Titane", MiningItem = 1004 },
            new VeinProto { ID = 5, name = "Pierre", MiningItem = 1005 }, new VeinProto { ID = 6, name = "Charbon", MiningItem = 1006 },
            new VeinProto { ID = 7, name = "Pétrole", MiningItem = 1007 }, new VeinProto { ID = 8, name = "Glace combustible", MiningItem = 1011 });
        LDB.techs.Ajouter(new TechProto { ID = 1001, name = "Électromagnétisme", Items = new[] { 6001 } },
            new TechProto { ID = 1002, name = "Matrice électromagnétique", Items = new[] { 6001 } },
            new TechProto { ID = 1101, name = "Logistique planétaire", Items = new[] { 6001 } },
            new TechProto { ID = 1102, name = "Détection de l'univers", Items = new[] { 6001 }, UnlockFunctions = new[] { 23 }, UnlockValues = new[] { 3.0 } });
        foreach (ItemProto p in LDB.items.dataArray.Where(x => x.prefabDesc != null))
            LDB.models.Ajouter(new ModelProto { ID = p.ModelIndex, name = p.name, displayName = p.name, ObjectType = EObjectType.Entity });
        LDB.models.Ajouter(new ModelProto { ID = 406, name = "Trou de base", displayName = "Trou de base", ObjectType = EObjectType.Entity },
            new ModelProto { ID = 501, name = "Noyau de base", displayName = "Noyau de base", ObjectType = EObjectType.Enemy },
            new ModelProto { ID = 502, name = "Tourelle de la nuée", displayName = "Tourelle de la nuée", ObjectType = EObjectType.Enemy },
            new ModelProto { ID = 503, name = "Unité de la nuée", displayName = "Unité de la nuée", ObjectType = EObjectType.Enemy });
        Configs.builtin.mechaArmorMaterials = new[] {
            new MechaMaterialSetting { name = "Acier", itemId = 1101, cost = 1, durability = 1f, density = 7.8f },
            new MechaMaterialSetting { name = "Titane", itemId = 1106, cost = 1, durability = 2f, density = 4.5f },
            new MechaMaterialSetting { name = "Cuivre", itemId = 1104, cost = 1, durability = 0.6f, density = 8.9f } };
        Configs.builtin.mechaArmorProperties = new[] { new Vector3(2000, 150000, 1), new Vector3(4000, 300000, 1) };
    }

    private static PrefabDesc Station(bool stellaire)
    {
        PrefabDesc d = Batiment(7f, 30000);
        d.isStation = true; d.isStellarStation = stellaire;
        d.stationMaxItemKinds = stellaire ? 5 : 4; d.stationMaxItemCount = stellaire ? 10000 : 5000;
        return d;
    }
    private static PrefabDesc Foreuse(PrefabDesc d, int periode) { d.veinMiner = true; d.minerPeriod = periode; return d; }
    private static PrefabDesc Machine(PrefabDesc d, ERecipeType type, int vitesse) { d.isAssembler = type != ERecipeType.Research; d.assemblerRecipeType = type; d.assemblerSpeed = vitesse; return d; }

    // ==== la partie ====

    // Ce qui tourne sur une usine : objet -> débit par minute (produit, consommé, prévu).
    private class Debits { public Dictionary<int, double> Prod = new Dictionary<int, double>(), Cons = new Dictionary<int, double>(), RefProd = new Dictionary<int, double>(), RefCons = new Dictionary<int, double>(); }
    private static readonly Dictionary<PlanetFactory, Debits> debits = new Dictionary<PlanetFactory, Debits>();
    private static void Plus(Dictionary<int, double> d, int k, double v) { d.TryGetValue(k, out double a); d[k] = a + v; }

    // Le monde d'une partie : tout est reconstruit à chaque chargement.
    public static GameData Creer(GameDesc desc)
    {
        Tables();
        debits.Clear();
        var g = new GameData { gameDesc = desc };
        g.warningSystem = new WarningSystem { gameData = g };
        GameMain.data = g;
        string[][] noms = {
            new[] { "Héliade", "Héliade I", "Héliade II", "Héliade III" }, new[] { "Tyrsa", "Tyrsa I", "Tyrsa II" },
            new[] { "Ombrelle", "Ombrelle I" }, new[] { "Véga Nova", "Véga Nova I" } };
        VectorLF3[] places = { new VectorLF3(0, 0, 0), new VectorLF3(3 * AL, 0, 0.5 * AL), new VectorLF3(-5 * AL, 0.1 * AL, 2 * AL), new VectorLF3(8 * AL, 0, -6 * AL) };
        EPlanetType[] genres = { EPlanetType.Ocean, EPlanetType.Desert, EPlanetType.Gas, EPlanetType.Ice, EPlanetType.Vocano, EPlanetType.Desert, EPlanetType.Ice };
        g.galaxy = new GalaxyData { stars = new StarData[noms.Length] };
        g.spaceSector.galaxyAstros = new AstroData[(noms.Length + 1) * 100];
        g.spaceSector.dfHives = new EnemyDFHiveSystem[noms.Length];
        g.dysonSpheres = new DysonSphere[noms.Length];
        int n = 0;
        for (int i = 0; i < noms.Length; i++)
        {
            var s = new StarData { id = i + 1, index = i, name = noms[i][0], uPosition = places[i] };
            s.planets = new PlanetData[noms[i].Length - 1];
            for (int k = 1; k < noms[i].Length; k++)
            {
                EPlanetType t = genres[n++ % genres.Length];
                var p = new PlanetData { id = s.id * 100 + k, index = k - 1, name = noms[i][k], star = s, type = t, radius = t == EPlanetType.Gas ? 800f : 200f,
                    uPosition = s.uPosition + new VectorLF3(AU * (0.8 + 0.7 * k), 0, AU * 0.3 * k), waterItemId = t == EPlanetType.Ocean ? 1000 : 0,
                    gasItems = t == EPlanetType.Gas ? new[] { 1120, 1121 } : null, windStrength = t == EPlanetType.Desert ? 1.5f : 1f, luminosity = 1.2f / k };
                s.planets[k - 1] = p;
                g.spaceSector.galaxyAstros[p.id] = new AstroData { id = p.id, uPos = p.uPosition, uPosNext = p.uPosition, uRadius = p.realRadius };
            }
            g.galaxy.stars[i] = s;
            g.spaceSector.galaxyAstros[s.astroId] = new AstroData { id = s.astroId, uPos = s.uPosition, uPosNext = s.uPosition, uRadius = 2000f };
        }
        g.history.techStates[1001] = new TechState { unlocked = true, curLevel = 1, maxLevel = 1 };
        g.history.techStates[1002] = new TechState { curLevel = 1, maxLevel = 1, hashUploaded = 120000, hashNeeded = 360000 };
        g.history.currentTech = 1002;
        g.history.techQueue = new[] { 1002, 1101, 1102, 0, 0, 0, 0, 0 };
        g.history.universeObserveLevel = 2;
        g.history.miningCostRate = 0.94f;
        foreach (RecipeProto r in LDB.recipes.dataArray) g.history.recipeUnlocked.Add(r.ID);
        for (int i = 0; i < g.statistics.techHashedHistory.Length; i++) g.statistics.techHashedHistory[i] = 2;
        g.statistics.techHashedRecorded = 60;
        g.statistics.techHashedFor10Frames = 20;

        var joueur = new Player();
        g.mainPlayer = joueur;
        PlanetData maison = g.galaxy.PlanetById(101), mine = g.galaxy.PlanetById(102), glace = g.galaxy.PlanetById(201);
        Heliade(g, joueur, maison);
        Outpost(g, joueur, mine);
        Tyrsa(g, joueur, glace);
        foreach (PlanetFactory f in g.factories.Take(g.factoryCount)) { Statistiques(g, f, desc); f.planet.RunScanThread(); }
        // Les filons des planètes sans usine, qu'un relevé rend connus.
        Gisements(g.galaxy.PlanetById(202), EVeinType.Titanium, 8, EVeinType.Iron, 10);
        Gisements(g.galaxy.PlanetById(301), EVeinType.Copper, 6, EVeinType.Silicium, 5);
        Gisements(g.galaxy.PlanetById(401), EVeinType.Fireice, 4, EVeinType.Coal, 7);
        Joueur(g, joueur, maison);
        Nuee(g);
        g.dysonSpheres[0] = new DysonSphere { starData = g.galaxy.stars[0], isEmpty = false, energyGenCurrentTick = 250000, energyReqCurrentTick = 180000,
            totalConstructedStructurePoint = 1200, totalStructurePoint = 3000, totalConstructedCellPoint = 400, totalCellPoint = 2400, swarm = new DysonSwarm { sailCount = 860 } };
        GameMain.gameScenario = new GameScenarioLogic();
        GameMain.gameScenario.doodadManager.messages.Add(new DoodadData { protoId = 1, cosmicMsgProtoId = 7, uPosition = g.galaxy.stars[3].uPosition + new VectorLF3(3 * AU, 0, 0) });
        g.history.featureKeys.Add(3500000 + 7);
        return g;
    }

    private static void Gisements(PlanetData p, EVeinType a, int na, EVeinType b, int nb)
    {
        p.runtimeVeinGroups = new[] { new VeinGroup { type = a, count = na, amount = na * 80000L, pos = new Vector3(0.6f, 0.8f, 0) },
                                      new VeinGroup { type = b, count = nb, amount = nb * 80000L, pos = new Vector3(0, -0.6f, 0.8f) } };
    }

    // Un bâtiment posé comme le joueur le fait : un fantôme, fini aussitôt, branché au réseau n.
    private static int Poser(PlanetFactory f, Player j, int objet, float lat, float lon, PowerNetwork reseau, params int[] parametres)
    {
        Vector3 pos = Maths.GetPosByLatitudeAndLongitude(lat, lon, f.planet.realRadius);
        var d = new PrebuildData { protoId = (short)objet, modelIndex = (short)LDB.items.Select(objet).ModelIndex, pos = pos, rot = Maths.SphericalRotation(pos, 0) };
        if (parametres.Length > 0) { d.InitParametersArray(parametres.Length); parametres.CopyTo(d.parameters, 0); d.paramCount = parametres.Length; }
        int avant = f.entityCursor;
        f.BuildFinally(j, f.AddPrebuildDataWithComponents(d));
        int id = avant;
        EntityData e = f.entityPool[id];
        if (e.powerConId > 0) f.powerSystem.consumerPool[e.powerConId].networkId = reseau.id;
        if (e.powerGenId > 0) f.powerSystem.genPool[e.powerGenId].networkId = reseau.id;
        if (e.minerId > 0) f.factorySystem.minerPool[e.minerId].pcId = e.powerConId;
        if (e.assemblerId > 0) f.factorySystem.assemblerPool[e.assemblerId].pcId = e.powerConId;
        return id;
    }

    // Une machine à recette ; manque = l'ingrédient qui lui fait défaut (0 : elle tourne, son débit compte).
    private static int Machine(PlanetFactory f, Player j, int objet, int recette, int manque, float lat, float lon, PowerNetwork reseau)
    {
        bool marche = manque == 0;
        int id = Poser(f, j, objet, lat, lon, reseau);
        RecipeProto r = LDB.recipes.Select(recette);
        Debits d = debits[f];
        double fois = 3600.0 / r.TimeSpend * LDB.items.Select(objet).prefabDesc.assemblerSpeed / 10000.0;   // recettes par minute
        EntityData e = f.entityPool[id];
        if (e.assemblerId > 0)
        {
            AssemblerComponent[] a = f.factorySystem.assemblerPool;
            a[e.assemblerId].recipeId = recette;
            a[e.assemblerId].replicating = marche;
            a[e.assemblerId].served = r.Items.Select((x, k) => x == manque ? 0 : r.ItemCounts[k]).ToArray();
        }
        for (int k = 0; k < r.Results.Length; k++) { Plus(d.RefProd, r.Results[k], fois * r.ResultCounts[k]); if (marche) Plus(d.Prod, r.Results[k], fois * r.ResultCounts[k]); }
        for (int k = 0; k < r.Items.Length; k++) { Plus(d.RefCons, r.Items[k], fois * r.ItemCounts[k]); if (marche) Plus(d.Cons, r.Items[k], fois * r.ItemCounts[k]); }
        return id;
    }

    // Un groupe de filons autour d'un point : n filons de quantite chacun.
    private static int[] Filons(PlanetFactory f, EVeinType type, int groupe, float lat, float lon, int n, long quantite)
    {
        int produit = LDB.veins.Select((int)type).MiningItem;
        var ids = new int[n];
        for (int i = 0; i < n; i++)
            ids[i] = f.AddVeinData(new VeinData { type = type, productId = produit, amount = quantite, groupIndex = groupe,
                pos = Maths.GetPosByLatitudeAndLongitude(lat + (i % 3) * 0.8f, lon + (i / 3) * 0.8f, f.planet.realRadius) });
        Array.Resize(ref f.veinGroups, Math.Max(f.veinGroups.Length, groupe + 1));
        f.veinGroups[groupe] = new VeinGroup { type = type, count = n, amount = n * quantite, pos = f.veinPool[ids[0]].pos.normalized };
        return ids;
    }

    // Une foreuse sur des filons ; pleine = ses 50 produits n'ont pas été emportés.
    private static int Foreuse(PlanetFactory f, Player j, int objet, int[] filons, bool pleine, PowerNetwork reseau)
    {
        Vector3 c = filons.Aggregate(Vector3.zero, (a, v) => a + f.veinPool[v].pos) / filons.Length;
        Maths.GetLatitudeLongitude(c, out float lat, out float lon);
        int id = Poser(f, j, objet, lat, lon, reseau, filons);
        MinerComponent m = f.factorySystem.minerPool[f.entityPool[id].minerId];
        if (pleine) f.factorySystem.minerPool[m.id].productCount = 50;
        double debit = 3600.0 * m.speed * GameMain.data.history.miningSpeedScale * m.veinCount / m.period;
        Plus(debits[f].RefProd, f.veinPool[filons[0]].productId, debit);
        if (!pleine) Plus(debits[f].Prod, f.veinPool[filons[0]].productId, debit);
        return id;
    }

    private static PlanetFactory Usine(GameData g, PlanetData p, out PowerNetwork reseau)
    {
        PlanetFactory f = g.GetOrCreateFactory(p);
        debits[f] = new Debits();
        reseau = f.powerSystem.AjouterReseau();
        return f;
    }

    // Une case de station : objet, stock, plafond, logique locale et interstellaire.
    private static void Case(PlanetFactory f, int station, int k, int objet, int stock, int max, ELogisticStorage local, ELogisticStorage loin)
    {
        int s = f.entityPool[station].stationId;
        f.transport.SetStationStorage(s, k, objet, max, local, loin, null);
        f.transport.stationPool[s].storage[k].count = stock;
    }

    private static void Tourelle(PlanetFactory f, Player j, int objet, ETurretType type, int munitions, float lat, float lon, PowerNetwork reseau)
    {
        int e = Poser(f, j, objet, lat, lon, reseau);
        f.entityPool[e].turretId = f.defenseSystem.turrets.Ajouter(i => new TurretComponent { id = i, entityId = e, type = type, itemCount = munitions, bulletCount = munitions > 0 ? 20 : 0 });
    }

    // Trou laissé par une base rasée (ou source géothermique) : une ruine du modèle 406.
    private static int Trou(PlanetFactory f, float lat, float lon)
    {
        Vector3 pos = Maths.GetPosByLatitudeAndLongitude(lat, lon, f.planet.realRadius);
        return f.AddRuinData(new RuinData { modelIndex = 406, pos = pos, rot = Maths.SphericalRotation(pos, 0) });
    }

    // Héliade I, la planète de départ : mines, fonderies, assembleurs, recherche, courant suffisant, deux stations.
    private static void Heliade(GameData g, Player j, PlanetData p)
    {
        PlanetFactory f = Usine(g, p, out PowerNetwork r);
        int[] fer = Filons(f, EVeinType.Iron, 1, 10, 20, 6, 90000), cuivre = Filons(f, EVeinType.Copper, 2, -12, 35, 4, 60000);
        Filons(f, EVeinType.Stone, 3, 25, -10, 3, 120000); Filons(f, EVeinType.Coal, 4, -30, -40, 5, 80000); Filons(f, EVeinType.Oil, 5, 40, 60, 1, 400000);
        Foreuse(f, j, 2301, fer.Take(3).ToArray(), false, r);
        Foreuse(f, j, 2301, fer.Skip(3).ToArray(), false, r);
        Foreuse(f, j, 2301, cuivre.Take(2).ToArray(), true, r);
        for (int i = 0; i < 3; i++) Machine(f, j, 2302, 1, 0, 5, 10 + 2 * i, r);
        Machine(f, j, 2302, 2, 0, 5, 16, r);
        Machine(f, j, 2302, 3, 0, 3, 10, r);
        Machine(f, j, 2302, 3, 1002, 3, 12, r);
        Machine(f, j, 2303, 5, 0, 0, 10, r); Machine(f, j, 2303, 5, 0, 0, 12, r);
        Machine(f, j, 2303, 6, 1104, 0, 14, r);
        Machine(f, j, 2303, 50, 0, -2, 10, r); Machine(f, j, 2303, 50, 1104, -2, 12, r);
        Machine(f, j, 2901, 9, 0, -4, 12, r);
        // Deux labos cherchent : ils usent des matrices.
        for (int i = 0; i < 2; i++) Poser(f, j, 2901, -6, 10 + 2 * i, r);
        Plus(debits[f].Cons, 6001, 12); Plus(debits[f].RefCons, 6001, 12);
        for (int i = 0; i < 4; i++) Poser(f, j, 2203, 20, 40 + 2 * i, r);
        for (int i = 0; i < 5; i++) Poser(f, j, 2204, 18, 40 + 2 * i, r);
        for (int i = 0; i < 3; i++) Poser(f, j, 2201, 8, 14 + 4 * i, r);
        int ils = Poser(f, j, 2104, 2, 25, r), pls = Poser(f, j, 2103, -8, 20, r);
        Case(f, ils, 0, 1101, 3000, 5000, ELogisticStorage.Supply, ELogisticStorage.Supply);
        Case(f, ils, 1, 1104, 0, 5000, ELogisticStorage.Demand, ELogisticStorage.Demand);
        Case(f, ils, 2, 1004, 1200, 5000, ELogisticStorage.Demand, ELogisticStorage.Demand);
        Case(f, ils, 3, 1210, 40, 100, ELogisticStorage.Supply, ELogisticStorage.None);
        Case(f, pls, 0, 1201, 800, 2000, ELogisticStorage.Supply, ELogisticStorage.None);
        Case(f, pls, 1, 1301, 350, 2000, ELogisticStorage.Demand, ELogisticStorage.None);
        StationComponent st = f.transport.stationPool[f.entityPool[ils].stationId];
        st.deliveryDrones = 20; st.deliveryShips = 5;
        int boite = Poser(f, j, 2102, 6, 24, r);
        StorageComponent b = f.factoryStorage.storagePool[f.entityPool[boite].storageId];
        b.AddItem(1101, 600, 0, out int _); b.AddItem(1201, 250, 0, out int _); b.AddItem(1131, 400, 0, out int _);
        int reservoir = Poser(f, j, 2106, 6, 28, r);
        TankComponent t = f.factoryStorage.tankPool[f.entityPool[reservoir].tankId];
        f.factoryStorage.tankPool[t.id].fluidId = 1000; f.factoryStorage.tankPool[t.id].fluidCount = 4200;
        Tourelle(f, j, 3001, ETurretType.Gauss, 40, 12, 30, r);
        Tourelle(f, j, 3001, ETurretType.Gauss, 0, 12, 32, r);
        Tourelle(f, j, 3002, ETurretType.Laser, 0, 14, 30, r);
        int bc = Poser(f, j, 3009, 15, 25, r);
        f.entityPool[bc].battleBaseId = f.defenseSystem.battleBases.Ajouter(i => new BattleBaseComponent { id = i, entityId = bc });
        int balise = Poser(f, j, 2401, 9, 18, r);
        g.galacticDigital.AjouterBalise(p.id, balise, "Dépôt nord");
        int baliseCuivre = Poser(f, j, 2401, -11, 34, r);
        g.galacticDigital.AjouterBalise(p.id, baliseCuivre, "").word = "Cuivre";
        // Une base rasée il y a longtemps : son trou reste ouvert.
        int trou = Trou(f, -20, 80);
        int ancien = f.enemySystem.builders.Ajouter(i => new EnemyBuilderComponent { id = i, sp = 0 });
        f.enemySystem.bases.Ajouter(i => new DFGBaseComponent { id = i, builderId = ancien, ruinId = trou });
        g.trashSystem.container.Jeter(1001, 30, 0, Maths.GetPosByLatitudeAndLongitude(11, 21, p.realRadius), p.id);
        g.trashSystem.container.Jeter(1301, 4, 0, Maths.GetPosByLatitudeAndLongitude(11, 22, p.realRadius), p.id);
        g.warningSystem.AjouterAlerte(405, 1104, p.id);
        AjusterCourant(f);
    }

    // Héliade II : titane et silicium, trop peu d'éoliennes ; deux sources géothermiques libres.
    private static void Outpost(GameData g, Player j, PlanetData p)
    {
        PlanetFactory f = Usine(g, p, out PowerNetwork r);
        int[] titane = Filons(f, EVeinType.Titanium, 1, 15, 0, 6, 70000), silicium = Filons(f, EVeinType.Silicium, 2, -5, 90, 4, 50000);
        Foreuse(f, j, 2301, titane.Take(3).ToArray(), false, r);
        Foreuse(f, j, 2301, titane.Skip(3).ToArray(), false, r);
        Foreuse(f, j, 2301, silicium.Take(2).ToArray(), false, r);
        Machine(f, j, 2302, 17, 0, 18, 4, r);
        Poser(f, j, 2203, 25, 5, r); Poser(f, j, 2203, 25, 7, r); Poser(f, j, 2204, 25, 9, r);
        Poser(f, j, 2201, 15, 5, r);
        int ils = Poser(f, j, 2104, 20, 10, r);
        Case(f, ils, 0, 1004, 10000, 10000, ELogisticStorage.Supply, ELogisticStorage.Supply);
        Case(f, ils, 1, 1106, 300, 5000, ELogisticStorage.Supply, ELogisticStorage.Supply);
        Trou(f, -40, 150); Trou(f, 50, -120);
        g.galacticDigital.AjouterBalise(p.id, Poser(f, j, 2401, 16, 2, r), "Titane");
        AjusterCourant(f);
    }

    // Tyrsa I : une base de la nuée debout près d'une station de glace combustible.
    private static void Tyrsa(GameData g, Player j, PlanetData p)
    {
        PlanetFactory f = Usine(g, p, out PowerNetwork r);
        int[] glace = Filons(f, EVeinType.Fireice, 1, 30, 30, 4, 40000);
        Foreuse(f, j, 2301, glace.Take(2).ToArray(), false, r);
        Poser(f, j, 2204, 32, 36, r);
        int ils = Poser(f, j, 2104, 28, 36, r);
        Case(f, ils, 0, 1011, 2600, 5000, ELogisticStorage.Supply, ELogisticStorage.Supply);
        Tourelle(f, j, 3001, ETurretType.Gauss, 60, 35, 40, r);
        Vector3 pos = Maths.GetPosByLatitudeAndLongitude(-10, 120, p.realRadius);
        int constructeur = f.enemySystem.builders.Ajouter(i => new EnemyBuilderComponent { id = i, sp = 800, matter = 3000, maxMatter = 10000, energy = 2000, maxEnergy = 6000 });
        int noyau = f.enemyCursor;
        var evo = new EvolveData { level = 4, threat = 700, maxThreat = 1000, waves = 3 };
        f.enemySystem.bases.Ajouter(i => new DFGBaseComponent { id = i, enemyId = noyau, builderId = constructeur, relayId = 1, evolve = evo, totalUnitCount = 12 });
        Ennemi(ref f.enemyPool, ref f.enemyCursor, new EnemyData { protoId = 501, astroId = p.id, pos = pos, dfGBaseId = 1 });
        for (int i = 0; i < 3; i++) Ennemi(ref f.enemyPool, ref f.enemyCursor, new EnemyData { protoId = 502, astroId = p.id, pos = pos + new Vector3(4 * i, 0, 3), dfGTurretId = i + 1 });
        Ennemi(ref f.enemyPool, ref f.enemyCursor, new EnemyData { protoId = 502, astroId = p.id, pos = pos + new Vector3(0, 0, -5), dfGShieldId = 1 });
        Ennemi(ref f.enemyPool, ref f.enemyCursor, new EnemyData { protoId = 502, astroId = p.id, pos = pos + new Vector3(-5, 0, 0), dfGReplicatorId = 1 });
        for (int i = 0; i < 4; i++) Ennemi(ref f.enemyPool, ref f.enemyCursor, new EnemyData { protoId = 503, astroId = p.id, pos = pos + new Vector3(6, 0, 2 * i), unitId = i + 1, dynamic = true });
        AjusterCourant(f);
    }

    private static int Ennemi(ref EnemyData[] pool, ref int curseur, EnemyData e)
    {
        if (curseur >= pool.Length) Array.Resize(ref pool, pool.Length * 2);
        e.id = curseur;
        pool[curseur] = e;
        return curseur++;
    }

    // Le réseau : la demande des consommateurs, la capacité des générateurs, la part servie.
    private static void AjusterCourant(PlanetFactory f)
    {
        PowerSystem ps = f.powerSystem;
        for (int n = 1; n < ps.netCursor; n++)
        {
            PowerNetwork r = ps.netPool[n];
            r.energyRequired = Enumerable.Range(1, ps.consumerCursor - 1).Where(i => ps.consumerPool[i].id == i && ps.consumerPool[i].networkId == n).Sum(i => ps.consumerPool[i].workEnergyPerTick);
            r.energyCapacity = Enumerable.Range(1, ps.genCursor - 1).Where(i => ps.genPool[i].id == i && ps.genPool[i].networkId == n).Sum(i => ps.genPool[i].genEnergyPerTick);
            ps.networkServes[n] = r.energyRequired <= 0 ? 1f : Math.Min(1f, (float)r.energyCapacity / r.energyRequired);
        }
    }

    // Les statistiques : ce que les machines ont fait sur chaque fenêtre (1 min, 10 min, 1 h, 10 h, 100 h, depuis le début),
    // au prorata de leur courant.
    private static void Statistiques(GameData g, PlanetFactory f, GameDesc desc)
    {
        FactoryProductionStat s = g.statistics.production.factoryStatPool[f.index];
        Debits d = debits[f];
        float servi = f.powerSystem.networkServes[1];
        double duree = Depart / 3600.0;
        double[] fenetres = { 1, 1, 10, 60, 600, 6000, duree };
        foreach (int objet in d.RefProd.Keys.Union(d.RefCons.Keys).Union(d.Prod.Keys).Union(d.Cons.Keys).ToList())
        {
            ProductStat p = s.Stat(objet);
            d.Prod.TryGetValue(objet, out double prod); d.Cons.TryGetValue(objet, out double cons);
            d.RefProd.TryGetValue(objet, out double refProd); d.RefCons.TryGetValue(objet, out double refCons);
            for (int k = 0; k < 7; k++)
            {
                double m = Math.Min(fenetres[k], duree);
                p.total[k] = (long)(prod * servi * m);
                p.total[k + 7] = (long)(cons * servi * m);
            }
            p.refProductSpeed = (float)refProd; p.refConsumeSpeed = (float)refCons;
        }
    }

    // Icarus sur Héliade I, avec son inventaire, son réacteur, ses distorteurs et son armure.
    private static void Joueur(GameData g, Player j, PlanetData p)
    {
        g.localPlanet = p; g.localStar = p.star;
        j.factory = p.factory;
        j.controller.actionBuild.reformTool.factory = p.factory;
        j.position = Maths.GetPosByLatitudeAndLongitude(8, 19, p.realRadius);
        j.uPosition = p.uPosition + j.position;
        j.uRotation = Maths.SphericalRotation(j.position, 0);
        foreach (int[] x in new[] { new[] { 1131, 300 }, new[] { 1101, 300 }, new[] { 1201, 120 }, new[] { 1301, 60 }, new[] { 1006, 40 },
                                    new[] { 2301, 6 }, new[] { 2316, 4 }, new[] { 2201, 50 }, new[] { 2104, 2 }, new[] { 2213, 2 }, new[] { 1601, 100 }, new[] { 2101, 10 } })
            j.package.AddItem(x[0], x[1], 0, out int _);
        j.sandCount = 12000;
        j.mecha.coreEnergy = j.mecha.coreEnergyCap * 0.7;
        j.mecha.reactorStorage.AddItem(1006, 30, 0, out int _);
        j.mecha.reactorEnergy = 1.5e6;
        j.mecha.warpStorage.AddItem(1210, 12, 0, out int _);
        j.mechaArmorModel.boneModels = new[] {
            new BoneArmorModel { boneName = "torse", defBox = new Vector3(6, 6, 4) }, new BoneArmorModel { boneName = "tête", defBox = new Vector3(3, 3, 3) },
            new BoneArmorModel { boneName = "bras gauche" }, new BoneArmorModel { boneName = "bras droit" } };
        j.mecha.appearance.Init();
        j.mecha.appearance.customArmor.materials[0] = new MechaMaterial { protoId = 0, itemId = 1101 };
        j.mecha.appearance.customArmor.boneArmors = new[] { new BoneArmor { boneId = 0, voxels = new byte[] { 1, 0, 1, 0, 2, 0 }, matIds = new[] { 0 } } };
    }

    // La nuée : une ruche menaçante chez Héliade, une calme chez Ombrelle, leurs pièces dans l'espace.
    private static void Nuee(GameData g)
    {
        SpaceSector sp = g.spaceSector;
        sp.astros = new AstroData[3];
        for (int k = 1; k <= 2; k++)
        {
            StarData s = g.galaxy.stars[k == 1 ? 0 : 2];
            VectorLF3 pos = s.uPosition + new VectorLF3(0, 0.2 * AU, 4.5 * AU);
            var h = new EnemyDFHiveSystem { starData = s, hiveAstroId = 1000000 + k, hiveOrbitIndex = k - 1, displayName = "Ruche " + k,
                evolve = k == 1 ? new EvolveData { level = 6, threat = 450, maxThreat = 1000, waves = 2 } : new EvolveData { level = 2, threat = 0, maxThreat = 1000 },
                totalUnitCount = k == 1 ? 40 : 8, matterProduction = 120, matterConsumption = 80 };
            sp.astros[k] = new AstroData { id = h.hiveAstroId, uPos = pos, uPosNext = pos, uRadius = 600 };
            h.pbuilders[1].instId = 1;
            h.builders.Ajouter(i => new EnemyBuilderComponent { id = i, instId = 1, sp = 1000, matter = 20000, maxMatter = 50000, energy = 9000, maxEnergy = 30000 });
            h.turrets.Ajouter(i => new TurretComponent { id = i });
            h.rootEnemyId = sp.AjouterEnnemi(new EnemyData { protoId = 501, astroId = h.hiveAstroId, originAstroId = h.hiveAstroId, dfSCoreId = 1 });
            sp.AjouterEnnemi(new EnemyData { protoId = 502, astroId = h.hiveAstroId, originAstroId = h.hiveAstroId, pos = new Vector3(300, 0, 0), dfSTurretId = 1 });
            sp.AjouterEnnemi(new EnemyData { protoId = 502, astroId = h.hiveAstroId, originAstroId = h.hiveAstroId, pos = new Vector3(-300, 0, 0), dfSReplicatorId = 1 });
            sp.AjouterEnnemi(new EnemyData { protoId = 502, astroId = h.hiveAstroId, originAstroId = h.hiveAstroId, pos = new Vector3(0, 300, 0), dfSGammaId = 1 });
            sp.AjouterEnnemi(new EnemyData { protoId = 502, astroId = h.hiveAstroId, originAstroId = h.hiveAstroId, pos = new Vector3(0, -300, 0), dfSConnectorId = 1 });
            for (int i = 0; i < (k == 1 ? 5 : 2); i++)
                sp.AjouterEnnemi(new EnemyData { protoId = 503, astroId = h.hiveAstroId, originAstroId = h.hiveAstroId, pos = new Vector3(500 + 40 * i, 0, 0), unitId = i + 1, dynamic = true });
            if (k == 1)
            {
                h.relays.Ajouter(i => new DFRelayComponent { id = i, targetAstroId = 201, stage = 2 });
                h.tinders.Ajouter(i => new DFTinderComponent { id = i, targetHiveAstroId = 1000002, stage = 1 });
            }
            sp.dfHives[s.index] = h;
        }
    }

    // Chaque minute de jeu : la recherche avance du débit des labos, les foreuses qui tournent vident leurs filons.
    public static void Avancer(GameData g, long tick)
    {
        if (tick % 3600 != 0) return;
        GameHistoryData h = g.history;
        if (h.currentTech > 0 && h.techStates.TryGetValue(h.currentTech, out TechState t) && t.hashUploaded < t.hashNeeded)
        {
            t.hashUploaded = Math.Min(t.hashNeeded, t.hashUploaded + g.statistics.techHashedHistory[0] * 3600);
            h.techStates[h.currentTech] = t;
        }
        for (int i = 0; i < g.factoryCount; i++)
        {
            PlanetFactory f = g.factories[i];
            FactorySystem fs = f.factorySystem;
            for (int m = 1; m < fs.minerCursor; m++)
            {
                MinerComponent x = fs.minerPool[m];
                if (x.id != m || x.productCount >= 50 || x.veins == null || x.veins.Length == 0) continue;
                double parFilon = 3600.0 * x.speed / x.period * h.miningCostRate * f.powerSystem.networkServes[1];
                foreach (int v in x.veins) f.veinPool[v].amount = Math.Max(0, f.veinPool[v].amount - (long)Math.Round(parFilon));
            }
        }
    }
}
