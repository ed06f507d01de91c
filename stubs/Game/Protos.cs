// Stand-in for the game's data tables (the host program): items, recipes, veins, research, models and doodads,
// each table a ProtoSet looked up by id; the host fills them when it starts.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using UnityEngine;

public static partial class LDB
{
    public static ProtoSet<ItemProto> items = new ProtoSet<ItemProto>();
    public static ProtoSet<RecipeProto> recipes = new ProtoSet<RecipeProto>();
    public static ProtoSet<VeinProto> veins = new ProtoSet<VeinProto>();
    public static ProtoSet<TechProto> techs = new ProtoSet<TechProto>();
    public static ProtoSet<ModelProto> models = new ProtoSet<ModelProto>();
    public static ProtoSet<DoodadProto> doodads = new ProtoSet<DoodadProto>();
}

public partial class Proto
{
    public int ID;
    public string name = "";
}

public partial class ProtoSet<T> where T : Proto
{
    public T[] dataArray = new T[0];
    private readonly Dictionary<int, T> parId = new Dictionary<int, T>();

    public T Select(int id) { return parId.TryGetValue(id, out T p) ? p : null; }

    // Les fiches de la table, rangées par numéro.
    public void Ajouter(params T[] protos)
    {
        // A later proto with an ID already present replaces the earlier one, and dataArray is
        // rebuilt from the dictionary sorted by ID on every call, so it stays ordered whatever
        // order protos are added in.
        foreach (T p in protos) parId[p.ID] = p;
        dataArray = parId.Values.OrderBy(p => p.ID).ToArray();
    }
}

public partial class ItemProto : Proto
{
    public int index;
    public int GridIndex;
    public int StackSize = 100;
    public long HeatValue;
    public bool CanBuild;
    public bool IsEntity, IsFluid;
    public int ModelIndex;
    public Sprite iconSprite = new Sprite();
    public PrefabDesc prefabDesc;
    public List<RecipeProto> recipes = new List<RecipeProto>();
    public int[] DescFields = { 0, 1 };

    // Lignes de la fiche : 0 = pile, 1 = valeur calorifique (rien si nulle).
    public string GetPropName(int index) { return DescFields[index] == 0 ? "Pile" : "Valeur calorifique"; }
    public string GetPropValue(int index, StringBuilder sb, int incLevel)
    {
        sb.Length = 0;
        // Integer division truncates the heat value, so a HeatValue of 2500 shows as "2 kJ", and a
        // HeatValue of 0 leaves the string empty.
        if (DescFields[index] == 0) sb.Append(StackSize);
        else if (HeatValue > 0) sb.Append(HeatValue / 1000).Append(" kJ");
        return sb.ToString();
    }
}

public enum ERecipeType { None, Smelt, Chemical, Refine, Assemble, Particle, Exchange, PhotonStore, Fractionate, Research = 15 }

public partial class RecipeProto : Proto
{
    public ERecipeType Type;
    public int GridIndex;
    public int TimeSpend = 60;
    public int[] Items = new int[0], ItemCounts = new int[0];
    public int[] Results = new int[0], ResultCounts = new int[0];
    public bool productive = true;
    public bool Handcraft = true;
}

public enum EVeinType { None, Iron, Copper, Silicium, Titanium, Stone, Coal, Oil, Fireice, Diamond, Fractal, Crysrub, Grat, Bamboo, Mag, Max }

public partial class VeinProto : Proto
{
    public int MiningItem;
}

public partial class TechProto : Proto
{
    public int[] Items = new int[0];
    public int[] UnlockFunctions = new int[0];
    public double[] UnlockValues = new double[0];
}

public enum EObjectType { Entity, Prebuild, Vein, Vegetable, Enemy, Craft }

public partial class ModelProto : Proto
{
    public string displayName = "";
    public EObjectType ObjectType;
}

public partial class DoodadProto : Proto { }

public partial struct ColliderData
{
    public Vector3 pos, ext;
}

// Description d'un bâtiment : ce qu'il est (drapeaux), ses mesures et ses vitesses.
public partial class PrefabDesc
{
    public int modelIndex;
    public bool hasBuildCollider;
    public ColliderData buildCollider;
    public ColliderData[] buildColliders;
    public Vector2 blueprintBoxSize;
    public Pose[] portPoses = new Pose[0], slotPoses = new Pose[0];
    public Vector3[] landPoints = new Vector3[0], waterPoints = new Vector3[0];
    public bool allowBuildInWater, multiLevel;
    public Vector3 lapJoint;
    public bool isBelt, isInserter, isAssembler, isLab, isPowerNode, isPowerConsumer, isPowerGen, isStation, isStorage, isTank;
    public bool veinMiner, isVeinCollector, geothermal, isStellarStation;
    public int beltSpeed, inserterSTT, inserterDelay, inserterStackSize;
    public int assemblerSpeed = 10000, labAssembleSpeed = 10000;
    public ERecipeType assemblerRecipeType;
    public float powerConnectDistance, powerCoverRadius;
    public long workEnergyPerTick, idleEnergyPerTick, genEnergyPerTick;
    public int stationMaxItemKinds = 5, stationMaxItemCount = 5000;
    public int storageCol = 10, storageRow = 3;
    public int fluidStorageCount = 10000;
    public int minerPeriod = 600000;
}
