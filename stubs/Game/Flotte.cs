// Stand-in for the game's fleet deployment, mecha combat mode and kill statistics (the host program): a slot of
// the mecha's combat module sends out its fleet (a craft at the player's position plus a fleet in the ground or space
// combat system) or takes it back in; the kill counts per model are the game's to raise.
using System;
using UnityEngine;

public partial class CombatModuleComponent
{
    // Module au sol ou dans l'espace : celui du sol est groundCombatModule du mécha.
    public void DeployFleet(Player player, int index)
    {
        if (index < 0 || index >= moduleFleets.Length || moduleFleets[index].fleetId > 0) return;
        bool sol = this == player.mecha.groundCombatModule;
        if (sol && player.factory == null) return;
        SpaceSector sp = GameMain.data.spaceSector;
        int craft = sol ? Pools.Place(ref player.factory.craftPool, ref player.factory.craftCursor) : Pools.Place(ref sp.craftPool, ref sp.craftCursor);
        if (sol) player.factory.craftPool[craft] = new CraftData { id = craft, pos = player.position };
        else sp.craftPool[craft] = new CraftData { id = craft, pos = (Vector3)player.uPosition };
        DataPool<FleetComponent> fleets = sol ? player.factory.combatGroundSystem.fleets : sp.combatSpaceSystem.fleets;
        moduleFleets[index].fleetId = fleets.Ajouter(i => new FleetComponent { id = i, craftId = craft });
        moduleFleets[index].inCommand = true;
    }

    public void RetractFleet(Player player, int index)
    {
        int f = index >= 0 && index < moduleFleets.Length ? moduleFleets[index].fleetId : 0;
        if (f <= 0) return;
        bool sol = this == player.mecha.groundCombatModule;
        SpaceSector sp = GameMain.data.spaceSector;
        DataPool<FleetComponent> fleets = sol && player.factory != null ? player.factory.combatGroundSystem.fleets : sp.combatSpaceSystem.fleets;
        int craft = fleets.buffer[f].craftId;
        if (sol && player.factory != null) player.factory.craftPool[craft] = default(CraftData);
        else if (!sol) sp.craftPool[craft] = default(CraftData);
        fleets.buffer[f] = default(FleetComponent);
        fleets.count--;
        moduleFleets[index].fleetId = 0;
        moduleFleets[index].inCommand = false;
    }
}

public partial class Mecha
{
    public bool combatMode;
}

// Destructions par modèle (ennemis, vaisseaux et bâtiments), indexées par numéro de modèle.
public partial class KillStatistics
{
    public long[] modelKills = new long[0];
}

public partial class GameStatData
{
    public KillStatistics kill = new KillStatistics();
}
