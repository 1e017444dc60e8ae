/*
 * Plays the visuals and sounds of ability strikes and keeps them in step across players. Play
 * renders an effect on the caller's machine straight away and sends its kind and two positions to
 * the host. The host handler registered by Init re-sends them to all clients with the sender's id
 * in front. The client handler then renders the effect on every machine except the one whose id
 * matches, which has already shown it. Show maps each kind to its projectile, flashes, bursts and
 * sounds, and Impact adds the closing burst when a projectile lands.
 */
using System;
using Steamworks;
using UnityEngine;
using MuckAscendant.Core;
using MuckAscendant.Items;

namespace MuckAscendant.Systems
{
    // Cosmetic effects for Astral and Void ability strikes.
    //
    // Every ability visual is shown locally at once, then sent to the host, which re-broadcasts
    // it to everyone else so the other clients render it too.
    public static class PlayerFx
    {
        /// <summary>
        /// Effect colours shared by Show and Impact; Impact picks astral for Wave projectiles and
        /// violet for every other kind.
        /// </summary>
        private static readonly Color astral = new Color(0.36f, 0.92f, 1f);
        private static readonly Color violet = new Color(0.72f, 0.32f, 1f);
        private static readonly Color rose = new Color(1f, 0.3f, 0.65f);
        private static readonly Color fire = new Color(1f, 0.45f, 0.08f);
        private static readonly Color star = new Color(0.95f, 0.95f, 0.75f);
        private static readonly Color siphon = new Color(0.35f, 1f, 0.65f);

        public static void Init()
        {
            // On the host, the sender id is the handler's own sender argument, not a packet field,
            // and it is written first so receivers can tell whose effect it is.
            ModNet.OnHost(NetOp.PlayerFx, delegate (int sender, Packet packet)
            {
                PlayerFxKind effect = NetRead.Enum<PlayerFxKind>(packet, "effect");
                Vector3 from = NetRead.Position(packet, "from");
                Vector3 to = NetRead.Position(packet, "to");
                // Fields are written in the order the client handler reads them: sender, effect,
                // from, to.
                ModNet.Broadcast(NetOp.PlayerFx, delegate (Packet relay)
                {
                    relay.Write(sender);
                    relay.Write((int)effect);
                    relay.Write(from);
                    relay.Write(to);
                });
            });

            ModNet.OnClient(NetOp.PlayerFx, delegate (int sender, Packet packet)
            {
                // The read order must match the host's relay exactly; the player id is read with
                // bounds 0 and 4096.
                int player = NetRead.Int(packet, 0, 4096, "player");
                PlayerFxKind effect = NetRead.Enum<PlayerFxKind>(packet, "effect");
                Vector3 from = NetRead.Position(packet, "from");
                Vector3 to = NetRead.Position(packet, "to");
                // The originating player skips its own echo because Play already rendered it
                // locally with own set to true; outside a game, or before the local client exists,
                // nothing is drawn.
                if (Session.InGame && LocalClient.instance != null && player != LocalClient.instance.myId)
                {
                    Show(effect, from, to, false);
                }
            });
        }

        // Shows the effect locally at once and asks the host to relay it to the other players.
        public static void Play(PlayerFxKind kind, Vector3 from, Vector3 to)
        {
            // Rendering before the request means the local player sees no network delay; the
            // request carries no sender id, because the host adds it.
            Show(kind, from, to, true);
            ModNet.Request(NetOp.PlayerFx, delegate (Packet packet)
            {
                packet.Write((int)kind);
                packet.Write(from);
                packet.Write(to);
            });
        }

