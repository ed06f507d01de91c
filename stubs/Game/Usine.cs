// Stand-in for the game's factories (the host program): one PlanetFactory per built planet, with its pools
// (entities, ghosts, veins, ruins) and systems (machines, power, logistics, storage, defense), and the building
// calls: a ghost added, finished into a building with its parts, removed, dismantled.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

// Tableau à curseur : la case 0 ne sert pas, une case libre a un id différent de son index.
public partial class DataPool<T> where T : struct
{
    public T[] buffer = new T[8];
    public int cursor = 1;
    public int count;
    public int Ajouter(Func<int, T> creer)
    {
        if (cursor >= buffer.Length) Array.Resize(ref buffer, buffer.Length * 2);
        buffer[cursor] = creer(cursor);
        count++;
        return cursor++;
    }
}

public partial class ObjectPool<T> where T : class
{
    public T[] buffer = new T[8];
    public int cursor = 1;
    public int count;
    public int Ajouter(Func<int, T> creer)
    {
        if (cursor >= buffer.Length) Array.Resize(ref buffer, buffer.Length * 2);
        buffer[cursor] = creer(cursor);
        count++;
        return cursor++;
    }
}

internal static class Pools
{
    // Une case de plus au bout d'un pool à curseur ; rend son index.
    internal static int Place<T>(ref T[] pool, ref int cursor)
    {
        // In this stub, Place and the Ajouter methods of DataPool and ObjectPool only ever take
        // the slot at the cursor and double the array when it is full, so an id that has been
        // cleared is never handed out again. The game's pools keep the freed ids for recycling and
        // reuse them.
        if (cursor >= pool.Length) Array.Resize(ref pool, Math.Max(8, pool.Length * 2));
        return cursor++;
    }
}

public partial class PlanetFactory
{
    public PlanetData planet;
    public int planetId;
    public int index;
    public GameData gameData;
    public EntityData[] entityPool = new EntityData[8];
    public int entityCursor = 1;
    public PrebuildData[] prebuildPool = new PrebuildData[8];
    public int prebuildCursor = 1;
    public VeinData[] veinPool = new VeinData[8];
    public int veinCursor = 1;
    public VeinGroup[] veinGroups = new VeinGroup[0];
    public RuinData[] ruinPool = new RuinData[8];
    public int ruinCursor = 1;
    public EnemyData[] enemyPool = new EnemyData[8];
    public int enemyCursor = 1;
    public CraftData[] craftPool = new CraftData[8];
    public int craftCursor = 1;
    public FactorySystem factorySystem = new FactorySystem();
    public PowerSystem powerSystem = new PowerSystem();
    public PlanetTransport transport = new PlanetTransport();
    public FactoryStorage factoryStorage = new FactoryStorage();
    public DefenseSystem defenseSystem = new DefenseSystem();
    public EnemyDFGroundSystem enemySystem;
    public CombatGroundSystem combatGroundSystem = new CombatGroundSystem();
    public readonly Dictionary<int, string> extraInfos = new Dictionary<int, string>();
    public readonly Dictionary<long, int[]> liens = new Dictionary<long, int[]>();   // (objet, fente) -> autre objet, sa fente, sortie

    public PlanetFactory() { enemySystem = new EnemyDFGroundSystem { factory = this }; }

    public int entityCount
    {
        // This stub counts live entities by scanning every slot below the cursor on each read,
        // where an entity is live when its id equals its index. The game keeps this count as a
        // stored field instead.
        get { int n = 0; for (int i = 1; i < entityCursor; i++) if (entityPool[i].id == i) n++; return n; }
    }

    public int AddVeinData(VeinData v)
    {
        int id = Pools.Place(ref veinPool, ref veinCursor);
        v.id = id;
        veinPool[id] = v;
        return id;
    }

    public int AddRuinData(RuinData r)
    {
        int id = Pools.Place(ref ruinPool, ref ruinCursor);
        r.id = id;
        ruinPool[id] = r;
        return id;
    }

    public int AddPrebuildDataWithComponents(PrebuildData d)
    {
        int id = Pools.Place(ref prebuildPool, ref prebuildCursor);
        d.id = id;
        prebuildPool[id] = d;
        return id;
    }

    public void RemovePrebuildWithComponents(int id)
    {
        if (id > 0 && id < prebuildCursor) prebuildPool[id] = default(PrebuildData);
    }

