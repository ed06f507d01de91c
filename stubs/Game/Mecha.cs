// Stand-in for the game's player (the host program): Icarus's mecha with its inventory and stores, flight state,
// navigation marker, building and dismantling, the terrain tool, and the mecha's armour design (files .mecha).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;

public partial class Player
{
    /// <summary>
    /// The Player constructor links the controller back to the player, and PlayerController links
    /// actionBuild back to itself, so DoDismantleObject reaches the player and its factory through
    /// controller.player. Dismantled objects and their contents go into the 80-slot package through
    /// AddItem, and whatever finds no room is thrown to the trash with the inc that was not placed.
    /// StorageComponent.AddItem first tops up slots that already hold the item, then fills empty
    /// ones, and shares inc in proportion to the count. For example, 150 items with inc 30 into
    /// empty slots of stack 100 give 100 with inc 20, then 50 with inc 10. TakeItem works from the
    /// last slot backwards and clears a slot once it is empty. Export and Import use the same field
    /// order, and LoadFromFile checks for the "MECHA" string that SaveToFile writes first.
    /// </summary>
    public PlanetFactory factory;       // planète où il se tient (null en vol)
    public Mecha mecha = new Mecha();
    public PlayerController controller;
    public PlayerNavigation navigation = new PlayerNavigation();
    public StorageComponent package = new StorageComponent(80);
    public MechaArmorModel mechaArmorModel = new MechaArmorModel();
    public bool isAlive = true, sailing, warping;
    public float warpState;
    public Vector3 position;            // sur la planète
    public VectorLF3 uPosition, uVelocity;
    public Quaternion uRotation = Quaternion.identity;
    public int inhandItemId, inhandItemCount;
    public long sandCount;

    public Player() { controller = new PlayerController { player = this }; }
}

public partial class PlayerController
{
    public Player player;
    public PlayerMove_Sail actionSail = new PlayerMove_Sail();
    public PlayerAction_Build actionBuild;
    public PlayerController() { actionBuild = new PlayerAction_Build { controller = this }; }
}

public partial class PlayerMove_Sail
{
    public VectorLF3 currentWarpVelocity;
    public double energy_scale = 1;
    public double warpSpeedControl = 1;
}

public partial class PlayerNavigation
{
    public int indicatorAstroId, indicatorEnemyId;
}

public partial class PlayerAction_Build
{
    public PlayerController controller;
    public BuildTool_Reform reformTool = new BuildTool_Reform();

    // Démonte l'objet (id négatif : un fantôme) : l'objet et son contenu vont au sac, le surplus en déchets.
    public bool DoDismantleObject(int objId)
    {
        Player p = controller.player;
        PlanetFactory f = p.factory;
        if (f == null) return false;
        if (objId < 0)
        {
            if (-objId >= f.prebuildCursor || f.prebuildPool[-objId].id != -objId) return false;
            f.RemovePrebuildWithComponents(-objId);
            return true;
        }
        if (objId >= f.entityCursor || f.entityPool[objId].id != objId) return false;
        EntityData e = f.entityPool[objId];
        Rendre(p, e.protoId, 1, 0, e.pos);
        if (e.storageId > 0)
            foreach (StorageComponent.GRID g in f.factoryStorage.storagePool[e.storageId].grids)
                if (g.itemId > 0 && g.count > 0) Rendre(p, g.itemId, g.count, g.inc, e.pos);
        if (e.tankId > 0 && f.factoryStorage.tankPool[e.tankId].fluidCount > 0)
        {
            TankComponent t = f.factoryStorage.tankPool[e.tankId];
            Rendre(p, t.fluidId, t.fluidCount, t.fluidInc, e.pos);
        }
        f.RemoveEntityWithComponents(objId);
        return true;
    }

    private static void Rendre(Player p, int item, int n, int inc, Vector3 pos)
    {
        int pris = p.package.AddItem(item, n, inc, out int resteInc, false);
        if (pris < n) GameMain.data.trashSystem.container.Jeter(item, n - pris, resteInc, pos, p.factory.planetId);
    }
}

// Outil de terrassement : reboucher un trou de base coûte des fondations du sac, puis du sable ; la base rasée part avec son trou.
public partial class BuildTool_Reform
{
    public PlanetFactory factory;
    public int fondation = 1131;
    public int fondationsParTrou = 10;
    public long sableParTrou = 1000;

    public bool RemoveBasePit(int ruinId)
    {
        Player p = GameMain.mainPlayer;
        if (factory == null || p == null || ruinId <= 0 || ruinId >= factory.ruinCursor || factory.ruinPool[ruinId].id != ruinId) return false;
        if (p.package.GetItemCount(fondation) < fondationsParTrou || p.sandCount < sableParTrou) return false;
        p.package.TakeItem(fondation, fondationsParTrou, out int _);
        p.sandCount -= sableParTrou;
        factory.ruinPool[ruinId] = default(RuinData);
        for (int i = 1; i < factory.enemySystem.bases.cursor; i++)
            if (factory.enemySystem.bases.buffer[i]?.ruinId == ruinId) factory.enemySystem.RemoveBase(i, false);
        if (GameMain.gameScenario != null) GameMain.gameScenario.NotifyOnRemovePit();
        return true;
    }
}

