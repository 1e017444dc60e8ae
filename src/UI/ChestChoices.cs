using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using MuckAscendant.Core;
using MuckAscendant.Items;

namespace MuckAscendant.UI
{
    /// <summary>
    /// Opening a chest hands its opener three powerups to pick from (in the same <see cref="PerkChoiceUI"/>).
    /// On the host that is the local window; for a client the cards go over <see cref="NetOp.ChestOffer"/>
    /// and come back as <see cref="NetOp.ChestPick"/>, so the host decides what drops. A client that has
    /// no room for the window just now queues the choice.
    ///
    /// A choice that is left unanswered, or whose owner leaves, falls back to a random drop at the chest.
    /// </summary>
    public sealed class ChestChoices : MonoBehaviour
    {
        /// <summary>Cards on the row.</summary>
        public const int Cards = 3;
        /// <summary>Words over the row.</summary>
        public const string Title = "Choose a Powerup";
        /// <summary>Seconds a client keeps the offer open; after that it is answered with no pick and settled at the chest as a random drop.</summary>
        public const float AnswerSeconds = 60f;
        /// <summary>Seconds the host waits for the answer before settling the chest by chance.</summary>
        public const float HostWaitSeconds = 75f;
        /// <summary>Offers a single player may have open on the host at once.</summary>
        private const int MaxOpenPerPlayer = 4;
        /// <summary>How many a client keeps waiting when there is no room for the window just now.</summary>
        private const int MaxQueued = 4;

        /// <summary>
        /// Host-side record of a choice sent to a client and not yet settled.
        /// </summary>
        private sealed class Offer
        {
            public int Id;
            /// <summary>Client the choice was offered to.</summary>
            public int Client;
            /// <summary>The player expected to answer it: a choice for someone who left is settled by chance.</summary>
            public Player Owner;
            /// <summary>
            /// Powerup ids in the order they were sent; the answer's card index points into this
            /// array.
            /// </summary>
            public int[] Powerups;
            public Vector3 Position;
            /// <summary>
            /// Uses the unscaled clock, as Tick does. At 75 s it outlasts the client's 60 s, so a
            /// client's own timeout answer has 15 s to reach the host before the host settles by
            /// chance.
            /// </summary>
            public float Expires;
        }

        /// <summary>
        /// Client-side record of an offer waiting for, or shown in, the window.
        /// </summary>
        private sealed class Incoming
        {
            public int Id;
            /// <summary>Powerups that resolved on this client, in the host's order.</summary>
            public List<Powerup> Cards;
            public float Expires;
        }

        private static readonly Dictionary<int, Offer> offers = new Dictionary<int, Offer>();
        /// <summary>
        /// Reused buffer. Tick collects due offers here first because the dictionary cannot be
        /// changed while it is being enumerated.
        /// </summary>
        private static readonly List<Offer> due = new List<Offer>();
        private static readonly List<Incoming> queue = new List<Incoming>();
        /// <summary>
        /// Starts at 1 because ReadOffer refuses ids below 1, and the receive handler treats 0 as
        /// "no id read". ResetState leaves it alone, so an id from before a reset never matches a
        /// new offer.
        /// </summary>
        private static int nextOfferId = 1;
        /// <summary>
        /// At most one offer is on screen; ShowNext opens nothing while this is set.
        /// </summary>
        private static Incoming showing;
        /// <summary>
        /// Throttles the host's Tick to once every 0.5 s.
        /// </summary>
        private float nextCheck;

        /// <summary>Choices the host has offered and not yet had answered.</summary>
        public static int OpenOffers { get { return offers.Count; } }
        /// <summary>Choices waiting for the window on this client.</summary>
        public static int Queued { get { return queue.Count; } }

        public static void Init()
        {
            // Cleared on both start and end so no offer or queued window carries into another
            // session.
            Session.Starting += ResetState;
            Session.Ended += ResetState;
            ModNet.OnClient(NetOp.ChestOffer, delegate(int sender, Packet packet)
            {
                // Stays 0 if the id itself failed to parse; then there is nothing to answer. Once
                // the id is read, a later bad field still gets a -1 answer so the host drops at
                // once instead of waiting. The rethrow keeps the format error visible to ModNet.
                int id = 0;
                try { Receive(ReadOffer(packet, out id)); }
                catch (NetFormatException) { if (id > 0) Answer(id, -1); throw; }
            });
            ModNet.OnHost(NetOp.ChestPick, ReceivePick);
        }

        private static void ResetState()
        {
            offers.Clear();
            queue.Clear();
            showing = null;
        }

