/*
 * Draws a boss health bar for the current raid boss, or for Ender Bob when no raid boss exists.
 * Build must run once before Update, because Update uses the canvas group, texts and rects it
 * creates. Each frame, Update fades the panel in or out and hides the game's boss layout while a
 * boss is present. It refreshes the fill, the lagging trail and the hp text, but calls ShowState
 * for colors, phase label and enrage marker only when the boss or its combined state key changes.
 */
using MuckAscendant.Bosses;
using MuckAscendant.Core;
using UnityEngine;
using UnityEngine.UI;

namespace MuckAscendant.UI
{
    /// <summary>
    /// The boss bar: palette, labels, immunity pulse, enrage marker and smooth health
    /// trail. The vanilla boss display is hidden while it is shown.
    /// </summary>
    public sealed class BossBarView : MonoBehaviour
    {
        private RectTransform fill, trail, marker;
        private Image fillImage, frame;
        private TMPro.TextMeshProUGUI title, phase, numbers;
        private CanvasGroup group, vanilla;
        /// <summary>
        /// Fraction 0..1 of the lagging bar, reset to full for each new boss.
        /// </summary>
        private float trailValue = 1f;
        /// <summary>
        /// -1 never matches real hp, so the text is rebuilt on the next frame a boss is present.
        /// </summary>
        private float shownHp = -1f;
        /// <summary>
        /// -1 means nothing is shown, which forces ShowState on the next boss frame.
        /// </summary>
        private int shownState = -1;
        private EliteMob shownBoss;

        public void Build(HudCanvas hud)
        {
            // The 860x100 panel hangs 26 px below the top centre; title, bar (50 px down) and
            // phase label (86 px down) stack inside it.
            RectTransform host = HudCanvas.Place(HudCanvas.Panel("Content", transform), new Vector2(.5f,1), new Vector2(.5f,1), new Vector2(0,-26), new Vector2(860,100));
            group = host.gameObject.AddComponent<CanvasGroup>();
            group.alpha = 0f;
            title = hud.AddText("Name", host, 40, Color.white, TMPro.TextAlignmentOptions.Center);
            HudCanvas.Place(title.rectTransform, new Vector2(.5f,1), new Vector2(.5f,1), Vector2.zero, new Vector2(860,46));
            title.fontStyle = TMPro.FontStyles.Bold; title.characterSpacing = 8f; title.outlineWidth = .16f;
            title.outlineColor = new Color32(0,0,0,255);
            RectTransform bar = HudCanvas.Place(HudCanvas.Panel("Bar", host), new Vector2(.5f,1), new Vector2(.5f,1), new Vector2(0,-50), new Vector2(860,30));
            // Frame reaches 4 px past the bar on every side and is drawn first, so it forms a
            // border. Later siblings draw on top: Back, Trail, Fill, Shine, Marker. The trail
            // therefore shows only where it extends beyond the fill.
            frame = HudCanvas.AddImage("Frame", bar, calm, null); frame.rectTransform.offsetMin=new Vector2(-4,-4); frame.rectTransform.offsetMax=new Vector2(4,4);
            HudCanvas.AddImage("Back", bar, new Color(.07f,.04f,.11f,1), null);
            trail = HudCanvas.AddImage("Trail", bar, new Color(1,.92f,.75f,.9f), null).rectTransform;
            fillImage = HudCanvas.AddImage("Fill", bar, calm, null); fill = fillImage.rectTransform;
            // Shine covers only the upper 45% of the bar.
            HudCanvas.AddImage("Shine", bar, new Color(1,1,1,.12f), null).rectTransform.anchorMin=new Vector2(0,.55f);
            marker = HudCanvas.AddImage("Marker", bar, new Color(1,1,1,.9f), null).rectTransform;
            numbers = hud.AddText("Numbers", bar, 23, Color.white, TMPro.TextAlignmentOptions.Center);
            numbers.fontStyle = TMPro.FontStyles.Bold; numbers.outlineWidth = .12f; numbers.outlineColor = new Color32(0,0,0,255);
            phase = hud.AddText("Phase", host, 25, Color.white, TMPro.TextAlignmentOptions.Center);
            HudCanvas.Place(phase.rectTransform, new Vector2(.5f,1), new Vector2(.5f,1), new Vector2(0,-86), new Vector2(860,32));
            phase.fontStyle = TMPro.FontStyles.Bold; phase.outlineWidth = .1f; phase.outlineColor = new Color32(0,0,0,255);
            SetSpan(fill, 1); SetSpan(trail, 1);
        }

        /// <summary>
        /// Stretches the rect from the parent's left edge to the given fraction of its width; 0.4
        /// puts the right edge at 40%.
        /// </summary>
        private static void SetSpan(RectTransform rect, float value)
        {
            rect.anchorMin = Vector2.zero;
            rect.anchorMax = new Vector2(Mathf.Clamp01(value), 1);
            rect.offsetMin = rect.offsetMax = Vector2.zero;
        }

        /// <summary>Raid boss first, then Ender Bob - never mixed.</summary>
        private static bool EnderShown
        {
            // Matches the order of the ?? in Update, so the labels always describe the boss whose
            // hp is drawn.
            get { return RaidBoss.Current == null && EnderBob.Current != null; }
        }

        private static readonly Color calm = new Color(.62f,.22f,1,1), angry = new Color(1,.16f,.36f,1);
        private static readonly Color shielded = new Color(.65f,.68f,.78f,1);
        private static readonly Color abyss = new Color(.10f,.78f,.72f,1);

