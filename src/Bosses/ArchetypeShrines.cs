/*
 * Places, sends, builds and saves one shrine per mini-boss archetype. On the host, PlaceAll picks
 * spots with FindSpot and records them in placed. Broadcast then stores each shrine as a
 * PendingBuild in sent and sends a ShrineSpawn packet, and the receive handler turns that packet
 * into a Build call. Build waits in pending while no ResourceManager exists, and Session.Starting
 * replays that list; otherwise it copies a template from FindTemplate, replaces its ShrineBoss
 * with an ArchetypeShrine and registers it under its id. CaptureSave and Resync both walk sent and
 * skip shrines that are missing or started; Init hooks all of these events.
 */
using System;
using System.Collections.Generic;
using MuckAscendant.Core;
using MuckAscendant.Items;
using MuckAscendant.Systems;
using MuckAscendant.Systems.Save;
using UnityEngine;

namespace MuckAscendant.Bosses
{
    /// <summary>
    /// Each mini-boss archetype gets its own shrine. The shrine is a copy of one
    /// of the game's boss shrines, with its ShrineBoss component swapped for an
    /// ArchetypeShrine. It is tinted in the archetype's colour, given a glow and
    /// a beacon, and synced to the peers and the save.
    /// </summary>
    public static class ArchetypeShrines
    {
        /// <summary>
        /// Shrine ids are FirstId plus the archetype's enum value, so kind 3 gets 1500003; the
        /// receive handler reads ids only within FirstId to FirstId + 99.
        /// </summary>
        private const int FirstId = 1500000;
        /// <summary>
        /// Radius of the disc around the world origin, on the x/z plane, that FindSpot samples.
        /// </summary>
        private const float SearchRadius = 1250f;
        private const float Spacing = 100f;          // wanted distance between shrines, relaxed when no spot is found
        /// <summary>
        /// Random samples tried in each spacing pass of FindSpot.
        /// </summary>
        private const int Candidates = 160;
        private const float MinFlatness = 0.866f;    // cos of ~30 degrees
        // Scale of the copy relative to the shrine it was copied from.
        private const float ShrineScale = 1.4f;
        // How far below the ground the copy's lowest point is settled.
        private const float SinkDepth = 0.15f;

        /// <summary>
        /// Positions of shrines placed or restored this session, used by FindSpot to keep its
        /// distance; cleared when a session starts.
        /// </summary>
        private static readonly List<Vector3> placed = new List<Vector3>();
        /// <summary>
        /// Builds received while no ResourceManager existed, held until Session.Starting replays
        /// them, at most one per id.
        /// </summary>
        private static readonly List<PendingBuild> pending = new List<PendingBuild>();
        /// <summary>
        /// Shrines broadcast from this side, one entry per id; CaptureSave and Resync read only
        /// this list.
        /// </summary>
        private static readonly List<PendingBuild> sent = new List<PendingBuild>();

        /// <summary>
        /// The data of one ShrineSpawn packet, also used to keep deferred builds and sent shrines.
        /// </summary>
        private sealed class PendingBuild
        {
            public int Id;
            public ArchetypeKind Kind;
            public Vector3 Position;
            public float Yaw;
        }

