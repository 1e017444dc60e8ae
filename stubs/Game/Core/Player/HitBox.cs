// Stand-in for the game's melee hitbox (Assembly-CSharp): a swing hits what lies in front of the local player.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public partial class HitBox : MonoBehaviour
{
    public static HitBox Instance;

    /// <summary>Layers a swing can hit: objects (10) and enemies (13).</summary>
    public int hitMask = (1 << 10) | (1 << 13);

    /// <summary>Height above the feet that a swing starts from and a bow is aimed from.</summary>
    public const float ChestHeight = 1.2f;

    private readonly Collider[] found = new Collider[64];

    private void Awake()
    {
        Instance = this;
    }

    /// <summary>One swing with the held item (fist when empty): damages each Hitable in reach once.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UseHitbox()
    {
        PlayerMovement movement = PlayerMovement.Instance;
        if (movement == null)
        {
            return;
        }
        InventoryItem held = Hotbar.Instance != null ? Hotbar.Instance.currentItem : null;
        float range = held != null ? Mathf.Max(1.5f, held.attackRange) : 1.5f;
        Transform view = movement.playerCam != null ? movement.playerCam : movement.transform;
        Vector3 forward = view.forward;
        if (held == null || held.type != InventoryItem.ItemType.Bow)
        {
            forward.y = 0f; // a swing stays level; an arrow flies where the player aims
        }
        forward = forward.sqrMagnitude > 0.0001f ? forward.normalized : Vector3.forward;
        Vector3 center = movement.transform.position + Vector3.up * ChestHeight + forward * (range * 0.5f + 0.5f);

        int count = Physics.OverlapSphereNonAlloc(center, range * 0.5f + 1.5f, found, hitMask, QueryTriggerInteraction.Ignore);
        HashSet<Hitable> struck = new HashSet<Hitable>();
        for (int i = 0; i < count; i++)
        {
            Collider collider = found[i];
            found[i] = null;
            Hitable hitable = collider != null ? collider.GetComponentInParent<Hitable>() : null;
            if (hitable == null || hitable.hp <= 0 || !struck.Add(hitable))
            {
                continue;
            }
            Vector3 at = collider.bounds.center;
            HitableResource resource = hitable as HitableResource;
            if (resource != null)
            {
                resource.Hit(ResourceDamage(held, resource), held != null ? held.sharpness : 1f, (int)HitEffect.Normal, at, 0);
            }
            else
            {
                bool crit;
                int damage = MobDamage(held, out crit);
                hitable.Hit(damage, held != null ? held.sharpness : 1f, (int)(crit ? HitEffect.Critical : HitEffect.Normal), at, 0);
                if (crit && PowerupInventory.Instance != null)
                {
                    PowerupInventory.Instance.StartJuice();
                }
                float lifesteal = PowerupInventory.Instance != null ? PowerupInventory.Instance.GetLifestealMultiplier() : 0f;
                if (lifesteal > 0f && PlayerStatus.Instance != null)
                {
                    PlayerStatus.Instance.Heal(Mathf.CeilToInt(damage * lifesteal));
                }
            }
        }
    }

    /// <summary>Damage on a creature: the item's damage, strength, a small spread and the critical roll.</summary>
    public static int MobDamage(InventoryItem held, out bool crit)
    {
        float damage = held != null ? held.attackDamage : 1f;
        PowerupInventory powerups = PowerupInventory.Instance;
        if (powerups != null)
        {
            damage *= powerups.GetStrengthMultiplier();
        }
        damage *= Random.Range(0.9f, 1.1f);
        crit = powerups != null && Random.value < powerups.GetCritChance();
        if (crit)
        {
            damage *= 2f;
        }
        return Mathf.Max(1, Mathf.RoundToInt(damage));
    }

    /// <summary>Damage on a tree or rock: 0 with the wrong tool or too low a tier.</summary>
    public static int ResourceDamage(InventoryItem held, HitableResource resource)
    {
        if (held == null || held.type != resource.compatibleItem || held.tier < resource.minTier)
        {
            return 0;
        }
        float damage = held.resourceDamage;
        if (PowerupInventory.Instance != null)
        {
            damage *= PowerupInventory.Instance.GetResourceMultiplier(held);
        }
        return Mathf.Max(1, Mathf.RoundToInt(damage * Random.Range(0.9f, 1.1f)));
    }
}