public partial class Mecha
{
    public double coreEnergy, coreEnergyCap = 1e9, corePowerGen = 1e5;
    public double reactorEnergy, reactorPowerGen = 1e6, reactorPowerGenEnhanced = 2e6, reactorPowerConsRatio = 1;
    public StorageComponent reactorStorage = new StorageComponent(4);
    public StorageComponent warpStorage = new StorageComponent(1);
    public int thrusterLevel = 3;
    public float maxSailSpeed = 2000, maxWarpSpeed = 480000;
    public double thrustPowerPerAcc = 50000, warpKeepingPowerPerSpeed = 100, warpStartPowerPerSpeed = 1000;
    public MechaAppearance appearance = new MechaAppearance();
    public MechaLab diyItems = new MechaLab();
    public CombatModuleComponent groundCombatModule = new CombatModuleComponent();
    public CombatModuleComponent spaceCombatModule = new CombatModuleComponent();
    public ConstructionModuleComponent constructionModule = new ConstructionModuleComponent();

    public bool EnergyIsLow() { return coreEnergy < coreEnergyCap * 0.1; }
}

// Un stock d'objets par numéro (réserve du design, coût d'une armure).
public partial class MechaLab
{
    public Dictionary<int, int> items = new Dictionary<int, int>();
}

// Cases d'objets : une pile par case, au plus StackSize de l'objet (100 sans fiche).
public partial class StorageComponent
{
    public struct GRID { public int itemId, count, inc, stackSize; }

    public int id, entityId;
    public GRID[] grids;
    public int size { get { return grids.Length; } }
    public bool isEmpty { get { return grids.All(g => g.count <= 0); } }

    public StorageComponent(int size) { grids = new GRID[size]; }

    private static int Pile(int itemId) { ItemProto p = LDB.items.Select(itemId); return p != null ? p.StackSize : 100; }

    public int GetItemCount(int itemId) { return grids.Where(g => g.itemId == itemId).Sum(g => g.count); }

    // Rend ce qui a été posé ; remainInc = la part d'inc qui n'a pas trouvé de place.
    public int AddItem(int itemId, int count, int inc, out int remainInc, bool useBan = false)
    {
        remainInc = inc;
        if (itemId <= 0 || count <= 0) return 0;
        int pile = Pile(itemId), pose = 0;
        for (int passe = 0; passe < 2 && pose < count; passe++)
            for (int i = 0; i < grids.Length && pose < count; i++)
            {
                if (passe == 0 ? grids[i].itemId != itemId : grids[i].itemId != 0) continue;
                int n = Math.Min(count - pose, pile - grids[i].count);
                if (n <= 0) continue;
                int partInc = count > 0 ? (int)((long)inc * n / count) : 0;
                grids[i].itemId = itemId; grids[i].stackSize = pile;
                grids[i].count += n; grids[i].inc += partInc;
                pose += n; remainInc -= partInc;
            }
        return pose;
    }

    // Rend ce qui a été pris, et l'inc de ce qui a été pris.
    public int TakeItem(int itemId, int count, out int inc)
    {
        inc = 0;
        int pris = 0;
        for (int i = grids.Length - 1; i >= 0 && pris < count; i--)
        {
            if (grids[i].itemId != itemId || grids[i].count <= 0) continue;
            int n = Math.Min(count - pris, grids[i].count);
            int partInc = (int)((long)grids[i].inc * n / grids[i].count);
            grids[i].count -= n; grids[i].inc -= partInc;
            if (grids[i].count == 0) grids[i] = default(GRID);
            pris += n; inc += partInc;
        }
        return pris;
    }
}

public partial class MechaArmorModel
{
    public BoneArmorModel[] boneModels = new BoneArmorModel[0];
}

public partial class BoneArmorModel
{
    public string boneName = "";
    public Vector3 defBox = new Vector3(4, 4, 4);
    public float durability = 1f;
    public float voxelSize = 100f;
}

public partial class MechaMaterialSetting
{
    public string name = "";
    public int itemId;
    public int cost = 1;
    public float durability = 1f, density = 1f;
}

public partial class MechaMaterial
{
    public int protoId, itemId;
    public Color32[] colors = new Color32[3];
}

public partial class BoneArmor
{
    public int boneId;
    public bool hide;
    public byte[] voxels = new byte[0];     // par paire : plein (1), demi (2) ou vide (0), puis l'emplacement de couleur
    public int[] matIds = new int[0];       // emplacement de couleur -> emplacement de matériau (0..7)
}

public partial class CustomArmor
{
    public MechaMaterial[] materials = new MechaMaterial[8];
    public BoneArmor[] boneArmors = new BoneArmor[0];
}

