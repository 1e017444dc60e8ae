// Stand-in-only: the world half's hooks into the game stand-in's scene building (the island, its readiness, the spawn point).
using UnityEngine;

public static partial class GameStandIn
{
    static partial void BuildWorldScene()
    {
        WorldStandIn.CreateWorld();
    }

    static partial void CheckWorldReady(ref bool ready)
    {
        if (!WorldStandIn.IsGenerated)
        {
            ready = false;
        }
    }

    static partial void FindWorldSpawn(ref Vector3 spawn)
    {
        spawn = WorldStandIn.SpawnPoint();
    }
}