        /// <summary>A chest's cards for one client: its offer id, its powerups in the host's order, and the
        /// seconds the client may take over the choice.</summary>
        public static void WriteOffer(Packet packet, int id, int[] powerups, float seconds)
        {
            packet.Write(id);
            packet.Write(powerups.Length);
            for (int i = 0; i < powerups.Length; i++) packet.Write(powerups[i]);
            packet.Write(seconds);
        }

        public struct OfferMessage
        {
            public int Id;
            public int[] Powerups;
            public float Seconds;
        }

        public static OfferMessage ReadOffer(Packet packet, out int id)
        {
            // The id is read and handed out first, so the caller can answer even if a later read
            // throws.
            id = NetRead.Int(packet, 1, int.MaxValue, "offer");
            var message = new OfferMessage { Id = id };
            // Between 1 and 3 cards; a longer offer is a format error.
            int count = NetRead.Int(packet, 1, Cards, "card count");
            message.Powerups = new int[count];
            for (int i = 0; i < count; i++) message.Powerups[i] = NetRead.Int(packet, 0, ushort.MaxValue, "powerup");
            // Must stay in 5–600 s; the host sends AnswerSeconds (60).
            message.Seconds = NetRead.Float(packet, 5f, 600f, "answer time");
            return message;
        }

        /// <summary>The one card picked, by offer: <c>-1</c> left it to chance.</summary>
        public static void WritePick(Packet packet, int id, int card)
        {
            // Same order ReadOffer-side ReceivePick reads: id, then card in -1..Cards-1.
            packet.Write(id);
            packet.Write(card);
        }

        // A client's chest choice that arrives while its own window is taken waits and shows next.

        private static bool Open(LootContainerInteract chest, int fromClient)
        {
            // Returning true means the choice took over and the game's own chest logic is skipped.
            // False leaves the normal chest behaviour.
            var options = RandomOptions(Cards, chest);
            if (options.Count == 0) return false;

            // Captured now because the drop happens later, in the pick callback.
            Vector3 position = chest.transform.position;
            if (fromClient == LocalClient.instance.myId)
            {
                // With no window, or a dead host player, the chest falls back to its normal
                // behaviour.
                if (PerkChoiceUI.Instance == null || !Session.LocalPlayerAlive) return false;
                return PerkChoiceUI.Instance.Show(Title, options, delegate(Powerup chosen)
                {
                    PerkChoiceUI.DropPowerup(chosen.id, position);
                }, null);
            }

            return OfferTo(fromClient, options, position);
        }

        /// <summary>Offers a chest's cards to one client, which brings up the window on that machine.</summary>
        private static bool OfferTo(int client, List<Powerup> cards, Vector3 position)
        {
            Player owner = ModNet.PlayerOf(client);
            // A peer below protocol 2 cannot read ChestOffer, so its chest behaves normally.
            if (owner == null || ModNet.PeerProtocol(client) < ModNet.ChestChoiceProtocol) return false;

            int open = 0;
            foreach (Offer other in offers.Values)
                if (other.Client == client) open++;
            // A fifth open offer for the same client falls back to the normal chest.
            if (open >= MaxOpenPerPlayer) return false;

            var offer = new Offer
            {
                Id = nextOfferId++,
                Client = client,
                Owner = owner,
                Position = position,
                Powerups = cards.ConvertAll(delegate(Powerup p) { return p.id; }).ToArray(),
                Expires = Time.unscaledTime + HostWaitSeconds,
            };
            offers[offer.Id] = offer;

            bool sent = ModNet.SendTo(client, NetOp.ChestOffer, delegate(Packet packet)
            {
                WriteOffer(packet, offer.Id, offer.Powerups, AnswerSeconds);
            });
            // A failed send removes the offer again so Tick never settles a choice the client
            // never saw.
            if (!sent)
            {
                offers.Remove(offer.Id);
                return false;
            }
            Log.Debug("Chest choice " + offer.Id + " offered to " + owner.username + ": " + string.Join(", ", offer.Powerups));
            return true;
        }

        /// <summary>Choices the host still owes this player an answer for (the one on screen included).</summary>
        public static int OwedTo(int client)
        {
            int owed = 0;
            foreach (Offer offer in offers.Values)
                if (offer.Client == client) owed++;
            // The host's own choice is never in offers; its open window counts when it carries
            // this title.
            if (LocalClient.instance != null && client == LocalClient.instance.myId
                && PerkChoiceUI.Instance != null && PerkChoiceUI.Instance.Heading == Title) owed++;
            return owed;
        }