        /// <summary>
        /// Kinds with no case here draw nothing. The own flag only reaches AbilityProjectile.Launch
        /// for the three projectile kinds; the other kinds look the same for every player.
        /// </summary>
        private static void Show(PlayerFxKind kind, Vector3 from, Vector3 to, bool own)
        {
            switch (kind)
            {
                case PlayerFxKind.Wave:
                    AbilityProjectile.Launch(ProjectileKind.Wave, from, to, own);
                    Vfx.Flash(from, astral, 16f, 4f, 0.35f);
                    Sfx.Play(Sfx.Spin, from, 0.9f, 0.85f);
                    Sfx.Play(Sfx.Magic, from, 0.7f, 0.9f);
                    break;
                case PlayerFxKind.VoidBolt:
                    AbilityProjectile.Launch(ProjectileKind.VoidBolt, from, to, own);
                    Sfx.Play(Sfx.Magic, from, 0.45f, 1.45f, 45f);
                    break;
                case PlayerFxKind.StormOrb:
                    AbilityProjectile.Launch(ProjectileKind.StormOrb, from, to, own);
                    Vfx.Flash(from, violet, 18f, 4f, 0.4f);
                    Sfx.Play(Sfx.LaserCharge, from, 0.6f, 1.6f);
                    break;

                case PlayerFxKind.Lightning:
                    Vfx.Lightning(from, to, violet, 0.55f, 0.45f);
                    Vfx.Lightning(from, to, Color.white, 0.2f, 0.3f);
                    Vfx.Burst(to, violet, 16, 8f, 0.4f, 0.5f, 0.3f);
                    Vfx.Flash(to, violet, 14f, 4f, 0.3f);
                    Sfx.Play(Sfx.Electric, to, 0.6f, 1.15f);
                    break;
                case PlayerFxKind.RiftDash:
                    Vfx.Beam(from + Vector3.up, to + Vector3.up, rose, 1.5f, 0.5f);
                    Vfx.Beam(from + Vector3.up, to + Vector3.up, Color.white, 0.4f, 0.35f);
                    // Steps of 0.14 give eight bursts along the dash, at 0, 0.14 and so on up to
                    // 0.98 of the way; the endpoint at 1 is not reached exactly.
                    for (float s = 0f; s <= 1f; s += 0.14f)
                    {
                        Vfx.Burst(Vector3.Lerp(from, to, s) + Vector3.up, rose, 5, 4f, 0.45f, 0.6f, 0.8f);
                    }
                    Sfx.Play(Sfx.Whoosh, to, 1f, 1.25f);
                    Sfx.Play(Sfx.Swing, to, 0.8f, 0.8f);
                    break;
                case PlayerFxKind.Aegis:
                    Vfx.Ring(from, astral, 1f, 9f, 0.5f, 0.9f);
                    Vfx.Ring(from, Color.white, 0.5f, 7f, 0.4f, 0.35f);
                    Vfx.Burst(from + Vector3.up * 1.5f, astral, 50, 18f, 0.35f, 0.6f, 3f);
                    Vfx.Flash(from + Vector3.up * 2f, astral, 26f, 5f, 0.5f);
                    Sfx.Play(Sfx.Armor, from, 1f, 0.8f);
                    Sfx.Play(Sfx.Electric, from, 0.6f, 0.7f);
                    break;
                case PlayerFxKind.Phoenix:
                    Vfx.Explosion(from + Vector3.up, fire, 12f);
                    // 24 sparks at 15 degree steps make a full 360 degree ring of radius 1.5
                    // around the player, each given an upward vector of random length 5 to 12.
                    for (int k = 0; k < 24; k++)
                    {
                        Vfx.Spark(from + Quaternion.Euler(0f, k * 15f, 0f) * Vector3.forward * 1.5f,
                            Vector3.up * UnityEngine.Random.Range(5f, 12f), fire, 0.9f, 1.4f);
                    }
                    Sfx.Play(Sfx.FireExplosion, from, 1f, 0.7f);
                    Sfx.Play(Sfx.Roar, from, 0.4f, 1.8f);
                    break;
                case PlayerFxKind.Star:
                    Vfx.Beam(from, to, star, 0.5f, 0.35f);
                    Vfx.Burst(from, star, 8, 3f, 0.3f, 0.4f, 0.3f);
                    Vfx.Burst(to, star, 14, 7f, 0.4f, 0.5f, 0.3f);
                    Sfx.Play(Sfx.Crit, to, 0.5f, 1.5f, 45f);
                    break;

                case PlayerFxKind.Siphon:
                    // Ten sparks start within one unit of from and are aimed along the line to a
                    // point one unit above to, scaled by 1.6, with up to 2 units of random spread.
                    for (int k = 0; k < 10; k++)
                    {
                        Vfx.Spark(from + UnityEngine.Random.insideUnitSphere,
                            (to + Vector3.up - from) * 1.6f + UnityEngine.Random.insideUnitSphere * 2f, siphon, 0.45f, 0.6f);
                    }
                    break;
            }
        }

        // Impact chord for an ability projectile that has reached its target - the effect moved
        // with the projectile, this is the wash it leaves behind.
        public static void Impact(ProjectileKind kind, Vector3 position)
        {
            // Only Wave gets the astral colour and wind sound; every other projectile kind falls
            // to violet and the laser hit.
            Color color = kind == ProjectileKind.Wave ? astral : violet;
            Vfx.Burst(position, color, 14, 8f, 0.4f, 0.5f, 0.3f);
            Vfx.Flash(position, color, 10f, 3f, 0.25f);
            Sfx.Play(kind == ProjectileKind.Wave ? Sfx.Wind : Sfx.LaserHit, position, 0.5f, 1.2f, 50f);
        }
    }
}
