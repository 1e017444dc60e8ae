// Stand-in for the game's creatures (Assembly-CSharp): id, type, chasing and attacking players, hitboxes that hurt them.
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.AI;

/// <summary>
/// A creature. Every machine moves it towards the nearest living player (so clients see it about
/// where the host has it); only the host decides to attack, and sends the attack to the others.
/// </summary>
public partial class Mob : MonoBehaviour
{
    public enum BossType
    {
        None,
        MiniBoss,
        BossShrine,
    }

    public MobType mobType;
    public Hitable hitable;
    public NavMeshAgent agent;
    public Animator animator;
    /// <summary>The player being chased, or null.</summary>
    public Transform target;
    /// <summary>Damage factor it was spawned with (already applied to its hitboxes).</summary>
    public float multiplier = 1f;
    /// <summary>Hp factor it was spawned with.</summary>
    public float bossMultiplier = 1f;
    public BossType bossType;
    public int guardianType = -1;
    /// <summary>False for a moment after spawning; no attacks before.</summary>
    public bool ready;
    public string[] attackAnimations = { "Attack" };
    /// <summary>Seconds from the start of each attack animation to its hit.</summary>
    public float[] attackTimes = { 0.6f };
    public float attackCooldown = 1.6f;
    public float attackRange = 3.5f;
    public float sightRange = 70f;
    public float speed = 6f;
    /// <summary>Keeps its height instead of walking on the ground.</summary>
    public bool flying;

    private int id = -1;
    private bool attacking;
    private bool struck;
    private float hitAt;
    private float attackEnds;
    private float nextAttack;
    private float readyAt;

    public void SetId(int id)
    {
        this.id = id;
        if (hitable != null)
        {
            hitable.SetId(id);
        }
    }

    public int GetId()
    {
        return id;
    }

    public bool IsAttacking()
    {
        return attacking;
    }

    public void SetSpeed(float speed)
    {
        this.speed = speed;
        if (agent != null)
        {
            agent.speed = speed;
        }
    }

    private void Start()
    {
        readyAt = Time.time + 0.8f;
    }

    /// <summary>Plays an attack at a player; its hitboxes strike when the attack's time comes.</summary>
    public void Attack(int targetPlayerId, int attackAnimationIndex)
    {
        if (hitable != null && hitable.hp <= 0)
        {
            return;
        }
        int index = attackTimes != null && attackTimes.Length > 0 ? Mathf.Clamp(attackAnimationIndex, 0, attackTimes.Length - 1) : -1;
        float windUp = index >= 0 ? attackTimes[index] : 0.5f;
        PlayerManager player;
        if (GameManager.players != null && GameManager.players.TryGetValue(targetPlayerId, out player) && player != null)
        {
            target = player.transform;
            Face(player.transform.position);
        }
        attacking = true;
        struck = false;
        hitAt = Time.time + windUp;
        attackEnds = hitAt + 0.3f;
        nextAttack = Time.time + windUp + attackCooldown;
    }

    private void Update()
    {
        if (!ready && Time.time >= readyAt)
        {
            ready = true;
        }
        if (hitable != null && hitable.hp <= 0)
        {
            return;
        }
        UpdateAttack();
        if (mobType != null && mobType.behaviour == MobType.MobBehaviour.Enemy)
        {
            Think();
        }
    }

    private void UpdateAttack()
    {
        if (!attacking)
        {
            return;
        }
        if (!struck && Time.time >= hitAt)
        {
            struck = true;
            foreach (HitboxDamage box in GetComponentsInChildren<HitboxDamage>())
            {
                box.Strike(this);
            }
        }
        if (Time.time >= attackEnds)
        {
            attacking = false;
        }
    }

    /// <summary>Chase the nearest living player in sight; the host also attacks when in reach.</summary>
    internal void Think()
    {
        PlayerManager prey = ClosestPlayer();
        target = prey != null ? prey.transform : null;
        if (prey == null)
        {
            return;
        }
        Vector3 to = prey.transform.position - transform.position;
        to.y = 0f;
        float distance = to.magnitude;
        if (!attacking && distance > attackRange * 0.8f)
        {
            Vector3 step = to.normalized * Mathf.Min(speed * Time.deltaTime, distance - attackRange * 0.8f);
            Vector3 next = transform.position + step;
            if (!flying)
            {
                RaycastHit hit;
                if (Physics.Raycast(next + Vector3.up * 40f, Vector3.down, out hit, 200f, 1 << 9, QueryTriggerInteraction.Ignore))
                {
                    next.y = hit.point.y;
                }
            }
            transform.position = next;
            Face(prey.transform.position);
        }
        if (LocalClient.serverOwner && ready && !attacking && Time.time >= nextAttack && distance <= attackRange)
        {
            int animation = attackAnimations != null && attackAnimations.Length > 0 ? Random.Range(0, attackAnimations.Length) : 0;
            Attack(prey.id, animation);
            ServerSend.MobAttack(GetId(), prey.id, animation);
        }
    }

    private PlayerManager ClosestPlayer()
    {
        PlayerManager best = null;
        float bestDistance = sightRange;
        if (GameManager.players == null)
        {
            return null;
        }
        foreach (PlayerManager player in GameManager.players.Values)
        {
            if (player == null || player.dead || player.disconnected || !player.gameObject.activeInHierarchy)
            {
                continue;
            }
            float distance = Vector3.Distance(player.transform.position, transform.position);
            if (distance < bestDistance)
            {
                bestDistance = distance;
                best = player;
            }
        }
        return best;
    }

    private void Face(Vector3 point)
    {
        Vector3 look = point - transform.position;
        look.y = 0f;
        if (look.sqrMagnitude > 0.01f)
        {
            transform.rotation = Quaternion.LookRotation(look);
        }
    }
}

/// <summary>Bob, the dragon at sea: a creature whose flight is run by its Dragon part.</summary>
public partial class BobMob : Mob
{
}

/// <summary>
/// The part of a creature that hurts: when an attack strikes, each machine checks its own player
/// and damages it if it stands within reach.
/// </summary>
public partial class HitboxDamage : MonoBehaviour
{
    public int baseDamage = 10;
    /// <summary>Reach beyond the creature's attack range.</summary>
    public float radius = 1.5f;

    public void Strike(Mob mob)
    {
        PlayerManager me = null;
        if (LocalClient.instance == null || GameManager.players == null
            || !GameManager.players.TryGetValue(LocalClient.instance.myId, out me) || me == null || me.dead)
        {
            return;
        }
        Vector3 apart = me.transform.position - mob.transform.position;
        if (mob.flying)
        {
            // A flyer strikes down at whoever is below it.
            apart.y = 0f;
        }
        if (apart.magnitude > mob.attackRange + radius)
        {
            return;
        }
        float factor = GameManager.instance != null ? GameManager.instance.MobDamageMultiplier() : 1f;
        int damage = Mathf.Max(1, Mathf.RoundToInt(baseDamage * factor));
        WorldNet.DamageLocalPlayer(damage);
    }
}