    public void WriteExtraInfoOnEntity(int entityId, string info) { extraInfos[entityId] = info; }

    // Lien entre deux objets (id négatif : fantôme), dans les deux sens.
    public void WriteObjectConn(int objId, int slot, bool isOutput, int otherObjId, int otherSlot)
    {
        liens[(long)objId * 16 + slot] = new[] { otherObjId, otherSlot, isOutput ? 1 : 0 };
        liens[(long)otherObjId * 16 + otherSlot] = new[] { objId, slot, isOutput ? 0 : 1 };
    }

    // Le fantôme devient un bâtiment : l'entité, puis les parties que sa description demande.
    public void BuildFinally(Player player, int prebuildId, bool autoRefresh = true, bool flag = true)
    {
        if (prebuildId <= 0 || prebuildId >= prebuildCursor || prebuildPool[prebuildId].id != prebuildId) return;
        PrebuildData p = prebuildPool[prebuildId];
        ItemProto it = LDB.items.Select(p.protoId);
        PrefabDesc d = it?.prefabDesc ?? new PrefabDesc();
        int id = Pools.Place(ref entityPool, ref entityCursor);
        var e = new EntityData { id = id, protoId = p.protoId, modelIndex = p.modelIndex, pos = p.pos, rot = p.rot };
        if (d.isStation || d.isVeinCollector)
            e.stationId = transport.Ajouter(id, d);
        if (d.isStorage)
            e.storageId = factoryStorage.AjouterBoite(id, d.storageCol * d.storageRow);
        if (d.isTank)
            e.tankId = factoryStorage.AjouterReservoir(id, d.fluidStorageCount);
        if (d.veinMiner || d.isVeinCollector)
        {
            int debut = d.isVeinCollector ? 2048 : 0;
            var veines = new List<int>();
            for (int k = debut; p.parameters != null && k < p.paramCount; k++)
                if (p.parameters[k] > 0 && p.parameters[k] < veinCursor) { veines.Add(p.parameters[k]); veinPool[p.parameters[k]].minerCount++; }
            e.minerId = factorySystem.AjouterForeuse(id, veines.ToArray(), d.minerPeriod);
        }
        if (d.isAssembler) e.assemblerId = factorySystem.AjouterMachine(id);
        if (d.isPowerConsumer) e.powerConId = powerSystem.AjouterConsommateur(id, d.workEnergyPerTick);
        if (d.isPowerGen)
            e.powerGenId = powerSystem.AjouterGenerateur(id, d, d.geothermal && p.paramCount > 0 ? p.parameters[0] : 0);
        if (d.isPowerNode) e.powerNodeId = powerSystem.AjouterNoeud(id, d.powerCoverRadius);
        entityPool[id] = e;
        prebuildPool[prebuildId] = default(PrebuildData);
        foreach (long cle in new List<long>(liens.Keys))
            if (cle / 16 == -prebuildId) { int[] l = liens[cle]; liens.Remove(cle); WriteObjectConn(id, (int)(cle % 16 + 16) % 16, l[2] == 1, l[0], l[1]); }
    }

    // Le bâtiment et ses parties retirés ; rend l'objet et ce qu'il contenait, par le joueur.
    public void RemoveEntityWithComponents(int id)
    {
        if (id <= 0 || id >= entityCursor || entityPool[id].id != id) return;
        EntityData e = entityPool[id];
        if (e.stationId > 0) transport.stationPool[e.stationId] = null;
        if (e.storageId > 0) factoryStorage.storagePool[e.storageId] = null;
        if (e.tankId > 0) factoryStorage.tankPool[e.tankId] = default(TankComponent);
        if (e.minerId > 0)
        {
            MinerComponent m = factorySystem.minerPool[e.minerId];
            for (int k = 0; m.veins != null && k < m.veins.Length; k++) veinPool[m.veins[k]].minerCount--;
            factorySystem.minerPool[e.minerId] = default(MinerComponent);
        }
        if (e.assemblerId > 0) factorySystem.assemblerPool[e.assemblerId] = default(AssemblerComponent);
        if (e.powerConId > 0) powerSystem.consumerPool[e.powerConId] = default(PowerConsumerComponent);
        if (e.powerGenId > 0) powerSystem.genPool[e.powerGenId] = default(PowerGeneratorComponent);
        entityPool[id] = default(EntityData);
    }
}