        private void Update()
        {
            EliteMob boss = RaidBoss.Current ?? EnderBob.Current;
            bool present = boss != null && boss.Hitable != null;
            // Moves alpha by 2 per second of unscaled time, so a full fade takes half a second
            // even while the game's time scale is zero.
            group.alpha = Mathf.MoveTowards(group.alpha, present ? 1f : 0f, Time.unscaledDeltaTime * 2f);
            HideVanilla(present);
            // Clearing the cached values makes a returning or new boss redraw everything.
            if (!present) { shownState = -1; shownBoss = null; shownHp = -1f; return; }

            // Ender Bob states are offset by 100 so both enums share one int key, kept apart as
            // long as RaidState values stay below 100.
            int stateKey = EnderShown ? 100 + (int)EnderBob.State : (int)RaidBoss.State;
            if (stateKey != shownState || boss != shownBoss) ShowState(boss, stateKey);

            // Max(1, maxHp) avoids dividing by zero; hp 300 of 1200 gives 0.25.
            float target = Mathf.Clamp01(boss.Hitable.hp / (float)Mathf.Max(1, boss.Hitable.maxHp));
            SetSpan(fill, target);
            // A heal snaps the trail up at once. A loss shrinks it at 1.5 times the gap per
            // second, at least 0.04 per second; a gap of 0.2 closes at 0.3 per second and slows as
            // it narrows.
            trailValue = trailValue < target ? target : Mathf.MoveTowards(trailValue, target, Time.deltaTime * Mathf.Max(.04f, (trailValue - target) * 1.5f));
            SetSpan(trail, trailValue);
            // The string is rebuilt only when hp changes; N0 with the invariant culture gives text
            // such as "12,345 / 20,000".
            if (boss.Hitable.hp != shownHp)
            {
                shownHp = boss.Hitable.hp;
                numbers.text = boss.Hitable.hp.ToString("N0", System.Globalization.CultureInfo.InvariantCulture) + " / " + boss.Hitable.maxHp.ToString("N0", System.Globalization.CultureInfo.InvariantCulture);
            }
            if (EliteMob.IsImmune(boss))
            {
                // Overrides the accent every frame, pulsing between 70% and full shield grey at
                // about 1.4 cycles per second.
                fillImage.color = Color.Lerp(shielded * .7f, shielded, .5f + .5f * Mathf.Sin(Time.time * 9f));
            }
        }

        private void ShowState(EliteMob boss, int state)
        {
            // The trail resets to full only for the first show or a different boss, so a phase
            // change keeps the ongoing drain.
            if (shownState < 0 || boss != shownBoss) trailValue = 1f;
            shownState = state; shownBoss = boss;

            bool angry;
            Color accent;
            float enrageAt;
            if (EnderShown)
            {
                EnderBobState st = EnderBob.State;
                angry = st == EnderBobState.Enraged;
                // Phase 2 blends the teal 45% toward the calm purple.
                accent = angry ? BossBarView.angry : st == EnderBobState.Abyss ? Color.Lerp(abyss, calm, .45f) : abyss;
                enrageAt = EnderBob.NextThreshold;
                phase.text = st == EnderBobState.Shift ? "IMMUNE - THE TIDE TURNS"
                           : angry ? "PHASE 3 - ENRAGED"
                           : st == EnderBobState.Abyss ? "PHASE 2 - THE ABYSS"
                           : st == EnderBobState.Intro ? "AWAKENING" : "PHASE 1";
            }
            else
            {
                RaidState st = RaidBoss.State;
                angry = st == RaidState.Enraged;
                accent = angry ? BossBarView.angry : calm;
                // The raid marker comes from the config threshold and is hidden (-1) once the boss
                // is enraged.
                enrageAt = angry ? -1f : ModConfig.RaidBossEnrageThreshold.Value;
                phase.text = st == RaidState.Transition ? "IMMUNE - GET AWAY!" : angry ? "ENRAGED" : st == RaidState.Intro ? "AWAKENING" : "PHASE 1";
            }
            title.text = boss.Def.Name.ToUpperInvariant();
            title.color = Color.Lerp(accent, Color.white, .55f);
            frame.color = Color.Lerp(accent, Color.black, .25f);
            fillImage.color = accent;
            phase.color = Color.Lerp(accent, Color.white, .5f);
            // The marker is a 3 px line at the enrageAt fraction of the bar, reaching 6 px above
            // and below it.
            marker.gameObject.SetActive(enrageAt > 0f);
            if (enrageAt > 0f)
            {
                marker.anchorMin = new Vector2(enrageAt, 0);
                marker.anchorMax = new Vector2(enrageAt, 1);
                marker.offsetMin = new Vector2(-1.5f, -6);
                marker.offsetMax = new Vector2(1.5f, 6);
            }
        }

        /// <summary>
        /// Finds or adds a CanvasGroup on the game's boss layout, but only when there is a reason
        /// to hide it. Alpha is written only when it differs.
        /// </summary>
        private void HideVanilla(bool hide)
        {
            if (vanilla == null)
            {
                if (!hide || BossUI.Instance == null || BossUI.Instance.layout == null) return;
                GameObject layout = BossUI.Instance.layout.gameObject;
                vanilla = layout.GetComponent<CanvasGroup>();
                if (vanilla == null) vanilla = layout.AddComponent<CanvasGroup>();
            }
            float wanted = hide ? 0f : 1f;
            if (vanilla.alpha != wanted) vanilla.alpha = wanted;
        }
    }
}
