// Stand-in for the game's enemies and alerts (the host program): dark-fog hives, ground bases, relays and seeds,
// enemy units, the mecha's fleets, the trash on the ground, the player's beacons, the warnings and broadcasts,
// and the cosmic messages.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public partial struct EnemyData
{
    public int id, protoId, astroId, originAstroId;
    public Vector3 pos, vel;
    public bool dynamic, isInvincible;
    public int unitId, dfRelayId, dfTinderId;
    public int dfSCoreId, dfSReplicatorId, dfSTurretId, dfSGammaId, dfSConnectorId, dfSNodeId;
    public int dfGBaseId, dfGReplicatorId, dfGTurretId, dfGShieldId, dfGConnectorId;
}

public partial struct EvolveData
{
    public int level, threat, maxThreat, waves;
}

public partial struct EnemyBuilderComponent
{
    public int id, instId, sp;
    public int matter, maxMatter, energy, maxEnergy;
}

public partial struct DFTinderComponent
{
    public int id, enemyId, targetHiveAstroId, stage, direction;
}

public partial class DFRelayComponent
{
    public int id, enemyId, targetAstroId, stage;
}

// Ruche de la nuée, en orbite d'une étoile ; les ruches d'une étoile se suivent par nextSibling.
public partial class EnemyDFHiveSystem
{
    public StarData starData;
    public EnemyDFHiveSystem nextSibling;
    public int hiveAstroId, hiveOrbitIndex;
    public string displayName = "";
    public bool isAlive = true, realized = true;
    public bool hasAssaultingUnit, hasIncomingAssaultingUnit;
    public EvolveData evolve;
    public int rootEnemyId, totalUnitCount;
    public int relayCount { get { return relays.count; } }
    public int tinderCount { get { return tinders.count; } }
    public float matterProduction, matterConsumption;
    public EnemyBuilderComponent[] pbuilders = new EnemyBuilderComponent[4];
    public DataPool<EnemyBuilderComponent> builders = new DataPool<EnemyBuilderComponent>();
    public DataPool<TurretComponent> turrets = new DataPool<TurretComponent>();
    public ObjectPool<DFRelayComponent> relays = new ObjectPool<DFRelayComponent>();
    public DataPool<DFTinderComponent> tinders = new DataPool<DFTinderComponent>();
}

public partial class DFGBaseComponent
{
    public int id, enemyId, builderId, ruinId, relayId;
    public EvolveData evolve;
    public bool hasAssaultingUnit, hasIncomingAssaultingUnit;
    public int totalUnitCount;
}

// Les bases de la nuée sur une planète ; une base rasée laisse un trou (ruine).
public partial class EnemyDFGroundSystem
{
    public PlanetFactory factory;
    public ObjectPool<DFGBaseComponent> bases = new ObjectPool<DFGBaseComponent>();
    public DataPool<EnemyBuilderComponent> builders = new DataPool<EnemyBuilderComponent>();

    public bool CanEraseBase(DFGBaseComponent b) { return b != null && b.id > 0 && builders.buffer[b.builderId].sp <= 0; }

    // La base part ; son trou aussi si withRuin.
    public void RemoveBase(int id, bool withRuin)
    {
        if (id <= 0 || id >= bases.cursor || bases.buffer[id] == null) return;
        int r = bases.buffer[id].ruinId;
        if (withRuin && factory != null && r > 0 && r < factory.ruinCursor) factory.ruinPool[r] = default(RuinData);
        bases.buffer[id] = null;
        bases.count--;
    }
}

public enum ETargetType { None, Enemy, Craft, Vegetable, Vein, Entity }

public partial struct SkillTarget
{
    public int id, astroId;
    public ETargetType type;
}

public partial struct ModuleFleet
{
    public int fleetId;
    public bool inCommand;
}

public partial class CombatModuleComponent
{
    public int fleetCount { get { return moduleFleets.Length; } }
    public ModuleFleet[] moduleFleets = new ModuleFleet[3];
    public bool autoReplenishFleet = true;
    public bool attackBuilding = true, attackRelay = true;
}

