// Stand-in-only: a player swinging at a tree, rock or ore, and a creature brought in front of the player.
using UnityEngine;

public static partial class GameStandIn
{
    /// <summary>Walks up to the nearest standing resource whose name holds word, faces it and swings (the left button, in the coming frame).</summary>
    public static string HitNearestResource(string word)
    {
        PlayerMovement me = PlayerMovement.Instance;
        if (me == null)
        {
            return "Not in a match.";
        }
        string wanted = (word ?? "").Trim().ToLowerInvariant();
        HitableResource target = Nearest(Object.FindObjectsOfType<HitableResource>(), me.transform.position,
            resource => resource.hp > 0 && ((resource.entityName ?? "") + " " + resource.gameObject.name).ToLowerInvariant().Contains(wanted));
        if (target == null)
        {
            return "No " + word + " around.";
        }
        StandNear(target.transform.position, 2f);
        StandIn.PressMouse(0);
        return "Hitting " + target.entityName + " (" + target.hp + "/" + target.maxHp + ").";
    }

    /// <summary>Host: a creature of a vanilla type (Cow, Goblin ...) spawned on the ground a few steps in front of the local player.</summary>
    public static string SpawnCreature(string typeName)
    {
        PlayerMovement me = PlayerMovement.Instance;
        if (me == null)
        {
            return "Not in a match.";
        }
        Vector3 at = me.transform.position + me.transform.forward * 6f;
        RaycastHit hit;
        if (Physics.Raycast(new Vector3(at.x, 400f, at.z), Vector3.down, out hit, 800f, 1 << 9, QueryTriggerInteraction.Ignore))
        {
            at.y = hit.point.y;
        }
        int id = WorldStandIn.SpawnMob((typeName ?? "").Trim(), at);
        if (id < 0)
        {
            return "Could not spawn " + typeName + ".";
        }
        Mob mob = MobManager.Instance.mobs[id];
        return "Spawned " + typeName + " #" + id + " hp " + mob.hitable.hp + "/" + mob.hitable.maxHp + ".";
    }
}