        // === Network ================================================
        public static void Init()
        {
            // Shrines that arrived before the session was ready are built once it starts.
            Session.Starting += () =>
            {
                // placed and sent are cleared before the deferred builds run, and Build adds to
                // neither list.
                placed.Clear();
                sent.Clear();
                if (pending.Count == 0)
                {
                    return;
                }
                // A copy is iterated because Build can add to pending again if ResourceManager is
                // still missing, which would change the list during the loop.
                var pendingToBuild = new List<PendingBuild>(pending);
                pending.Clear();
                foreach (var shrine in pendingToBuild)
                {
                    Build(shrine.Id, shrine.Kind, shrine.Position, shrine.Yaw);
                }
            };

            Session.Ended += () =>
            {
                pending.Clear();
                sent.Clear();
            };

            // Reads the fields in the order Write writes them: id, kind, position, yaw, with range
            // limits on the id and the yaw.
            ModNet.OnClient(NetOp.ShrineSpawn, (sender, packet) =>
            {
                int id = NetRead.Int(packet, FirstId, FirstId + 99, "shrine");
                ArchetypeKind kind = NetRead.Enum<ArchetypeKind>(packet, "archetype");
                Vector3 position = NetRead.Position(packet, "position");
                float yaw = NetRead.Float(packet, -3600f, 3600f, "rotation");
                Build(id, kind, position, yaw);
            });

            // PeerReady supplies the client id and its protocol, matching Resync's parameters.
            ModNet.PeerReady += Resync;
            // A restored player is sent the shrines again.
            SaveHooks.PlayerRestored += client => Resync(client, ModNet.PeerProtocol(client));

            // CaptureSave and RestoreSave are stored and loaded under this key.
            SaveHooks.Register("archetypeShrines", CaptureSave, RestoreSave);
        }

        // Only shrines that have not been started are saved, so an unopened
        // shrine reappears when the run is resumed.
        private static JsonObject CaptureSave()
        {
            var list = new JsonArray();
            // Without a ResourceManager no shrine can be checked, so an empty list is saved.
            if (ResourceManager.Instance != null)
            {
                foreach (var shrine in sent)
                {
                    GameObject root;
                    // A shrine whose id is no longer in the resource list, or whose object is
                    // gone, is not saved.
                    if (!ResourceManager.Instance.list.TryGetValue(shrine.Id, out root) || root == null)
                    {
                        continue;
                    }
                    var shrineComponent = root.GetComponentInChildren<ArchetypeShrine>();
                    if (shrineComponent == null || shrineComponent.IsStarted())
                    {
                        continue;
                    }
                    // Saved by kind name, with kindId as a fallback.
                    list.Add(new JsonObject()
                        .Set("kind", shrine.Kind.ToString())
                        .Set("kindId", (int)shrine.Kind)
                        .Set("pos", SaveKeys.Vector(shrine.Position))
                        .Set("yaw", SaveKeys.Round(shrine.Yaw)));
                }
            }

            return new JsonObject().Set("shrines", list);
        }

        private static void RestoreSave(JsonObject data)
        {
            JsonArray list = data.Arr("shrines");
            if (list == null)
            {
                return;
            }

            foreach (var node in list.Items)
            {
                var shrine = node as JsonObject;
                Vector3 position;
                if (shrine == null || !SaveKeys.ReadVector(shrine.Arr("pos"), out position))
                {
                    continue;
                }
                ArchetypeDef def = null;
                try
                {
                    // Enum.Parse throws ArgumentException for an empty or unknown name; catching
                    // it lets the kindId fallback run.
                    def = Archetypes.Get((ArchetypeKind)Enum.Parse(typeof(ArchetypeKind), shrine.Str("kind", ""), false));
                }
                catch (ArgumentException)
                {
                }
                // IsDefined keeps an unknown number, including the default -1, from being cast to
                // a kind.
                if (def == null && Enum.IsDefined(typeof(ArchetypeKind), shrine.Int("kindId", -1)))
                {
                    def = Archetypes.Get((ArchetypeKind)shrine.Int("kindId", -1));
                }
                if (def == null || !def.IsMiniBoss)
                {
                    continue;
                }
                // Added to placed so a later PlaceAll keeps its distance; the id is derived from
                // the kind again in Broadcast.
                placed.Add(position);
                Broadcast(def, position, shrine.Float("yaw", 0f));
            }
        }

        private static void Resync(int client, int protocol)
        {
            // Nothing is sent without a local client or ResourceManager, or to this client itself.
            if (LocalClient.instance == null || client == LocalClient.instance.myId || ResourceManager.Instance == null)
            {
                return;
            }
            // Every shrine that still stands and has not been started is sent
            // to the joining client; started ones are skipped.
            foreach (var shrine in sent)
            {
                GameObject root;
                if (!ResourceManager.Instance.list.TryGetValue(shrine.Id, out root) || root == null)
                {
                    continue;
                }
                var component = root.GetComponentInChildren<ArchetypeShrine>();
                if (component != null && !component.IsStarted())
                {
                    Send(client, shrine);
                }
            }
        }

