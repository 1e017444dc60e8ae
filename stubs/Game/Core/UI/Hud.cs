// Stand-in for the game's HUD pieces (Assembly-CSharp): the main canvas, the boss bar, camera shake, music and statistics.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using TMPro;
using UnityEngine;

public partial class UiController : MonoBehaviour
{
    public static UiController Instance;

    /// <summary>The game's main HUD canvas.</summary>
    public Canvas canvas;

    private void Awake()
    {
        Instance = this;
    }

    private void OnDestroy()
    {
        if (Instance == this)
        {
            Instance = null;
        }
    }
}

/// <summary>The boss bar: one boss at a time, its name and health.</summary>
public partial class BossUI : MonoBehaviour
{
    public static BossUI Instance;

    public TextMeshProUGUI bossName;
    public TextMeshProUGUI bossHp;

    /// <summary>The bar's row; shown while a boss holds the bar.</summary>
    public Transform layout;

    public Mob currentBoss;

    private void Awake()
    {
        Instance = this;
    }

    private void OnDestroy()
    {
        if (Instance == this)
        {
            Instance = null;
        }
    }

    public void SetBoss(Mob mob)
    {
        currentBoss = mob;
        if (bossName != null)
        {
            bossName.text = mob != null && mob.mobType != null ? mob.mobType.name.ToUpperInvariant() : "";
        }
        if (layout != null)
        {
            layout.gameObject.SetActive(mob != null);
        }
        Update();
    }

    private void Update()
    {
        if (layout == null)
        {
            return;
        }
        if (currentBoss == null || currentBoss.hitable == null || currentBoss.hitable.hp <= 0)
        {
            if (layout.gameObject.activeSelf)
            {
                layout.gameObject.SetActive(false);
            }
            currentBoss = null;
            return;
        }
        if (bossHp != null)
        {
            bossHp.text = currentBoss.hitable.hp + " / " + currentBoss.hitable.maxHp;
        }
    }
}

/// <summary>Screen shake as data: the strength of the latest shake, fading.</summary>
public partial class CameraShaker : MonoBehaviour
{
    public static CameraShaker Instance;

    public float trauma;

    private void Awake()
    {
        Instance = this;
    }

    private void OnDestroy()
    {
        if (Instance == this)
        {
            Instance = null;
        }
    }

    public void DamageShake(float amount)
    {
        trauma = Mathf.Clamp01(Mathf.Max(trauma, amount));
    }

    private void Update()
    {
        trauma = Mathf.Max(0f, trauma - Time.deltaTime);
    }
}

/// <summary>Which song plays (there is no audio here; the choice is kept).</summary>
public partial class MusicController : MonoBehaviour
{
    public enum SongType
    {
        Normal,
        Night,
        Boss,
        Final,
    }

    public static MusicController Instance;

    public SongType currentSong;

    private void Awake()
    {
        Instance = this;
    }

    private void OnDestroy()
    {
        if (Instance == this)
        {
            Instance = null;
        }
    }

    public void PlaySong(SongType song, bool fade = true)
    {
        currentSong = song;
    }
}

/// <summary>The player's statistics over matches.</summary>
public partial class AchievementManager : MonoBehaviour
{
    public static AchievementManager Instance;

    public Dictionary<string, int> stats = new Dictionary<string, int>();

    private void Awake()
    {
        Instance = this;
    }

    private void OnDestroy()
    {
        if (Instance == this)
        {
            Instance = null;
        }
    }

    private void Add(string stat)
    {
        int value;
        stats.TryGetValue(stat, out value);
        stats[stat] = value + 1;
    }

    /// <summary>A day passed in the match: the days-survived statistic.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void NewDay(int day)
    {
        Add("Days survived");
    }

    public void AddKill()
    {
        Add("Kills");
    }

    public void ItemCrafted()
    {
        Add("Items crafted");
    }

    public void LeaveMuck()
    {
        Add("Left the island");
    }

    public void CheckGameOverAchievements(int winState)
    {
        Add(winState == -3 ? "Escapes" : "Game overs");
    }
}
