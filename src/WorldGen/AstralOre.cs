/*
 * Spawns, saves and syncs rare crystal nodes, and animates the meteors that deliver them. The host
 * gives each node an id from a fixed range and records its ground position in `landed`. It then
 * sends an OreSpawn packet. Each client either builds the node at once (negative delay) or queues
 * a meteor in AstralShower, which builds the node when the meteor lands. Save capture, save
 * restore and resync to joining peers all read `landed` together with each live node's current
 * health. AstralShower's Update calls Shower on the host once per new day, and a Harmony postfix
 * adds Voidium shard drops to mob kills.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using MuckAscendant.Bosses;
using MuckAscendant.Core;
using MuckAscendant.Items;
using MuckAscendant.Systems;
using MuckAscendant.Systems.Save;
using UnityEngine;

namespace MuckAscendant.WorldGen;

/// <summary>
/// Mining: a rare crystal you can actually chisel. Nodes are ordinary resource objects built from the existing ore
/// prefab (it needs HitableRock's bounds and animations), reskinned and made compatible with the pickaxe at tier 4.
/// </summary>
public static class AstralOre
{
    /// <summary>
    /// Node ids run from FirstId up to but not including MaxId; SpawnNode stops allocating at MaxId
    /// and restored entries outside the range are dropped.
    /// </summary>
    const int FirstId = 2000000;
    const int MaxId = 3000000;
    const int MinimumPickaxeTier = 4;
    public const float FallSeconds = 2.2f;

    /// <summary>
    /// The next id to hand out; it is reset when a session starts and raised past any id a save
    /// restores.
    /// </summary>
    static int nextId = FirstId;
    /// <summary>
    /// Node id to ground position, before Build's 1.2 lift; entries are not removed when a node is
    /// mined, so readers check that the live object still exists with hp above zero.
    /// </summary>
    static readonly Dictionary<int, Vector3> landed = new Dictionary<int, Vector3>();
    static Mesh nodeMesh;
    static Material nodeMaterial;

    public static void Init()
    {
        Session.Starting += () => { nextId = FirstId; landed.Clear(); };
        Session.Ended += landed.Clear;

        ModNet.OnClient(NetOp.OreSpawn, (sender, packet) =>
        {
            int id = NetRead.Int(packet, FirstId, MaxId, "node");
            int hp = NetRead.Int(packet, 1, 100000000, "health");
            Vector3 position = NetRead.Position(packet, "position");
            float delay = NetRead.Float(packet, -10f, 600f, "delay");
            // Resync sends a delay of -1 so existing nodes appear instantly for a late joiner,
            // while fresh spawns carry a positive delay and fall as meteors first.
            if (delay < 0f) Log.Guard("Astral Crystal", () => Build(id, hp, position));
            else AstralShower.Begin(id, hp, position, delay);
        });
        // A player who joins later must still see the nodes that remain, with their current health.
        ModNet.PeerReady += Resync;
        SaveHooks.PlayerRestored += client => Resync(client, ModNet.PeerProtocol(client));
        SaveHooks.Register("astralOre", CaptureSave, RestoreSave);
    }

    /// <summary>
    /// Only nodes whose object is still registered and has hp above zero are written, so mined
    /// nodes left in `landed` drop out of the save.
    /// </summary>
    static JsonObject CaptureSave()
    {
        var nodes = new JsonArray();
        ResourceManager manager = ResourceManager.Instance;
        if (manager != null)
            foreach (var node in landed)
                if (manager.list.TryGetValue(node.Key, out GameObject gameObject) && gameObject != null)
                {
                    var hitable = gameObject.GetComponent<Hitable>();
                    if (hitable == null || hitable.hp <= 0) continue;
                    nodes.Add(new JsonObject().Set("id", node.Key).Set("hp", hitable.hp).Set("maxHp", hitable.maxHp)
                        .Set("pos", SaveKeys.Vector(node.Value)));
                }
        return new JsonObject().Set("nextId", nextId).Set("nodes", nodes);
    }

    static void RestoreSave(JsonObject data)
    {
        nextId = Mathf.Clamp(data.Int("nextId", FirstId), FirstId, MaxId);
        JsonArray nodes = data.Arr("nodes");
        if (nodes == null || ResourceManager.Instance == null) return;
        foreach (JsonNode entry in nodes.Items)
        {
            // Entries that are malformed, out of range or already dead are skipped rather than
            // aborting the whole restore.
            if (!(entry is JsonObject node) || !SaveKeys.ReadVector(node.Arr("pos"), out Vector3 position)) continue;
            int id = node.Int("id", -1), hp = node.Int("hp", 0), maxHp = node.Int("maxHp", hp);
            if (id < FirstId || id >= MaxId || hp <= 0) continue;
            Build(id, hp, position);
            if (ResourceManager.Instance.list.TryGetValue(id, out GameObject gameObject) && gameObject != null)
            {
                var hitable = gameObject.GetComponent<Hitable>();
                // Build set maxHp equal to the saved hp, so this restores the true maximum; for
                // example, hp 30 with maxHp 100 shows as damaged rather than full.
                if (hitable != null) hitable.maxHp = Mathf.Max(hp, maxHp);
                landed[id] = position;
                // Keeps new ids above every restored node even if the saved nextId was lower.
                if (id >= nextId) nextId = id + 1;
            }
        }
    }

    public static void SpawnNode(Vector3 position, float delay)
    {
        if (nextId >= MaxId) return;
        int id = nextId++;
        // The position is recorded before the meteor lands, but Resync and CaptureSave skip the id
        // until Build has registered its object.
        landed[id] = position;
        Send(-1, id, ModConfig.AstralNodeHp.Value, position, delay);
    }

    static void Send(int client, int id, int hp, Vector3 position, float delay)
    {
        // The write order id, hp, position, delay must match the read order in the OreSpawn
        // handler.
        Action<Packet> packet = p => { p.Write(id); p.Write(hp); p.Write(position); p.Write(delay); };
        if (client < 0) ModNet.Broadcast(NetOp.OreSpawn, packet);
        else ModNet.SendTo(client, NetOp.OreSpawn, packet);
    }

    static void Resync(int client, int protocol)
    {
        // Skips the local client's own id, since that client already has its nodes.
        if (LocalClient.instance == null || client == LocalClient.instance.myId || ResourceManager.Instance == null) return;
        foreach (var node in landed)
            if (ResourceManager.Instance.list.TryGetValue(node.Key, out GameObject gameObject) && gameObject != null)
            {
                var hitable = gameObject.GetComponent<Hitable>();
                if (hitable != null && hitable.hp > 0) Send(client, node.Key, hitable.hp, node.Value, -1f);
            }
    }

    public static int CountNodes()
    {
        int count = 0;
        if (ResourceManager.Instance == null) return 0;
        // Counts only built nodes that are still registered; nodes still falling are not in the
        // list yet, so Shower does not count them against the cap.
        for (int i = FirstId; i < nextId; i++)
            if (ResourceManager.Instance.list.ContainsKey(i)) count++;
        return count;
    }

    /// <summary>The ore prefab carries HitableRock's bounds, animations and positioning; rebuild it as a node.</summary>
    public static void Build(int id, int hp, Vector3 position)
    {
        ResourceManager manager = ResourceManager.Instance;
        // An id that is already registered makes Build a no-op, so a repeated spawn, resync or
        // restore cannot duplicate a node.
        if (manager == null || manager.list == null || manager.list.ContainsKey(id) || AstralContent.AstralCrystal == null) return;
        HitableRock template = FindTemplate();
        if (template == null) return;
        GameObject node = UnityEngine.Object.Instantiate(template.gameObject, position,
            Quaternion.Euler(0f, id * 77f % 360f, 0f));
        node.name = "Astral Crystal Node";
        node.SetActive(true);
        var hitable = node.GetComponent<HitableRock>();
        if (hitable == null) { UnityEngine.Object.Destroy(node); return; }
        hitable.entityName = "Astral Crystal";
        hitable.SetId(id);
        hitable.hp = hitable.maxHp = hp;
        hitable.compatibleItem = InventoryItem.ItemType.Pickaxe;
        hitable.minTier = MinimumPickaxeTier;
        hitable.dropItem = AstralContent.AstralCrystal;
        hitable.dropTable = CreateLoot();
        // The mesh and material are built once and shared by every node.
        if (nodeMesh == null)
        {
            MeshBuilder model = AstralModels.Crystal(AstralModels.Astral, AstralModels.AstralLight, AstralModels.AstralDeep);
            nodeMesh = model.ToMesh("AstralNode");
            nodeMaterial = model.ToMaterial("AstralNode", Shader.Find("Standard"), 0.6f);
        }
        Vector3 scale = Vector3.one * 2.6f;
        node.transform.localScale = scale;
        hitable.SetDefaultScale(scale); // RockStates scales a rock from its default scale: the true size must be the base.
        MeshFilter filter = node.GetComponentInChildren<MeshFilter>();
        MeshRenderer renderer = node.GetComponentInChildren<MeshRenderer>();
        if (filter != null) filter.sharedMesh = nodeMesh;
        if (renderer != null) renderer.sharedMaterial = nodeMaterial;
        var collider = node.GetComponent<SphereCollider>();
        if (collider != null) { collider.center = new Vector3(0f, 0.2f, 0f); collider.radius = 0.75f; }
        // Lifts the node 1.2 units above the recorded ground point, after the scale is set.
        node.transform.position = position + Vector3.up * 1.2f;
        // Registering the id here is what the duplicate check and the health lookups in save and
        // resync rely on.
        manager.AddObject(id, node);
        // Visible from a distance at night: a soft pillar of light crowned by the star node.
        Vfx.Beacon(position, AstralModels.Astral, 130f, 0.8f, 0.22f).transform.SetParent(node.transform, true);
    }

    static LootDrop CreateLoot()
    {
        // Crystal amounts scale with the multiplier and never fall below one; for example, 1.5
        // gives 6 to 12, while 0.1 rounds 0.4 and 0.8 to 0 and 1, giving 1 to 1.
        float multiplier = ModConfig.AstralYieldMultiplier.Value;
        var loot = ScriptableObject.CreateInstance<LootDrop>();
        loot.loot = new[]
        {
            new LootDrop.LootItems { item = AstralContent.AstralCrystal, amountMin = Mathf.Max(1, Mathf.RoundToInt(4 * multiplier)), amountMax = Mathf.Max(1, Mathf.RoundToInt(8 * multiplier)), dropChance = 1f },
            new LootDrop.LootItems { item = AstralContent.VoidiumShard, amountMin = 1, amountMax = 2, dropChance = 0.5f }
        };
        return loot;
    }

    /// <summary>Prefer the obamium ore prefab; fall back to any rock a pickaxe breaks.</summary>
    static HitableRock FindTemplate()
    {
        HitableRock fallback = null;
        foreach (var rock in Resources.FindObjectsOfTypeAll<HitableRock>())
        {
            // Scene instances are skipped so only prefab assets are cloned, along with rocks that
            // have no mesh on their root.
            if (rock == null || rock.gameObject.scene.IsValid() || rock.GetComponent<MeshFilter>() == null) continue;
            if (rock.dropItem != null && string.Equals(rock.dropItem.name, "Obamium Ore", System.StringComparison.Ordinal)) return rock;
            // Without the named ore, the last pickaxe-compatible rock seen in the search becomes
            // the template.
            if (rock.compatibleItem == InventoryItem.ItemType.Pickaxe) fallback = rock;
        }
        if (fallback == null) Log.Error("No ore prefab found, Astral Crystals cannot be created.");
        return fallback;
    }

    /// <summary>
    /// Voidium: from the starting day on, a mob kill may drop a shard. Elite targets are skipped.
    /// </summary>
    [HarmonyPatch(typeof(LootExtra), nameof(LootExtra.DropMobLoot))]
    static class VoidiumDropPatch
    {
        static void Postfix(Transform dropTransform)
        {
            try
            {
                if (dropTransform == null || AstralContent.VoidiumShard == null) return;
                // The day and chance checks run before any component lookups, so most kills exit
                // cheaply.
                if (Session.Day < ModConfig.AstralStartDay.Value || UnityEngine.Random.value >= ModConfig.VoidiumDropChance.Value) return;
                Mob mob = dropTransform.GetComponent<Mob>();
                if (mob == null || mob.mobType == null || mob.mobType.behaviour == MobType.MobBehaviour.None) return;
                if (dropTransform.GetComponent<EliteMob>() != null) return;
                EliteLoot.Drop(AstralContent.VoidiumShard, 1, dropTransform.position);
            }
            catch (Exception error) { Log.PatchFailed("LootExtra.DropMobLoot (Voidium)", error); }
        }
    }
}

/// <summary>Shooting stars: each new day the host rains down a few crystal nodes and announces them.</summary>
public sealed class AstralShower : MonoBehaviour
{
    /// <summary>
    /// Meteors in flight are static and shared, while lastDay belongs to this instance and is saved
    /// so a reload does not repeat the day's shower.
    /// </summary>
    static readonly List<Meteor> falling = new List<Meteor>();
    int lastDay;

    void Awake()
    {
        Session.Starting += () => { falling.Clear(); lastDay = 0; };
        Session.Ended += falling.Clear;
        SaveHooks.Register("astralShower", () => new JsonObject().Set("lastDay", lastDay),
            data => lastDay = Mathf.Max(0, data.Int("lastDay", 0)));
    }

    class Meteor
    {
        public int Id, Hp;
        public Vector3 Target, From;
        public float Start, NextTrail;
    }

    public static void Begin(int id, int hp, Vector3 target, float delay)
    {
        // Each meteor starts 60 units away horizontally in a random direction and 160 units above
        // its target.
        Vector2 offset = UnityEngine.Random.insideUnitCircle.normalized * 60f;
        falling.Add(new Meteor
        {
            Id = id, Hp = hp, Target = target,
            From = target + new Vector3(offset.x, 160f, offset.y),
            Start = Time.time + delay
        });
    }

    void Update()
    {
        if (falling.Count > 0) Animate();
        // Meteors animate on every client; only the host goes on to decide the daily shower.
        if (!Session.IsHost || !Session.InGame || Systems.Save.SaveSession.Restoring || GameManager.gameSettings.gameMode != GameSettings.GameMode.Survival) return;
        int day = Session.Day;
        // The shower runs once per day; any day number not above lastDay is ignored.
        if (day <= lastDay) return;
        lastDay = day;
        if (day >= ModConfig.AstralStartDay.Value) Shower();
    }

    public static void Shower()
    {
        float wanted = ModConfig.AstralNodesPerDay.Value * ModConfig.AstralRarity.Value;
        // The whole part is always spawned and the fraction acts as a chance for one more; for
        // example, 2.4 gives 2 nodes, plus a third 40% of the time.
        int count = Mathf.FloorToInt(wanted) + (UnityEngine.Random.value < wanted - Mathf.Floor(wanted) ? 1 : 0);
        // Caps the count at the remaining room; if that room is zero or less, the loop does not
        // run.
        count = Mathf.Min(count, ModConfig.AstralMaxNodes.Value - AstralOre.CountNodes());
        int arrived = 0;
        for (int i = 0; i < count; i++)
        {
            var anchor = GameRefs.RandomLivingPlayer();
            // Alternate between the player's surroundings and the whole island, and check the exact point is clear.
            if (!GameRefs.TryFindSpawnPoint(i % 2 == 0 && anchor != null ? anchor.transform.position : Vector3.zero,
                    i % 2 == 0 ? 60f : 0f, i % 2 == 0 ? 260f : 1200f, out Vector3 place)) continue;
            // Rejects a point where a 2-unit sphere centred 2 units above it touches anything on
            // the object layer.
            if (Physics.CheckSphere(place + Vector3.up * 2f, 2f, 1 << GameRefs.ObjectLayer, QueryTriggerInteraction.Ignore)) continue;
            // Landings are staggered by arrival order at 1.5, 2.7, 3.9 seconds and so on; rejected
            // attempts add no gap.
            AstralOre.SpawnNode(place, 1.5f + arrived * 1.2f);
            arrived++;
        }
        if (arrived == 0) return;
        ServerSend.SendChatMessage(-1, "", $"<color=#7fefff>{arrived}{(arrived == 1 ? " star has" : " stars have")} fallen. Follow the beams of light!");
        UI.Banners.Everyone("Starfall", "Astral Crystals have landed on the island", AstralModels.Astral, 5f);
    }

    static void Animate()
    {
        // Iterates backwards so RemoveAt does not shift entries still to be visited.
        for (int i = falling.Count - 1; i >= 0; i--)
        {
            Meteor meteor = falling[i];
            float progress = (Time.time - meteor.Start) / AstralOre.FallSeconds;
            if (progress < 0f) continue;
            if (progress < 1f)
            {
                if (Time.time >= meteor.NextTrail)
                {
                    meteor.NextTrail = Time.time + 0.025f;
                    // Squaring the progress makes the meteor speed up; at half the fall time it
                    // has covered a quarter of the path.
                    Vector3 here = Vector3.Lerp(meteor.From, meteor.Target, progress * progress);
                    Vfx.Spark(here, UnityEngine.Random.insideUnitSphere * 2f, AstralModels.Astral, 5f, 1.1f);
                    Vfx.Spark(here, UnityEngine.Random.insideUnitSphere, Color.white, 3f, 0.4f);
                }
                continue;
            }
            falling.RemoveAt(i);
            // The node goes in the instant the meteor lands.
            Log.Guard("Astral Crystal", () => AstralOre.Build(meteor.Id, meteor.Hp, meteor.Target));
            Vfx.Explosion(meteor.Target, AstralModels.Astral, 7f);
            Sfx.Play("RockImpactLoud", meteor.Target, 1f, 0.8f, 160f);
            Vfx.Shake(meteor.Target, 70f, 0.5f);
        }
    }
}