public partial struct EntityData
{
    public int id;
    public short protoId, modelIndex;
    public Vector3 pos;
    public Quaternion rot;
    public int stationId, storageId, tankId, minerId, assemblerId, labId, powerConId, powerGenId, powerNodeId, powerAccId, powerExcId;
    public int turretId, fieldGenId, battleBaseId, beaconId, beltId, inserterId, splitterId, monitorId, pilerId, spraycoaterId;
}

public partial struct PrebuildData
{
    public int id;
    public short protoId, modelIndex;
    public Vector3 pos, pos2;
    public Quaternion rot, rot2;
    public int itemRequired, ruinId;
    public int[] parameters;
    public int paramCount;
    public void InitParametersArray(int n) { parameters = new int[n]; }
}

public partial struct VeinData
{
    public int id;
    public EVeinType type;
    public int productId;
    public long amount;
    public int groupIndex;
    public int minerCount;
    public Vector3 pos;
}

public partial struct RuinData
{
    public int id, modelIndex;
    public Vector3 pos;
    public Quaternion rot;
}

public enum EMinerType { None, Water, Vein, Oil }

public partial struct MinerComponent
{
    public int id, entityId, pcId;
    public EMinerType type;
    public int[] veins;
    public int veinCount;
    public int period, speed;
    public float speedDamper;
    public int productCount;

    // Le filon est sous la foreuse posée ainsi : dans son carré au sol, élargi de 3 m.
    public static bool IsTargetVeinInRange(Vector3 vpos, Pose pose, PrefabDesc desc)
    {
        Vector3 l = Quaternion.Inverse(pose.rotation) * (vpos - pose.position);
        float portee = Math.Max(desc.buildCollider.ext.x, desc.buildCollider.ext.z) + 3f;
        return Math.Abs(l.x) <= portee && Math.Abs(l.z) <= portee && Math.Abs(l.y) < 5f;
    }
}

public partial struct AssemblerComponent
{
    public int id, entityId, pcId, recipeId;
}

public partial class FactorySystem
{
    public MinerComponent[] minerPool = new MinerComponent[8];
    public int minerCursor = 1;
    public AssemblerComponent[] assemblerPool = new AssemblerComponent[8];
    public int assemblerCursor = 1;

    internal int AjouterForeuse(int entityId, int[] veines, int periode)
    {
        int id = Pools.Place(ref minerPool, ref minerCursor);
        minerPool[id] = new MinerComponent { id = id, entityId = entityId, type = EMinerType.Vein, veins = veines, veinCount = veines.Length, period = periode, speed = 10000, speedDamper = 1f };
        return id;
    }

    internal int AjouterMachine(int entityId)
    {
        int id = Pools.Place(ref assemblerPool, ref assemblerCursor);
        assemblerPool[id] = new AssemblerComponent { id = id, entityId = entityId };
        return id;
    }
}

public partial struct PowerConsumerComponent
{
    public int id, entityId, networkId;
    public long workEnergyPerTick;
}

public partial struct PowerGeneratorComponent
{
    public int id, entityId, networkId;
    public bool geothermal, photovoltaic, wind, gamma;
    public int baseRuinId;
    public long genEnergyPerTick;
}

public partial struct PowerNodeComponent
{
    public int id, entityId;
    public float coverRadius;
}

public partial class PowerNetwork
{
    public int id;
    public long energyRequired, energyCapacity, energyExchangedOutputTotal;
}

// Courant : consommateurs et générateurs rattachés à des réseaux ; networkServes[n] = part servie du réseau n.
public partial class PowerSystem
{
    public PowerConsumerComponent[] consumerPool = new PowerConsumerComponent[8];
    public int consumerCursor = 1;
    public PowerGeneratorComponent[] genPool = new PowerGeneratorComponent[8];
    public int genCursor = 1;
    public PowerNodeComponent[] nodePool = new PowerNodeComponent[8];
    public int nodeCursor = 1;
    public PowerNetwork[] netPool = new PowerNetwork[8];
    public int netCursor = 1;
    public float[] networkServes = new float[8];

    internal int AjouterConsommateur(int entityId, long conso)
    {
        int id = Pools.Place(ref consumerPool, ref consumerCursor);
        consumerPool[id] = new PowerConsumerComponent { id = id, entityId = entityId, workEnergyPerTick = conso };
        return id;
    }

    internal int AjouterGenerateur(int entityId, PrefabDesc d, int ruine)
    {
        int id = Pools.Place(ref genPool, ref genCursor);
        genPool[id] = new PowerGeneratorComponent { id = id, entityId = entityId, geothermal = d.geothermal, baseRuinId = ruine, genEnergyPerTick = d.genEnergyPerTick };
        return id;
    }