public partial struct FleetComponent
{
    public int id, craftId;
    public SkillTarget target;
    public void GiveAttackTargetOrder(ref SkillTarget t) { target = t; }
}

public partial struct CraftData
{
    public int id, astroId;
    public Vector3 pos;
}

public partial class CombatSpaceSystem
{
    public DataPool<FleetComponent> fleets = new DataPool<FleetComponent>();
}

public partial class CombatGroundSystem
{
    public DataPool<FleetComponent> fleets = new DataPool<FleetComponent>();
}

public partial struct TrashObject
{
    public int item, count, inc;
    public Vector3 pos;
}

public partial struct TrashData
{
    public int nearPlanetId, landPlanetId;
}

// Déchets au sol : une case par tas, avec la planète où il est tombé ; une case libre a item 0.
public partial class TrashContainer
{
    public TrashObject[] trashObjPool = new TrashObject[8];
    public TrashData[] trashDataPool = new TrashData[8];
    public int trashCursor;

    public int Jeter(int item, int count, int inc, Vector3 pos, int planetId)
    {
        int i = 0;
        while (i < trashCursor && trashObjPool[i].item > 0) i++;
        if (i == trashCursor) { Pools.Place(ref trashObjPool, ref trashCursor); Array.Resize(ref trashDataPool, trashObjPool.Length); }
        trashObjPool[i] = new TrashObject { item = item, count = count, inc = inc, pos = pos };
        trashDataPool[i] = new TrashData { nearPlanetId = planetId, landPlanetId = planetId };
        return i;
    }
}

public partial class TrashSystem
{
    public TrashContainer container = new TrashContainer();
    public void RemoveTrash(int index) { container.trashObjPool[index] = default(TrashObject); }
}

public partial class TodoModule
{
    public string content = "";
}

public partial class MarkerComponent
{
    public int id, gid, astroId, entityId;
    public string name = "", word = "";
    public TodoModule todo;
    public bool attractsDFRelay;
}

public partial class GalacticDigitalSystem
{
    public MarkerComponent[] markerPool = new MarkerComponent[8];
    public int markerCursor = 1;

    public MarkerComponent GetMarker(int gid) { return gid > 0 && gid < markerCursor ? markerPool[gid] : null; }

    public MarkerComponent AjouterBalise(int astroId, int entityId, string name)
    {
        int id = Pools.Place(ref markerPool, ref markerCursor);
        markerPool[id] = new MarkerComponent { id = id, gid = id, astroId = astroId, entityId = entityId, name = name };
        return markerPool[id];
    }
}

public partial struct WarningData
{
    public int id, state, signalId, detailId1, astroId;
}

public enum EBroadcastVocal { None, VeinEncountered = 20, VeinRareEncountered = 21 }

public partial class BroadcastData
{
    public bool isNull;
    public int count = 1, astroId, context;
    public EBroadcastVocal vocal;
}

// Alertes (signal, objet) et annonces du jeu ; DrawFocusDetail dessine les alertes allumées.
public partial class WarningSystem
{
    public GameData gameData;
    public WarningData[] warningPool = new WarningData[8];
    public int warningCursor = 1;
    public List<BroadcastData> broadcasts = new List<BroadcastData>();
    public List<int> focusDetail = new List<int>();

    public int AjouterAlerte(int signalId, int detailId1, int astroId)
    {
        int id = Pools.Place(ref warningPool, ref warningCursor);
        warningPool[id] = new WarningData { id = id, state = 1, signalId = signalId, detailId1 = detailId1, astroId = astroId };
        return id;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void DrawFocusDetail()
    {
        focusDetail.Clear();
        for (int i = 1; i < warningCursor; i++)
            if (warningPool[i].id == i && warningPool[i].state > 0) focusDetail.Add(i);
    }
}

public partial class DoodadData
{
    public int protoId, cosmicMsgProtoId;
    public VectorLF3 uPosition;
}

public partial class DoodadManager
{
    public List<DoodadData> messages = new List<DoodadData>();
}
