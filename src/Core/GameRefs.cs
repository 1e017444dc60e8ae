/*
 * Shared scene helpers: layer numbers and masks, a Harmony field accessor that logs instead of
 * throwing, ground and water queries, lookups over GameManager.players that skip null and dead
 * entries, and a sphere query for living mobs. GroundAt is the base for OnGround and
 * TryFindSpawnPoint. RandomLivingPlayer picks an index from LivingPlayers' count and relies on its
 * own loop using the same filter. CollectMobs reuses one static collider buffer on every call.
 */
using HarmonyLib;
using System;
using System.Collections.Generic;
using UnityEngine;

namespace MuckAscendant.Core
{
    public static class GameRefs
    {
        // Layer masks and world constants, named once.
        public static readonly int GroundMask = 1 << 9;
        public static readonly int ObjectLayer = 10;
        public static readonly int EnemyLayer = 13;
        /// <summary>
        /// Worked value: 1 &lt;&lt; 13 = 8192.
        /// </summary>
        public static readonly int EnemyMask = 1 << EnemyLayer;
        /// <summary>
        /// Layer 9 is the same layer as GroundMask, so this is 512 | 1024 = 1536: ground plus
        /// objects.
        /// </summary>
        public static readonly int SolidMask = (1 << 9) | (1 << ObjectLayer);

        private const float FallbackWaterLevel = 9.3f;       // world.water when unavailable
        /// <summary>
        /// Rays start at this height and travel 800 units, so they reach down to y = -400; ground
        /// above 400 is not detected.
        /// </summary>
        private const float TerrainCeiling = 400f;

        /// <summary>
        /// Returns null when the field does not exist, so callers must check for null before
        /// invoking the accessor.
        /// </summary>
        public static AccessTools.FieldRef<T, F> Field<T, F>(string name)
        {
            try { return AccessTools.FieldRefAccess<T, F>(name); }
            catch (Exception e)
            {
                Log.Error($"Field {typeof(T).Name}.{name} not found: {e.Message}");
                return null;
            }
        }

        /// <summary>
        /// This is resolved when GameRefs is first initialised. If readPos is missing, the error is
        /// logged once and the field stays null.
        /// </summary>
        public static readonly AccessTools.FieldRef<Packet, int> PacketReadPos = Field<Packet, int>("readPos");

        public static float WaterLevel
        {
            get
            {
                World world = World.Instance;
                // Falls back to 9.3 whenever there is no World instance or it has no water
                // transform.
                return world != null && world.water != null ? world.water.position.y : FallbackWaterLevel;
            }
        }

        // Casts straight down from above the terrain and reports the ground
        // point and normal below the position.
        public static bool GroundAt(Vector3 position, out Vector3 point, out Vector3 normal)
        {
            RaycastHit hit;
            Vector3 start = new Vector3(position.x, TerrainCeiling, position.z);
            // Trigger colliders are ignored, so only solid ground on layer 9 counts. On a miss,
            // point is the input position and normal is straight up.
            if (Physics.Raycast(start, Vector3.down, out hit, 800f, GroundMask,
                                QueryTriggerInteraction.Ignore))
            {
                point = hit.point;
                normal = hit.normal;
                return true;
            }
            point = position;
            normal = Vector3.up;
            return false;
        }

        public static Vector3 OnGround(Vector3 position)
        {
            Vector3 point, normal;
            return GroundAt(position, out point, out normal) ? point : position;
        }

        // Picks a random dry, fairly flat spot on the ground within the given
        // distance range around the center.
        public static bool TryFindSpawnPoint(Vector3 center, float minDistance, float maxDistance, out Vector3 point)
        {
            // Makes up to 24 random tries. A candidate is accepted only when its ground point is
            // at least 0.5 above the water (above 9.8 with the 9.3 fallback) and its normal.y
            // exceeds 0.75, which means a slope under about 41 degrees. After 24 failures it
            // returns false with the center.
            for (int i = 0; i < 24; i++)
            {
                float angle = UnityEngine.Random.Range(0f, Mathf.PI * 2f);
                float distance = UnityEngine.Random.Range(minDistance, maxDistance);
                Vector3 candidate = center + new Vector3(Mathf.Cos(angle) * distance, 0f, Mathf.Sin(angle) * distance);
                Vector3 normal;
                if (GroundAt(candidate, out point, out normal)
                    && point.y > WaterLevel + 0.5f && normal.y > 0.75f)
                    return true;
            }
            point = center;
            return false;
        }

        // Where to look for a target's body rather than at its feet.
        public static Vector3 BodyCenter(Component mob)
        {
            // Only active children are searched. With no collider, or a disabled one, the fallback
            // is 1.5 units above the transform.
            Collider body = mob.GetComponentInChildren<Collider>();
            return body != null && body.enabled ? body.bounds.center
                                                : mob.transform.position + Vector3.up * 1.5f;
        }

        // Picks a random living player, or null when nobody is alive.
        public static PlayerManager RandomLivingPlayer()
        {
            int living = LivingPlayers();
            if (living == 0 || GameManager.players == null) return null;
            // The counter is decremented only on living players. For example, with three living
            // players and pick = 1, the first living player is skipped and the second is returned.
            int pick = UnityEngine.Random.Range(0, living);
            foreach (PlayerManager player in GameManager.players.Values)
            {
                if (player == null || player.dead) continue;
                if (pick-- == 0) return player;
            }
            return null;
        }

        public static PlayerManager ClosestLivingPlayer(Vector3 position, out float distance)
        {
            PlayerManager closest = null;
            float best = float.MaxValue;
            distance = float.MaxValue;
            if (GameManager.players == null) return null;
            foreach (PlayerManager player in GameManager.players.Values)
            {
                if (player == null || player.dead) continue;
                float sqr = (player.transform.position - position).sqrMagnitude;
                // Squared distances avoid a square root per player; only the winner's distance is
                // rooted. On a tie, the earlier player is kept.
                if (sqr >= best) continue;
                best = sqr;
                closest = player;
            }
            distance = closest != null ? Mathf.Sqrt(best) : float.MaxValue;
            return closest;
        }

        public static int LivingPlayers()
        {
            int count = 0;
            if (GameManager.players == null) return 0;
            foreach (PlayerManager player in GameManager.players.Values)
                if (player != null && !player.dead) count++;
            return count;
        }

        /// <summary>
        /// OverlapSphereNonAlloc reports at most as many colliders as the buffer holds, so hits
        /// beyond 256 in one query are not seen.
        /// </summary>
        static readonly Collider[] overlapBuffer = new Collider[256];

        // Fills one caller-owned list with the living mobs inside the sphere.
        public static void CollectMobs(Vector3 center, float radius, List<HitableMob> result)
        {
            // The caller's list is cleared first, so it ends up holding only this call's mobs.
            result.Clear();
            int hits = Physics.OverlapSphereNonAlloc(center, radius, overlapBuffer,
                                                     EnemyMask, QueryTriggerInteraction.Ignore);
            for (int i = 0; i < hits; i++)
            {
                Collider collider = overlapBuffer[i];
                overlapBuffer[i] = null; // never keep a buffer slot holding the last caller's object
                if (collider == null) continue;
                // Colliders can sit on child parts, so the mob is looked up on the root. The
                // Contains check lists a mob with several colliders once, and hp > 0 drops dead
                // mobs.
                Transform root = collider.transform.root;
                HitableMob mob = root.GetComponent<HitableMob>();
                if (mob != null && mob.hp > 0 && !result.Contains(mob)) result.Add(mob);
            }
        }
    }
}
