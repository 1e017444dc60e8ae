/*
 * Draws up to three cooldown tiles in a centred row near the bottom of the screen. Build creates
 * every tile hidden. Each Update, Collect fills the wanted array in a fixed order: held weapon
 * ability, astral set aegis, then phoenix charm. The first that-many tiles are then placed and
 * refreshed, and the rest are hidden and unbound. Refresh rebinds a tile's icon, name, key and
 * caches only when the cooldown object in it changes. Otherwise it updates the sweep, ring colour
 * and ready pop, and rewrites the texts only when the whole seconds or the badge change. The disc
 * and ring sprites are static and built by the first view.
 */
using System;
using System.Globalization;
using MuckAscendant.Core;
using MuckAscendant.Items;
using MuckAscendant.Systems;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace MuckAscendant.UI
{
    // Icon tiles for the player's named cooldowns, centred like a spell bar: the
    // held weapon's ability, the armour set bonus and an owned phoenix charm.
    // Each tile is an item-icon medallion with a sweep wiping over it during a
    // cooldown, the seconds left counting down, and a flash once it's available
    // again (with a soft chime). The tiles are hidden while the player is dead.
    public sealed class CooldownView : MonoBehaviour
    {
        /// <summary>
        /// This equals the most entries Collect can add (three sources), so the wanted array cannot
        /// overflow.
        /// </summary>
        private const int SlotCount = 3;
        private const float SlotSize = 78f;
        /// <summary>
        /// The space between neighbouring tile edges, not between their centres.
        /// </summary>
        private const float SlotGap = 66f;

        private readonly Slot[] slots = new Slot[SlotCount];
        /// <summary>
        /// The array is reused every frame. Entries past the current count may be stale, but Update
        /// never reads them.
        /// </summary>
        private readonly Cooldown[] wanted = new Cooldown[SlotCount];

        private static Sprite disc;
        private static Sprite ring;

        private bool ownsPhoenix;
        private float nextCharmCheck;

        public void Build(HudCanvas hud)
        {
            // One null check covers both sprites because CreateSprites always assigns them
            // together.
            if (disc == null) CreateSprites();

            for (int i = 0; i < SlotCount; i++)
                slots[i] = CreateSlot(hud, i);
        }

        private Slot CreateSlot(HudCanvas hud, int index)
        {
            Slot slot = new Slot();
            Vector2 center = new Vector2(0.5f, 0.5f);

            // The tile is anchored at the bottom centre with its pivot at the bottom, 46 units up.
            // Update overwrites its x position every frame.
            slot.Root = HudCanvas.Place(HudCanvas.Panel("Slot" + index, transform),
                new Vector2(0.5f, 0f), new Vector2(0.5f, 0f), new Vector2(0f, 46f),
                new Vector2(SlotSize, SlotSize));

            HudCanvas.AddImage("Back", slot.Root, new Color(0.06f, 0.05f, 0.10f, 0.85f), disc);
            slot.Icon = HudCanvas.AddImage("Icon", slot.Root, Color.white);
            HudCanvas.Place(slot.Icon.rectTransform, center, center, Vector2.zero, Vector2.one * (SlotSize * 0.74f));
            slot.Icon.preserveAspect = true;

            // The sweep lies over the icon as a radial fill starting at the top and running
            // counter-clockwise. Its fillAmount follows the cooldown's Fraction.
            slot.Sweep = HudCanvas.AddImage("Sweep", slot.Root, new Color(0f, 0f, 0f, 0.72f), disc);
            slot.Sweep.type = Image.Type.Filled;
            slot.Sweep.fillMethod = Image.FillMethod.Radial360;
            slot.Sweep.fillOrigin = (int)Image.Origin360.Top;
            slot.Sweep.fillClockwise = false;

            slot.Ring = HudCanvas.AddImage("Ring", slot.Root, Color.white, ring);

            slot.Time = hud.AddText("Time", slot.Root, 34f, Color.white, TextAlignmentOptions.Center);
            slot.Time.outlineWidth = 0.20f;
            slot.Time.outlineColor = new Color32(0, 0, 0, 255);

            slot.Name = hud.AddText("Name", slot.Root, 18f, Color.white, TextAlignmentOptions.Top);
            slot.Name.outlineWidth = 0.18f;
            slot.Name.outlineColor = new Color32(0, 0, 0, 255);
            HudCanvas.Place(slot.Name.rectTransform, new Vector2(0.5f, 0f), new Vector2(0.5f, 1f),
                new Vector2(0f, -3f), new Vector2(170f, 24f));

            // the key chip, for tied skills, centred on the medallion's top edge
            Image keyBack = HudCanvas.AddImage("KeyBack", slot.Root, new Color(0.95f, 0.95f, 1f, 0.95f));
            // The chip's pivot is centred on the tile's top anchor, so it straddles the
            // medallion's top edge, 2 units up.
            HudCanvas.Place(keyBack.rectTransform, new Vector2(0.5f, 1f), center,
                new Vector2(0f, 2f), new Vector2(44f, 20f));
            slot.KeyBack = keyBack.gameObject;
            slot.Key = hud.AddText("Key", keyBack.transform, 16f, new Color(0.08f, 0.07f, 0.12f), TextAlignmentOptions.Center);

            // tier count, when there is one - drawn on the medallion's corner
            slot.Badge = hud.AddText("Badge", slot.Root, 22f, Color.white, TextAlignmentOptions.BottomRight);
            slot.Badge.outlineWidth = 0.25f;
            slot.Badge.outlineColor = new Color32(0, 0, 0, 255);

            // The tile stays hidden until Update decides it is needed.
            slot.Root.gameObject.SetActive(false);
            return slot;
        }

        private void Update()
        {
            // When hidden, shown is 0, so the loop below hides and unbinds every tile.
            bool visible = Session.LocalPlayerAlive && ModConfig.ShowCooldownHud.Value;
            int shown = visible ? Collect() : 0;

            // This is the row's total width, used to centre it. For 2 tiles it is 78*2+66 = 222,
            // which puts tile 0 at x=-72 and tile 1 at x=+72.
            float width = shown * SlotSize + (shown - 1) * SlotGap;
            for (int i = 0; i < SlotCount; i++)
            {
                Slot slot = slots[i];
                bool show = i < shown;
                if (slot.Root.gameObject.activeSelf != show) slot.Root.gameObject.SetActive(show);
                // Clearing the bound cooldown forces a full rebind, with fresh caches and no stale
                // flash, when the tile is shown again.
                if (!show) { slot.Shown = null; continue; }

                slot.Root.anchoredPosition = new Vector2(-width * 0.5f + SlotSize * 0.5f + i * (SlotSize + SlotGap), 46f);
                Refresh(slot, wanted[i]);
            }
        }

        private int Collect()
        {
            // Charm ownership is polled at most every half second of unscaled time rather than
            // every frame.
            if (Time.unscaledTime > nextCharmCheck)
            {
                nextCharmCheck = Time.unscaledTime + 0.5f;
                ownsPhoenix = CharmRegistry.Owned(CharmRegistry.PhoenixEmber) > 0;
            }

            int count = 0;
            if (WeaponAbilities.HeldCooldown != null) wanted[count++] = WeaponAbilities.HeldCooldown;
            if (SetBonuses.AstralActive)
            {
                // The set bonus's Shield value is copied into the shared Aegis cooldown's badge
                // every frame, before Refresh reads it.
                Cooldowns.Aegis.Badge = SetBonuses.Shield;
                wanted[count++] = Cooldowns.Aegis;
            }
            if (ownsPhoenix) wanted[count++] = Cooldowns.Phoenix;
            return count;
        }

        /// <summary>
        /// The sprite is chosen by reference match. Any cooldown not listed falls back to the
        /// phoenix ember sprite, and Wyrmfang yields a null sprite when its item does not exist.
        /// </summary>
        private static Sprite IconOf(Cooldown cooldown)
        {
            if (cooldown == Cooldowns.Cleaver) return AstralContent.Cleaver.sprite;
            if (cooldown == Cooldowns.Scepter) return AstralContent.Scepter.sprite;
            if (cooldown == Cooldowns.Eclipse) return AstralContent.EclipseBlade.sprite;
            if (cooldown == Cooldowns.Aegis) return AstralContent.Armor[1].Item.sprite;
            if (cooldown == Cooldowns.Wyrmfang) return EnderContent.Wyrmfang == null ? null : EnderContent.Wyrmfang.sprite;
            return CharmRegistry.PhoenixEmber.sprite;
        }

        private static void Refresh(Slot slot, Cooldown cooldown)
        {
            // The static parts are rebound only when a different cooldown object lands in this
            // tile.
            if (slot.Shown != cooldown)
            {
                slot.Shown = cooldown;
                slot.Icon.sprite = IconOf(cooldown);
                slot.Name.text = cooldown.Name;
                slot.Name.color = Color.Lerp(cooldown.Accent, Color.white, 0.35f);
                slot.Key.text = cooldown.Key;
                slot.KeyBack.SetActive(cooldown.Key.Length > 0);
                // A value of -1 cannot equal the seconds computed below (0 or more), so the time
                // text is rewritten in this same call. The badge text is rewritten too unless the
                // badge itself is -1.
                slot.ShownSeconds = slot.ShownBadge = -1;
                // Seeding with the current state means a cooldown that is already ready when bound
                // neither flashes nor chimes.
                slot.WasReady = cooldown.Ready;
                slot.ReadyFlash = 0f;
            }

            bool ready = cooldown.Ready;
            // The flash and chime fire only on the edge from not ready to ready.
            if (ready && !slot.WasReady)
            {
                slot.ReadyFlash = 1f;
                Sfx.PlayFlat("Armor", 0.25f, 1.7f);
            }
            slot.WasReady = ready;
            // The flash decays from 1 to 0 in 0.4 s of unscaled time.
            slot.ReadyFlash = Mathf.MoveTowards(slot.ReadyFlash, 0f, Time.unscaledDeltaTime * 2.5f);

            slot.Sweep.fillAmount = cooldown.Fraction;
            // When ready, the ring starts white at the flash and eases to the accent colour. While
            // cooling down it is a fixed grey.
            slot.Ring.color = ready
                ? Color.Lerp(cooldown.Accent, Color.white, slot.ReadyFlash)
                : new Color(0.42f, 0.42f, 0.48f, 0.9f);
            // The tile pops to 1.18 times its size at the flash and shrinks back as the flash
            // decays.
            slot.Root.localScale = Vector3.one * (1f + 0.18f * slot.ReadyFlash);

            // Rounding up means 0.2 s left still shows "1", and the number disappears only once
            // ready.
            int seconds = ready ? 0 : Mathf.CeilToInt(cooldown.Remaining);
            if (seconds != slot.ShownSeconds)
            {
                slot.ShownSeconds = seconds;
                slot.Time.text = seconds > 0 ? seconds.ToString(CultureInfo.InvariantCulture) : "";
            }

            if (cooldown.Badge != slot.ShownBadge)
            {
                slot.ShownBadge = cooldown.Badge;
                // Zero or negative badges show as blank.
                slot.Badge.text = cooldown.Badge > 0 ? cooldown.Badge.ToString(CultureInfo.InvariantCulture) : "";
            }
        }

        // a soft disc for the backing and the sweep, and a ring outline,
        // each drawn on a 128px square
        private static void CreateSprites()
        {
            Color[] discPixels = new Color[128 * 128];
            Color[] ringPixels = new Color[128 * 128];
            for (int y = 0; y < 128; y++)
                for (int x = 0; x < 128; x++)
                {
                    // The distance is measured from the image centre, which lies between pixels 63
                    // and 64.
                    float distance = new Vector2(x - 63.5f, y - 63.5f).magnitude;
                    // The disc is fully opaque out to radius 61 and fades to clear at 62, giving a
                    // one-pixel soft edge.
                    discPixels[y * 128 + x] = new Color(1f, 1f, 1f, Mathf.Clamp01(62f - distance));
                    // The ring multiplies two ramps. It is opaque from radius 56 to 62 and fades
                    // to clear at 55 and at 63.
                    ringPixels[y * 128 + x] = new Color(1f, 1f, 1f,
                        Mathf.Clamp01(63f - distance) * Mathf.Clamp01(distance - 55f));
                }

            disc = IconFactory.ToSprite("CooldownDisc", discPixels, 128, 128, new Vector2(0.5f, 0.5f), 100f, Vector4.zero);
            ring = IconFactory.ToSprite("CooldownRing", ringPixels, 128, 128, new Vector2(0.5f, 0.5f), 100f, Vector4.zero);
        }

        /// <summary>
        /// Holds one tile's widgets plus the cached values Refresh compares against, to avoid
        /// per-frame rebinding and text rebuilds.
        /// </summary>
        private sealed class Slot
        {
            public RectTransform Root;
            public Image Ring, Icon, Sweep;
            public GameObject KeyBack;
            public TextMeshProUGUI Time, Name, Key, Badge;
            public Cooldown Shown;
            public bool WasReady;
            public float ReadyFlash;
            public int ShownSeconds = -1;
            public int ShownBadge = -1;
        }
    }
}