        /// <summary>
        /// The write order must match the read order in the ShrineSpawn handler in Init.
        /// </summary>
        private static void Write(Packet packet, PendingBuild shrine)
        {
            packet.Write(shrine.Id);
            packet.Write((int)shrine.Kind);
            packet.Write(shrine.Position);
            packet.Write(shrine.Yaw);
        }

        private static void Send(int client, PendingBuild shrine)
        {
            ModNet.SendTo(client, NetOp.ShrineSpawn, p => Write(p, shrine));
        }

        // === Placement ==============================================
        /// <summary>
        /// Places a shrine for every mini-boss archetype on suitable land and
        /// broadcasts each one to the peers. Returns the number of placed shrines.
        /// </summary>
        public static int PlaceAll()
        {
            // The returned count is placed.Count, so positions already in placed, such as restored
            // ones, are counted too.
            foreach (var def in Archetypes.All)
            {
                if (!def.IsMiniBoss)
                {
                    continue;
                }
                Vector3 spot;
                if (!FindSpot(out spot))
                {
                    Log.Warn("No suitable land found for the " + def.Name + " shrine.");
                    continue;
                }
                placed.Add(spot);
                // Each shrine gets a random yaw between 0 and 360 degrees.
                Broadcast(def, spot, UnityEngine.Random.Range(0f, 360f));
            }
            return placed.Count;
        }

        private static void Broadcast(ArchetypeDef def, Vector3 position, float yaw)
        {
            // The id comes from the kind alone, so broadcasting the same archetype again reuses
            // its id.
            var shrine = new PendingBuild
            {
                Id = FirstId + (int)def.Kind,
                Kind = def.Kind,
                Position = position,
                Yaw = yaw,
            };
            // A re-placed shrine replaces its earlier entry.
            sent.RemoveAll(s => s.Id == shrine.Id);

            sent.Add(shrine);
            ModNet.Broadcast(NetOp.ShrineSpawn, p => Write(p, shrine));
        }

        /// <summary>Where a summoned mini-boss steps out: dry land in front of this shrine.</summary>
        public static Vector3 SummonPoint(Transform shrine)
        {
            // Tries a spawn point 5 to 9 units from the shrine; failing that, the ground 6 units
            // ahead, else the ground under the shrine. Each result is raised 0.2.
            var position = shrine.position;
            Vector3 spot;
            if (GameRefs.TryFindSpawnPoint(position, 5f, 9f, out spot))
            {
                return spot + Vector3.up * 0.2f;
            }
            return ((GameRefs.GroundAt(position + shrine.forward * 6f, out spot, out _)
                ? spot
                : GameRefs.OnGround(position)) + Vector3.up * 0.2f);
        }

