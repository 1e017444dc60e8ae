/*
 * A destructible shrine that summons its archetype's boss. A client's Interact sends a request to
 * the server. AllExecute then tears the shrine down on every machine, while ServerExecute
 * announces the summon and spawns the boss once. Both paths are timed from SummonDelay, and
 * removal waits 0.05 s longer so that, where both run, the shrine root still exists when SpawnBoss
 * reads its position.
 */
using MuckAscendant.Core;
using MuckAscendant.UI;
using UnityEngine;

namespace MuckAscendant.Bosses {
    /// <summary>
    /// A shrine dedicated to one archetype. Interacting with it destroys it and, after a
    /// short delay, the boss is summoned where it stood.
    /// </summary>
    public sealed class ArchetypeShrine : MonoBehaviour, SharedObject, Interactable {
        private const float SummonDelay = 1.3f;
        private const float RequestCooldown = 0.75f;
        private int id;
        private bool started, summoned;
        public ArchetypeDef Def;
        public GameObject Beacon, DestroyFx;

        /// <summary>
        /// Starting at -10 lets the very first press pass the cooldown check.
        /// </summary>
        private float lastRequest = -10f;
        public void Interact() {
            // Client-side throttle: a repeat press within 0.75 s of unscaled time sends nothing,
            // and neither does any press once either flag is set.
            if (started || summoned || Time.unscaledTime - lastRequest < RequestCooldown) return;
            lastRequest = Time.unscaledTime;
            ClientSend.Interact(id);
        }
        public void LocalExecute() { }

        public void AllExecute() {
            if (started) return;
            started = true;
            PlayDestruction();
            // This fires at 1.35 s, just after the server's SpawnBoss at 1.3 s, which still needs
            // transform.root.
            Invoke("RemoveFromWorld", SummonDelay + 0.05f);
        }

        public void ServerExecute(int fromClient) {
            // The summoned flag makes the spawn happen once, even if several requests reach the
            // server.
            if (summoned || Def == null) return;
            summoned = true;
            PlayerManager peer;
            // Falls back to "Someone" when the player table is missing or has no live entry for
            // the sender.
            string who = GameManager.players != null && GameManager.players.TryGetValue(fromClient, out peer) && peer != null ? peer.username : "Someone";
            ServerSend.SendChatMessage(-1, "", "<color=orange>" + who + " summoned " + Def.ColoredName);
            Banners.Everyone(Def.Name, Def.Warning, Def.Tint, 5f);
            Invoke("SpawnBoss", SummonDelay);
        }

        private void PlayDestruction() {
            if (Beacon != null) Object.Destroy(Beacon);
            if (DestroyFx != null) Object.Instantiate(DestroyFx, transform.position, DestroyFx.transform.rotation);
        }
        private void SpawnBoss() {
            Log.Guard("Shrine summon " + (Def != null ? Def.Name : "?"), () =>
                EliteSpawner.Spawn(Def, ArchetypeShrines.SummonPoint(transform.root), Mob.BossType.BossShrine));
        }
        private void RemoveFromWorld() {
            // The id is removed from the resource list before the root object is destroyed.
            if (ResourceManager.Instance != null) ResourceManager.Instance.list.Remove(id);
            Object.Destroy(transform.root.gameObject);
        }
        private void OnDestroy() { if (Beacon != null) Object.Destroy(Beacon); }
        public void RemoveObject() { Object.Destroy(transform.root.gameObject); }
        public string GetName() { return Def != null ? "Summon " + Def.Name : "Shrine"; }
        public bool IsStarted() { return started || summoned; }
        public void SetId(int newId) { id = newId; }
        public int GetId() { return id; }
    }
}
