// Stand-in for the game's day/night loop (Assembly-CSharp): the clock, new days, nights and their mob spawns.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

/// <summary>The clock: time of day in [0, 1) (night from 0.5) and total days passed.</summary>
public partial class DayCycle : MonoBehaviour
{
    public static DayCycle Instance;

    public static float time;

    public static float totalTime { get; private set; }

    /// <summary>Real seconds one day lasts.</summary>
    public float dayDuration = 300f;

    private void Awake()
    {
        Instance = this;
        time = 0f;
        totalTime = 0f;
        if (GameManager.gameSettings != null)
        {
            dayDuration = GameManager.gameSettings.DayLength();
        }
    }

    private void OnDestroy()
    {
        if (Instance == this)
        {
            Instance = null;
        }
    }

    private void Update()
    {
        if (GameManager.state != GameManager.GameState.Playing)
        {
            return;
        }
        float step = Time.deltaTime / Mathf.Max(1f, dayDuration);
        totalTime += step;
        time = Mathf.Repeat(time + step, 1f);
    }

    public static bool IsNight
    {
        get { return time >= 0.5f; }
    }

    /// <summary>Sets the clock (the host's time reaching a client).</summary>
    public static void SetClock(float timeOfDay, float total)
    {
        time = Mathf.Repeat(timeOfDay, 1f);
        totalTime = total;
    }
}

public partial class GameLoop : MonoBehaviour
{
    public static GameLoop Instance;

    /// <summary>The last day NewDay ran for.</summary>
    public int currentDay;

    /// <summary>The bosses that may come on a boss night.</summary>
    public MobType[] bosses = new MobType[0];

    /// <summary>Creature types that roam at night.</summary>
    public MobType[] nightMobs = new MobType[0];

    /// <summary>Every how many days a boss night comes.</summary>
    public int bossNightInterval = 3;

    public int maxNightMobs = 6;

    private bool nightStarted;
    private bool bossNight;
    private List<MobType> bossRotation = new List<MobType>();

    private void Awake()
    {
        Instance = this;
        currentDay = 0;
    }

    private void Start()
    {
        if (MobSpawner.Instance != null && MobSpawner.Instance.allMobs != null)
        {
            List<MobType> found = new List<MobType>();
            List<MobType> roamers = new List<MobType>();
            foreach (MobType type in MobSpawner.Instance.allMobs)
            {
                if (type == null)
                {
                    continue;
                }
                if (type.boss)
                {
                    found.Add(type);
                }
                else if (type.behaviour != MobType.MobBehaviour.Passive)
                {
                    roamers.Add(type);
                }
            }
            if (bosses == null || bosses.Length == 0)
            {
                bosses = found.ToArray();
            }
            if (nightMobs == null || nightMobs.Length == 0)
            {
                nightMobs = roamers.ToArray();
            }
        }
        bossRotation = new List<MobType>(bosses);
    }

    private void OnDestroy()
    {
        if (Instance == this)
        {
            Instance = null;
        }
    }

    private void Update()
    {
        if (GameManager.state != GameManager.GameState.Playing || !LocalClient.serverOwner)
        {
            return;
        }
        int day = Mathf.FloorToInt(DayCycle.totalTime);
        if (day > currentDay)
        {
            NewDay(day);
            ServerSend.NewDay(day, DayCycle.time, DayCycle.totalTime);
        }
        if (!nightStarted && DayCycle.IsNight)
        {
            nightStarted = true;
            StartNight();
        }
    }

    /// <summary>A new day begins (every machine): the counter moves, the fallen return, the next night is chosen.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void NewDay(int day)
    {
        currentDay = day;
        nightStarted = false;
        bossNight = day > 0 && bossNightInterval > 0 && day % bossNightInterval == 0;
        if (bossRotation == null || bossRotation.Count == 0)
        {
            bossRotation = new List<MobType>(bosses);
        }
        if (GameManager.instance != null)
        {
            GameManager.instance.UpdateDay(day);
        }
        if (AchievementManager.Instance != null)
        {
            AchievementManager.Instance.NewDay(day);
        }
        if (PlayerStatus.Instance != null && PlayerStatus.Instance.IsPlayerDead() && GameManager.state == GameManager.GameState.Playing)
        {
            PlayerStatus.Instance.Respawn();
        }
        if (ChatBox.Instance != null)
        {
            ChatBox.Instance.AppendMessage(-1, "<color=yellow>Day " + day + "<color=white>", "");
        }
    }

    /// <summary>A client follows the host's new day.</summary>
    public void StartDay(int day)
    {
        NewDay(day);
    }

    private void StartNight()
    {
        if (MusicController.Instance != null)
        {
            MusicController.Instance.PlaySong(bossNight ? MusicController.SongType.Boss : MusicController.SongType.Night);
        }
        if (bossNight && bossRotation.Count > 0 && MobSpawner.Instance != null && MobManager.Instance != null)
        {
            MobType boss = bossRotation[0];
            bossRotation.RemoveAt(0);
            PlayerManager target = GameRefsTarget();
            if (target != null)
            {
                MobSpawner.Instance.ServerSpawnNewMob(MobManager.Instance.GetNextId(), boss.id, target.transform.position + new Vector3(25f, 0f, 25f), 1f, 1f, Mob.BossType.None, -1);
            }
        }
        CheckMobSpawns();
    }

    /// <summary>Host: at night, creatures keep coming near the living players up to a cap.</summary>
    private void CheckMobSpawns()
    {
        CancelInvoke("CheckMobSpawns");
        if (!LocalClient.serverOwner || GameManager.state != GameManager.GameState.Playing || MobSpawner.Instance == null || MobManager.Instance == null)
        {
            return;
        }
        if (DayCycle.IsNight && nightMobs.Length > 0 && MobManager.Instance.mobs.Count < maxNightMobs)
        {
            PlayerManager target = GameRefsTarget();
            if (target != null)
            {
                MobType type = nightMobs[Random.Range(0, nightMobs.Length)];
                Vector2 around = Random.insideUnitCircle.normalized * Random.Range(25f, 40f);
                Vector3 at = target.transform.position + new Vector3(around.x, 0f, around.y);
                MobSpawner.Instance.ServerSpawnNewMob(MobManager.Instance.GetNextId(), type.id, at, 1f, 1f, Mob.BossType.None, -1);
            }
        }
        Invoke("CheckMobSpawns", 20f);
    }

    private static PlayerManager GameRefsTarget()
    {
        List<PlayerManager> living = new List<PlayerManager>();
        foreach (PlayerManager player in GameManager.players.Values)
        {
            if (player != null && !player.dead && !player.disconnected)
            {
                living.Add(player);
            }
        }
        return living.Count > 0 ? living[Random.Range(0, living.Count)] : null;
    }
}
