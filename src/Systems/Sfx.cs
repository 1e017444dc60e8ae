/*
 * Plays named sound effects through a fixed pool of AudioSources created in Awake. Play and
 * PlayFlat both go through PlayInternal, which scales by the configured effect volume. On first
 * need it builds a name-to-clip index from every loaded AudioClip, then hands the clip to the next
 * source in round-robin order. The index is dropped on each session start and rebuilt on the next
 * play.
 */
using System.Collections.Generic;
using UnityEngine;
using MuckAscendant.Core;

namespace MuckAscendant.Systems
{
    // Combat sounds, looked up by clip name among all loaded clips. Clips are indexed lazily, the
    // first time a sound is requested, and again after each session start.
    // A handful of pooled AudioSources play the clips, so firing often is cheap.
    public sealed class Sfx : MonoBehaviour
    {
        /// <summary>
        /// These must equal loaded clip names exactly, including case, since lookups use ordinal
        /// comparison; a name with no match makes the call do nothing.
        /// </summary>
        public const string FireImpact = "FireHit";
        public const string FireLaunch = "Fireball_Start";
        public const string FireExplosion = "Fireball_hit";
        public const string Electric = "ElectroHitFx";
        public const string Water = "WaterHitFx";
        public const string Wind = "WindHitFx";
        public const string Whoosh = "WindFlyby";
        public const string Spin = "SwordSpin";
        public const string Charge = "SwordCharge";
        public const string Slam = "SwordHitGround";
        public const string Roar = "Dragon_roar";
        public const string Titan = "TitanSpawn";
        public const string Rock = "RockImpactLoud";
        public const string Magic = "MagicLaunch";
        public const string Spawn = "EnemySpawn";
        public const string Shatter = "ShrineDestruction";
        public const string Armor = "Armor";
        public const string Reward = "pickup_orange";
        public const string LaserCharge = "ChargeLaser";
        public const string LaserHit = "LaserHit";
        public const string SpikeCharge = "SpikeCharge";
        public const string Spikes = "SpikesStart";
        public const string Snipe = "Snipe";
        public const string Swing = "Swing2";
        public const string Crit = "Hit_crit";

        private const int PoolSize = 20;

        /// <summary>
        /// Set by the latest Awake; before any Awake, Play and PlayFlat do nothing.
        /// </summary>
        private static Sfx instance;
        private readonly AudioSource[] pool = new AudioSource[PoolSize];
        private readonly Dictionary<string, AudioClip> clips = new Dictionary<string, AudioClip>(System.StringComparer.Ordinal);
        private int next;
        private bool indexed;

        private void Awake()
        {
            instance = this;
            // Twenty child sources let up to twenty sounds overlap; Doppler is off, so moving
            // sources do not bend the pitch.
            for (int i = 0; i < PoolSize; i++)
            {
                GameObject holder = new GameObject("Sfx" + i);
                holder.transform.SetParent(transform, false);
                AudioSource source = holder.AddComponent<AudioSource>();
                source.playOnAwake = false;
                // Linear rolloff gives full volume within 6 units, fading to silence at each
                // play's reach, which is written into maxDistance.
                source.rolloffMode = AudioRolloffMode.Linear;
                source.minDistance = 6f;
                source.dopplerLevel = 0f;
                pool[i] = source;
            }

            // Cached clip references may not survive a scene change, so the index is rebuilt
            // after each session start.
            Session.Starting += delegate { indexed = false; };
        }

        // Pitch is jittered slightly on every play so repeated shots never sound identical.
        public static void Play(string clip, Vector3 position, float volume = 1f, float pitch = 1f, float reach = 70f)
        {
            if (instance != null)
            {
                instance.PlayInternal(clip, position, volume, pitch, reach, 1f);
            }
        }

        public static void PlayFlat(string clip, float volume = 1f, float pitch = 1f)
        {
            if (instance != null)
            {
                // Spatial blend 0 makes the sound 2D, so the zero position and the reach of 100
                // have no effect on what is heard.
                instance.PlayInternal(clip, Vector3.zero, volume, pitch, 100f, 0f);
            }
        }

        private void PlayInternal(string name, Vector3 position, float volume, float pitch, float reach, float spatial)
        {
            volume *= ModConfig.EffectVolume.Value;
            // Muted or near-silent requests return before indexing, so they cost no clip search.
            if (volume <= 0.001f)
            {
                return;
            }
            if (!indexed)
            {
                Index();
            }
            AudioClip clip;
            if (!clips.TryGetValue(name, out clip) || clip == null)
            {
                return;
            }

            // When all twenty sources are busy, the oldest is stopped and reused, cutting its
            // sound off.
            AudioSource source = pool[next];
            next = (next + 1) % PoolSize;
            source.Stop();
            source.transform.position = position;
            source.clip = clip;
            source.volume = volume;
            // Example: a pitch of 1.5 becomes a random value between 1.44 and 1.56.
            source.pitch = pitch * Random.Range(0.96f, 1.04f);
            source.maxDistance = reach;
            source.spatialBlend = spatial;
            source.Play();
        }

        // Resources.FindObjectsOfTypeAll sees every loaded clip, so the lookup just goes by name.
        private void Index()
        {
            // The flag is set before the scan, so a clip loaded later is not found until the next
            // session start resets it.
            indexed = true;
            clips.Clear();
            AudioClip[] found = Resources.FindObjectsOfTypeAll<AudioClip>();
            for (int i = 0; i < found.Length; i++)
            {
                // Several clips can share a name; the first one returned keeps it.
                if (found[i] != null && !clips.ContainsKey(found[i].name))
                {
                    clips.Add(found[i].name, found[i]);
                }
            }
        }
    }
}