    internal int AjouterNoeud(int entityId, float portee)
    {
        int id = Pools.Place(ref nodePool, ref nodeCursor);
        nodePool[id] = new PowerNodeComponent { id = id, entityId = entityId, coverRadius = portee };
        return id;
    }

    // Un réseau de plus ; ses consommateurs et générateurs y sont rattachés par l'hôte (networkId).
    public PowerNetwork AjouterReseau()
    {
        int id = Pools.Place(ref netPool, ref netCursor);
        if (networkServes.Length < netPool.Length) Array.Resize(ref networkServes, netPool.Length);
        netPool[id] = new PowerNetwork { id = id };
        networkServes[id] = 1f;
        return netPool[id];
    }
}

public enum ELogisticStorage { None, Supply, Demand }

public partial struct StationStore
{
    public int itemId, count, inc, max;
    public ELogisticStorage localLogic, remoteLogic;
}

public enum IODir { None, Input, Output }

public partial struct SlotData
{
    public IODir dir;
    public int beltId, storageIdx;
}

public partial class StationComponent
{
    public int id, entityId;
    public bool isStellar, isVeinCollector, isCollector;
    public StationStore[] storage;
    public SlotData[] slots = new SlotData[12];
    public bool droneAutoReplenish, shipAutoReplenish;
    public int deliveryDrones, deliveryShips;
}

public partial class PlanetTransport
{
    public StationComponent[] stationPool = new StationComponent[8];
    public int stationCursor = 1;

    internal int Ajouter(int entityId, PrefabDesc d)
    {
        int id = Pools.Place(ref stationPool, ref stationCursor);
        stationPool[id] = new StationComponent { id = id, entityId = entityId, isVeinCollector = d.isVeinCollector, isStellar = d.isStellarStation, storage = new StationStore[d.stationMaxItemKinds] };
        return id;
    }

    public void SetStationStorage(int stationId, int storageIdx, int itemId, int itemCountMax, ELogisticStorage localLogic, ELogisticStorage remoteLogic, Player player)
    {
        StationComponent s = stationPool[stationId];
        if (s == null || storageIdx < 0 || storageIdx >= s.storage.Length) return;
        StationStore e = s.storage[storageIdx];
        // Un autre objet : l'ancien stock revient au joueur.
        if (e.itemId != itemId && e.itemId > 0 && e.count > 0 && player != null) player.package.AddItem(e.itemId, e.count, 0, out int _);
        if (e.itemId != itemId) e.count = 0;
        e.itemId = itemId;
        e.max = itemCountMax;
        e.localLogic = localLogic;
        e.remoteLogic = remoteLogic;
        s.storage[storageIdx] = e;
    }
}

public partial class FactoryStorage
{
    public StorageComponent[] storagePool = new StorageComponent[8];
    public int storageCursor = 1;
    public TankComponent[] tankPool = new TankComponent[8];
    public int tankCursor = 1;

    internal int AjouterBoite(int entityId, int taille)
    {
        int id = Pools.Place(ref storagePool, ref storageCursor);
        storagePool[id] = new StorageComponent(taille) { id = id, entityId = entityId };
        return id;
    }

    internal int AjouterReservoir(int entityId, int capacite)
    {
        int id = Pools.Place(ref tankPool, ref tankCursor);
        tankPool[id] = new TankComponent { id = id, entityId = entityId, fluidCapacity = capacite };
        return id;
    }
}

public partial struct TankComponent
{
    public int id, entityId;
    public int fluidId, fluidCount, fluidInc, fluidCapacity;
}

public partial class DefenseSystem
{
    public DataPool<TurretComponent> turrets = new DataPool<TurretComponent>();
    public ObjectPool<BattleBaseComponent> battleBases = new ObjectPool<BattleBaseComponent>();
}

public enum ETurretType { None, Gauss, Laser, Cannon, Plasma, Missile, Disturb }

public partial struct TurretComponent
{
    public int id, entityId;
    public ETurretType type;
    public int itemCount, bulletCount;
}

public partial class BattleBaseComponent
{
    public int id, entityId;
    public ConstructionModuleComponent constructionModule = new ConstructionModuleComponent();
}

public partial class ConstructionModuleComponent
{
    public bool droneConstructEnabled = true;
}