        /// <summary>
        /// Each pass lowers the wanted spacing by a factor of 0.6: 100, 60, 36, 21.6, 12.96. The
        /// next value, 7.776, is below 10, so there are five passes before it gives up.
        /// </summary>
        private static bool FindSpot(out Vector3 best)
        {
            best = Vector3.zero;
            for (float want = Spacing; want > 10f; want *= 0.6f)
            {
                // -1 marks that no candidate has been accepted in this pass yet.
                float bestMargin = -1f;
                for (int i = 0; i < Candidates; i++)
                {
                    var ring = UnityEngine.Random.insideUnitCircle * SearchRadius;
                    Vector3 candidate, normal;
                    if (!GameRefs.GroundAt(new Vector3(ring.x, 0f, ring.y), out candidate, out normal))
                    {
                        continue;
                    }
                    // Rejects land less than 1.5 above the water and slopes whose normal has a y
                    // below MinFlatness.
                    if (candidate.y < GameRefs.WaterLevel + 1.5f || normal.y < MinFlatness)
                    {
                        continue;
                    }
                    // Rejects spots where a sphere of radius 2.5, centred 2 units up, touches the
                    // object layer, ignoring triggers.
                    if (Physics.CheckSphere(candidate + Vector3.up * 2f, 2.5f, 1 << GameRefs.ObjectLayer, QueryTriggerInteraction.Ignore))
                    {
                        continue;
                    }
                    // margin ends as the distance to the nearest placed shrine, or stays 10000
                    // when none is placed.
                    float margin = 10000f;
                    foreach (var other in placed)
                    {
                        margin = Mathf.Min(margin, Vector3.Distance(other, candidate));
                    }
                    // Keeps only candidates at least want away, and among them the one farthest
                    // from its nearest neighbour.
                    if (margin < want || margin <= bestMargin)
                    {
                        continue;
                    }
                    bestMargin = margin;
                    best = candidate;
                    // With nothing placed yet, the first valid candidate is returned at once.
                    if (placed.Count == 0)
                    {
                        return true;
                    }
                }
                // Any accepted candidate ends the search; otherwise the next pass asks for less
                // spacing.
                if (bestMargin >= 0f)
                {
                    return true;
                }
            }
            return false;
        }

        // === Construction ===========================================
        private static void Build(int id, ArchetypeKind kind, Vector3 position, float yaw)
        {
            // An archetype this side does not know, or one that is not a mini-boss, is logged and
            // skipped.
            var def = Archetypes.Get(kind);
            if (def == null || !def.IsMiniBoss)
            {
                Log.Warn("Unknown shrine archetype " + (int)kind + " (different mod version in the lobby?)");
                return;
            }

            // Deferred; removing any entry with the same id first means the latest message for an
            // id wins.
            if (ResourceManager.Instance == null)
            {
                pending.RemoveAll(p => p.Id == id);
                pending.Add(new PendingBuild { Id = id, Kind = kind, Position = position, Yaw = yaw });
                return;
            }

            // An id already registered means the shrine exists, so repeated packets build nothing.
            if (ResourceManager.Instance.list.ContainsKey(id))
            {
                Log.Debug(def.Name + " shrine already exists, duplicate message ignored.");
                return;
            }

            var template = FindTemplate(def);
            if (template == null)
            {
                Log.Error("The shrine for " + def.Name + " could not be built (no boss shrine to copy).");
                return;
            }

            // A copy of the template's whole shrine, from its root.
            var shrine = template.transform.root.gameObject;
            // The yaw is applied around Y on top of the template root's own rotation.
            var instance = UnityEngine.Object.Instantiate(shrine, position,
                Quaternion.Euler(0f, yaw, 0f) * shrine.transform.rotation);
            instance.name = def.Name + " Shrine";
            // The copy is 1.4 times the template's scale.
            instance.transform.localScale = shrine.transform.localScale * ShrineScale;
            // The copy is made active whatever the template's own active state is.
            instance.SetActive(true);

            // includeInactive is true so a ShrineBoss on an inactive child is found as well.
            var component = instance.GetComponentInChildren<ShrineBoss>(true);
            if (component == null)
            {
                UnityEngine.Object.Destroy(instance);
                Log.Error("The shrine copy for " + def.Name + " has no ShrineBoss component.");
                return;
            }
            var shrineComponent = component.gameObject.AddComponent<ArchetypeShrine>();
            shrineComponent.Def = def;
            // The destroy effect is taken from the ShrineBoss before that component is removed.
            shrineComponent.DestroyFx = component.destroyShrineFx;
            // DestroyImmediate removes the ShrineBoss at once, not at frame end, so from here on
            // the copy carries only the ArchetypeShrine.
            UnityEngine.Object.DestroyImmediate(component);
            shrineComponent.SetId(id);
            // Settling runs after the scale change, so the bounds measured are the scaled ones.
            SettleOnGround(instance, position);

            // Registering the id lets Build ignore later duplicates and lets CaptureSave and
            // Resync find the shrine.
            ResourceManager.Instance.AddObject(id, instance);

            Vfx.Tint(instance, def.Tint, 0.7f, 0.5f);
            Vfx.AddGlow(instance.transform, Vector3.up * 3f, def.Tint, 14f, ShrineScale);
            shrineComponent.Beacon = Vfx.Beacon(position, def.Tint, 220f, 1.6f, 0.35f);

            Log.Debug(def.Name + " shrine at " + instance.transform.position);
        }