public partial class MechaArmorPropertyDesc
{
    public double weight, consumption, durability;
    public MechaLab costItems = new MechaLab();
}

// Apparence du mécha : armure en cubes par os, matériaux, pièces cachées ; lue et écrite en binaire.
public partial class MechaAppearance
{
    public string displayName = "", overrideName = "";
    public ulong partHideMask;
    public CustomArmor customArmor;

    public void Init() { customArmor = new CustomArmor(); }

    // Poids, part d'énergie, résistance et coût de l'armure, d'après les matériaux réglés.
    public void CalculateProperty(BoneArmorModel[] models, MechaArmorPropertyDesc p)
    {
        MechaMaterialSetting[] mats = Configs.builtin.mechaArmorMaterials;
        p.weight = 2000; p.durability = 150000; p.costItems.items.Clear();
        if (customArmor != null && customArmor.boneArmors != null)
            foreach (BoneArmor x in customArmor.boneArmors)
            {
                if (x == null || x.hide || x.boneId < 0 || x.boneId >= models.Length || models[x.boneId] == null) continue;
                BoneArmorModel m = models[x.boneId];
                for (int i = 0; i + 1 < x.voxels.Length; i += 2)
                {
                    if (x.voxels[i] == 0) continue;
                    MechaMaterial e = customArmor.materials[x.matIds[x.voxels[i + 1]]];
                    if (e == null || e.protoId < 0 || e.protoId >= mats.Length || mats[e.protoId] == null) continue;
                    MechaMaterialSetting s = mats[e.protoId];
                    double cube = x.voxels[i] == 1 ? 1 : 0.5;
                    p.weight += s.density * cube * m.voxelSize * m.voxelSize * m.voxelSize / 1000000d;
                    p.durability += s.durability * cube * m.durability * 100;
                    p.costItems.items.TryGetValue(s.itemId, out int n);
                    p.costItems.items[s.itemId] = n + s.cost;
                }
            }
        p.consumption = p.weight / 20000d;
    }

    public void Export(BinaryWriter w)
    {
        w.Write(displayName); w.Write(overrideName); w.Write(partHideMask);
        CustomArmor c = customArmor ?? new CustomArmor();
        w.Write(c.materials.Length);
        foreach (MechaMaterial e in c.materials)
        {
            w.Write(e != null);
            if (e == null) continue;
            w.Write(e.protoId); w.Write(e.itemId); w.Write(e.colors.Length);
            foreach (Color32 k in e.colors) { w.Write(k.r); w.Write(k.g); w.Write(k.b); w.Write(k.a); }
        }
        w.Write(c.boneArmors.Length);
        foreach (BoneArmor x in c.boneArmors)
        {
            w.Write(x.boneId); w.Write(x.hide); w.Write(x.voxels.Length); w.Write(x.voxels);
            w.Write(x.matIds.Length); foreach (int m in x.matIds) w.Write(m);
        }
    }

    public void Import(BinaryReader r)
    {
        displayName = r.ReadString(); overrideName = r.ReadString(); partHideMask = r.ReadUInt64();
        customArmor = new CustomArmor { materials = new MechaMaterial[r.ReadInt32()] };
        for (int i = 0; i < customArmor.materials.Length; i++)
        {
            if (!r.ReadBoolean()) continue;
            var e = new MechaMaterial { protoId = r.ReadInt32(), itemId = r.ReadInt32() };
            e.colors = new Color32[r.ReadInt32()];
            for (int k = 0; k < e.colors.Length; k++) e.colors[k] = new Color32(r.ReadByte(), r.ReadByte(), r.ReadByte(), r.ReadByte());
            customArmor.materials[i] = e;
        }
        customArmor.boneArmors = new BoneArmor[r.ReadInt32()];
        for (int i = 0; i < customArmor.boneArmors.Length; i++)
        {
            var x = new BoneArmor { boneId = r.ReadInt32(), hide = r.ReadBoolean() };
            x.voxels = r.ReadBytes(r.ReadInt32());
            x.matIds = new int[r.ReadInt32()];
            for (int k = 0; k < x.matIds.Length; k++) x.matIds[k] = r.ReadInt32();
            customArmor.boneArmors[i] = x;
        }
    }

    // Fichier .mecha : son nom est celui du plan.
    public bool SaveToFile(string path)
    {
        try
        {
            using (var w = new BinaryWriter(File.Create(path))) { w.Write("MECHA"); Export(w); }
            return true;
        }
        catch (Exception) { return false; }
    }

    public static MechaAppearance LoadFromFile(string path)
    {
        using (var r = new BinaryReader(File.OpenRead(path)))
        {
            if (r.ReadString() != "MECHA") return null;
            var a = new MechaAppearance();
            a.Import(r);
            if (a.overrideName == "") a.displayName = Path.GetFileNameWithoutExtension(path);
            return a;
        }
    }
}
