/*
 * Tracks ability and charm cooldowns against Time.time: each Cooldown keeps a ready time and a
 * full length for the HUD fraction, and Cooldowns holds the fixed set of six, reset together when
 * a session starts or ends and trimmed together by Void Siphon.
 */
using MuckAscendant.Core;
using System.Collections.Generic;
using UnityEngine;

namespace MuckAscendant.Systems
{
    public sealed class Cooldown
    {
        public readonly string Name;
        public readonly string Key;
        public readonly Color Accent;
        public Sprite Icon;
        public int Badge;

        private float readyAt;
        /// <summary>
        /// Starts at 1 and is always clamped to at least 0.01, so Fraction never divides by zero.
        /// </summary>
        private float duration = 1f;

        public Cooldown(string name, string key, Color accent)
        {
            Name = name;
            Key = key;
            Accent = accent;
        }

        /// <summary>
        /// Reset sets the ready time to zero, which makes a cooldown ready at once.
        /// </summary>
        public bool Ready => Remaining <= 0f;

        public float Remaining
        {
            get
            {
                // A ready time further ahead than the full length is pulled back to it.
                if (readyAt - Time.time > duration + 0.5f) readyAt = Time.time + duration;
                return Mathf.Max(0f, readyAt - Time.time);
            }
        }

        /// <summary>
        /// 1 right after Start, falling to 0 when ready; 5 seconds left of 20 gives 0.25.
        /// </summary>
        public float Fraction => Mathf.Clamp01(Remaining / duration);

        public void Start(float seconds)
        {
            // Non-finite lengths become 1 second, and all lengths are kept between 0.01 and 3600
            // seconds.
            if (float.IsNaN(seconds) || float.IsInfinity(seconds)) seconds = 1f;
            duration = Mathf.Clamp(seconds, 0.01f, 3600f);
            readyAt = Time.time + duration;
        }

        public float Duration => duration;

        /// <summary>Sets the remaining time and the cooldown's full length.</summary>
        public void Restore(float left, float total)
        {
            if (float.IsNaN(left) || float.IsNaN(total) || float.IsInfinity(left) || float.IsInfinity(total)) return;
            duration = Mathf.Clamp(total, 0.01f, 3600f);
            // Remaining time is clamped between 0 and the full length, so restoring 30 seconds on
            // a 20 second cooldown leaves 20.
            readyAt = Time.time + Mathf.Clamp(left, 0f, duration);
        }

        /// <summary>Void Siphon: every kill trims the remaining time.</summary>
        public void Reduce(float seconds)
        {
            // Trimming may push the ready time into the past; Remaining then reports 0.
            if (seconds > 0f && !float.IsNaN(seconds)) readyAt -= seconds;
        }

        public void Reset()
        {
            readyAt = 0f;
            // The badge count is cleared together with the timer.
            Badge = 0;
        }
    }

    public static class Cooldowns
    {
        public static readonly Cooldown Cleaver = new Cooldown("Energy Wave", "RMB", new Color(0.36f, 0.92f, 1f));
        public static readonly Cooldown Scepter = new Cooldown("Chain Lightning", "RMB", new Color(0.8f, 0.42f, 1f));
        public static readonly Cooldown Eclipse = new Cooldown("Rift Dash", "RMB", new Color(1f, 0.36f, 0.68f));
        public static readonly Cooldown Aegis = new Cooldown("Astral Aegis", "", new Color(0.7f, 0.75f, 1f));
        public static readonly Cooldown Phoenix = new Cooldown("Phoenix Ember", "", new Color(1f, 0.55f, 0.15f));
        public static readonly Cooldown Wyrmfang = new Cooldown("Tidebreaker", "RMB", new Color(0.36f, 0.95f, 0.85f));

        /// <summary>
        /// Fixed order used by ResetAll and ReduceAll; All hands out a read-only wrapper so callers
        /// cannot change the set.
        /// </summary>
        private static readonly List<Cooldown> all = new List<Cooldown> { Cleaver, Scepter, Eclipse, Aegis, Phoenix, Wyrmfang };

        public static IList<Cooldown> All => all.AsReadOnly();

        public static void Init()
        {
            Session.Starting += ResetAll;
            Session.Ended += ResetAll;
        }

        public static void ResetAll()
        {
            foreach (Cooldown c in all) c.Reset();
        }

        /// <summary>Void Siphon: every kill trims the remaining time on every ability.</summary>
        public static void ReduceAll(float seconds)
        {
            // This includes Aegis and Phoenix as well as the weapon abilities.
            foreach (Cooldown c in all) c.Reduce(seconds);
        }
    }
}