        /// <summary>
        /// Moves the copy so its lowest collider (or, without colliders, its
        /// lowest renderer) sits SinkDepth below the ground. Tiny and
        /// implausibly large moves are skipped.
        /// </summary>
        private static void SettleOnGround(GameObject root, Vector3 ground)
        {
            bool found = false;
            float bottom = 0f;
            foreach (var collider in root.GetComponentsInChildren<Collider>())
            {
                if (collider == null || !collider.enabled || collider.isTrigger)
                {
                    continue;
                }
                bottom = found ? Mathf.Min(bottom, collider.bounds.min.y) : collider.bounds.min.y;
                found = true;
            }
            if (!found)
            {
                foreach (var renderer in root.GetComponentsInChildren<Renderer>())
                {
                    // Particle renderers are skipped because they do not mark the solid bottom.
                    if (renderer == null || renderer is ParticleSystemRenderer)
                    {
                        continue;
                    }
                    bottom = found ? Mathf.Min(bottom, renderer.bounds.min.y) : renderer.bounds.min.y;
                    found = true;
                }
            }
            if (!found)
            {
                return;
            }

            // With the ground at 10 and the lowest point at 9.5, lift is 10 - 0.15 - 9.5 = 0.35,
            // so the copy moves up 0.35; a lift of -20 exceeds 15 and is skipped.
            float lift = (ground.y - SinkDepth) - bottom;
            if (Mathf.Abs(lift) > 0.01f && Mathf.Abs(lift) < 15f)
            {
                root.transform.position += Vector3.up * lift;
            }
        }

        /// <summary>
        /// Picks the shrine to copy: an asset shrine whose boss matches the
        /// archetype's mob, else any asset shrine (both first by root name, so
        /// the choice is stable), else an unstarted shrine in the scene.
        /// Copies already made for an archetype are skipped.
        /// </summary>
        private static ShrineBoss FindTemplate(ArchetypeDef def)
        {
            ShrineBoss named = null;
            ShrineBoss fallback = null;
            ShrineBoss spawned = null; // last resort: an unstarted shrine in the scene
            // FindObjectsOfTypeAll also returns objects that are not in a scene; only those count
            // as named or fallback templates.
            foreach (var shrine in Resources.FindObjectsOfTypeAll<ShrineBoss>())
            {
                // Copies already carrying an ArchetypeShrine are skipped.
                if (shrine == null || shrine.GetComponent<ArchetypeShrine>() != null)
                {
                    continue;
                }
                // Shrines placed in a scene are never named or fallback templates; the first
                // unstarted one becomes the last resort.
                if (shrine.gameObject.scene.IsValid())
                {
                    if (!shrine.IsStarted() && spawned == null)
                    {
                        spawned = shrine;
                    }
                    continue;
                }
                if (shrine.boss != null && string.Equals(shrine.boss.name, def.MobName, StringComparison.OrdinalIgnoreCase))
                {
                    // The ordinal comparison picks the lowest root name, so the same template wins
                    // whatever order the objects come back in.
                    if (named == null || string.CompareOrdinal(shrine.transform.root.name, named.transform.root.name) < 0)
                    {
                        named = shrine;
                    }
                }
                if (fallback == null || string.CompareOrdinal(shrine.transform.root.name, fallback.transform.root.name) < 0)
                {
                    fallback = shrine;
                }
            }
            // A mob-name match beats any non-scene shrine, which beats a scene shrine; null means
            // nothing can be copied.
            return named ?? fallback ?? spawned;
        }
    }
}