        /// <summary>Offers a player fresh chest choices, each with its own powerups. Returns how many were
        /// offered, and settles any that cannot be offered at the given position as a random drop.</summary>
        public static int OfferFresh(int client, int count, Vector3 position)
        {
            int offered = 0;
            // Capped at MaxOpenPerPlayer whatever count asks. Each pass counts, whether it was
            // offered or dropped at random.
            for (int n = 0; n < count && n < MaxOpenPerPlayer; n++)
            {
                // With no chest, RandomOptions draws only from the whole pool.
                var options = RandomOptions(Cards, null);
                // An empty pool ends the loop; no drop is made for the remaining passes.
                if (options.Count == 0) break;
                if (LocalClient.instance != null && client == LocalClient.instance.myId)
                {
                    if (!(PerkChoiceUI.Instance != null && PerkChoiceUI.Instance.Show(Title, options, delegate(Powerup p)
                        { PerkChoiceUI.DropPowerup(p.id, position); }, null)))
                        PerkChoiceUI.DropPowerup(options[UnityEngine.Random.Range(0, options.Count)].id, position);
                }
                else if (!OfferTo(client, options, position))
                    PerkChoiceUI.DropPowerup(options[UnityEngine.Random.Range(0, options.Count)].id, position);
                offered++;
            }
            return offered;
        }

        private static void ReceivePick(int sender, Packet packet)
        {
            int id = NetRead.Int(packet, 1, int.MaxValue, "offer");
            int card = NetRead.Int(packet, -1, Cards - 1, "card");

            Offer settled;
            // An answer after the host's wait, or a second answer for the same id, lands here. It
            // is expected, so it is not treated as a format error.
            if (!offers.TryGetValue(id, out settled))
            {
                // Already settled by chance.
                Log.Debug("Answer to chest choice " + id + " ignored: it was already settled.");
                return;
            }
            // Another client answering this offer is refused, and the offer stays open for its
            // owner.
            if (settled.Client != sender)
                throw new NetFormatException("chest choice " + id + " belongs to another player");
            // Removed before settling so a repeated answer finds nothing.
            offers.Remove(id);

            Settle(settled, card);
        }

        private static void Settle(Offer offer, int card)
        {
            // Any card outside the array, -1 included, becomes a uniformly random card.
            // Random.Range excludes its upper bound.
            bool chosen = card >= 0 && card < offer.Powerups.Length;
            int powerup = chosen ? offer.Powerups[card] : offer.Powerups[UnityEngine.Random.Range(0, offer.Powerups.Length)];
            // The offer is already removed, so a failed drop is only logged, not retried.
            if (!PerkChoiceUI.DropPowerup(powerup, offer.Position))
                Log.Warn("Chest choice " + offer.Id + ": powerup " + powerup + " could not be dropped.");
            else Log.Debug("Chest choice " + offer.Id + " settled with powerup " + powerup + (chosen ? " (chosen)." : " (random)."));
        }

        /// <summary>Host's pass over open chest choices: any that ran out or whose owner left is
        /// settled by chance.</summary>
        public static void Tick(float now)
        {
            if (offers.Count == 0) return;

            due.Clear();
            foreach (Offer offer in offers.Values)
                if (now >= offer.Expires || ModNet.PlayerOf(offer.Client) != offer.Owner) due.Add(offer);
            foreach (Offer offer in due)
            {
                offers.Remove(offer.Id);
                Log.Info("Chest choice " + offer.Id + " of player " + offer.Client + " got no answer; a random card was dropped at the chest.");
                Settle(offer, -1);
            }
        }

        /// <summary>Distinct random powerups for a chest: drawn with the chest's own rarity odds when there is
        /// a chest, and padded out from the whole pool when that did not fill the set. Fewer than
        /// <paramref name="count"/> for a pool with fewer — a charm is never among them.</summary>
        public static List<Powerup> RandomOptions(int count, LootContainerInteract chest)
        {
            // Up to 8 draws per wanted card: 24 chest draws for 3 cards before padding. Repeats
            // and charms use up draws.
            const int tries = 8;

            var chosen = new List<Powerup>();
            ItemManager manager = ItemManager.Instance;
            if (manager == null) return chosen;

            for (int attempt = 0; attempt < count * tries && chosen.Count < count; attempt++)
            {
                // Without a chest, every attempt yields null and is skipped.
                Powerup picked = chest != null ? manager.GetRandomPowerup(chest.white, chest.blue, chest.gold) : null;
                if (picked == null || CharmRegistry.IsCharm(picked) || chosen.Contains(picked)) continue;
                chosen.Add(picked);
            }

            // Returns short, possibly empty, when there is no pool to pad from.
            if (chosen.Count == count || manager.allPowerups == null) return chosen;

            // Not enough from the chest's own draw; pad out from the whole pool.
            var pool = new List<Powerup>();
            // Excludes charms and cards already chosen, so the result stays distinct.
            foreach (Powerup p in manager.allPowerups.Values)
                if (p != null && !CharmRegistry.IsCharm(p) && !chosen.Contains(p)) pool.Add(p);
            while (chosen.Count < count && pool.Count > 0)
            {
                int index = UnityEngine.Random.Range(0, pool.Count);
                chosen.Add(pool[index]);
                pool.RemoveAt(index);
            }
            return chosen;
        }

        private static void Receive(OfferMessage message)
        {
            // Resolves every id against this client's own pool. One it does not know is a mod mismatch
            // between host and client; the choice is answered with nothing, and the host drops a random card.
            var cards = new List<Powerup>(message.Powerups.Length);
            ItemManager manager = ItemManager.Instance;
            foreach (int id in message.Powerups)
            {
                Powerup powerup;
                // Stops at the first id this client does not know, which leaves cards short.
                if (manager == null || manager.allPowerups == null || !manager.allPowerups.TryGetValue(id, out powerup) || powerup == null) break;
                cards.Add(powerup);
            }
            // A short list, not being in game, or a full queue (4) is answered at once with no
            // pick.
            if (cards.Count != message.Powerups.Length || !Session.InGame || queue.Count >= MaxQueued)
            {
                Answer(message.Id, -1);
                return;
            }

            queue.Add(new Incoming
            {
                Id = message.Id,
                Cards = cards,
                Expires = Time.unscaledTime + message.Seconds,
            });
            ShowNext();
        }

        private static void ShowNext()
        {
            PerkChoiceUI ui = PerkChoiceUI.Instance;
            while (showing == null && queue.Count > 0 && ui != null && !ui.IsOpen)
            {
                Incoming next = queue[0];
                queue.RemoveAt(0);
                // An entry that expired while waiting is answered with no pick and skipped.
                if (Time.unscaledTime >= next.Expires) { Answer(next.Id, -1); continue; }

                // The cards keep the host's order, so IndexOf gives the host's index.
                if (!ui.Show(Title, next.Cards, delegate(Powerup chosen) { Answer(next.Id, next.Cards.IndexOf(chosen)); },
                    delegate { Answer(next.Id, -1); }))
                {
                    // If the window refuses, the entry goes back to the front to keep its order;
                    // Update retries it.
                    queue.Insert(0, next);
                    return;
                }
                showing = next;
            }
        }

        private static void Answer(int id, int card)
        {
            // Only frees the window when the answer is for the choice on screen. Answering a
            // queued one leaves it taken.
            if (showing != null && showing.Id == id) showing = null;
            ModNet.Request(NetOp.ChestPick, delegate(Packet packet) { WritePick(packet, id, card); });
        }

        private void Update()
        {
            PerkChoiceUI ui = PerkChoiceUI.Instance;
            if (showing != null)
            {
                // An expired window is cancelled rather than answered here directly.
                if (ui != null && ui.IsOpen && Time.unscaledTime >= showing.Expires) ui.Cancel();
                else if (ui == null || !ui.IsOpen) Answer(showing.Id, -1);
            }
            // Walks backwards so RemoveAt does not skip the next entry.
            for (int i = queue.Count - 1; i >= 0; i--)
                if (Time.unscaledTime >= queue[i].Expires) { int id = queue[i].Id; queue.RemoveAt(i); Answer(id, -1); }

            // A queued choice waits for the window to come free first.
            if (showing == null && queue.Count > 0) ShowNext();
            if (Time.unscaledTime < nextCheck) return;
            nextCheck = Time.unscaledTime + 0.5f;

            // Only the host holds offers to settle.
            if (LocalClient.serverOwner) Tick(Time.unscaledTime);
        }

        [HarmonyPatch(typeof(LootContainerInteract), "ServerExecute")]
        private static class LootContainerPatch
        {
            /// <summary>
            /// Returning false skips the game's ServerExecute. Any failure returns true so the
            /// chest still works normally.
            /// </summary>
            private static bool Prefix(LootContainerInteract __instance, int fromClient)
            {
                try
                {
                    if (!ModConfig.PerkChoiceOnChests.Value) return true;
                    if (!LocalClient.serverOwner || LocalClient.instance == null) return true;
                    // Test-powerup chests keep the game's own behaviour.
                    if (__instance == null || __instance.testPowerup || ItemManager.Instance == null) return true;

                    return !Open(__instance, fromClient);
                }
                catch (Exception ex) { Log.PatchFailed("LootContainerInteract.ServerExecute", ex); return true; }
            }
        }
    }
}
