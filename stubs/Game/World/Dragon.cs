// Stand-in for the game's dragon (Assembly-CSharp): Bob, the final boss at sea; his death ends the game in victory.
using System.Runtime.CompilerServices;
using UnityEngine;

/// <summary>
/// The flying part of Bob (on a child of his body). He chases the nearest player through the air;
/// when he is slain, the host ends the match in victory.
/// </summary>
public partial class Dragon : MonoBehaviour
{
    public static Dragon Instance;

    /// <summary>Played where he dies (a prefab).</summary>
    public GameObject roar;
    /// <summary>Height above the sea he keeps while flying.</summary>
    public float flightHeight = 25f;

    private Mob mob;

    private void Awake()
    {
        Instance = this;
        mob = transform.root.GetComponent<Mob>();
    }

    private void Update()
    {
        if (mob == null || mob.hitable == null || mob.hitable.hp <= 0)
        {
            return;
        }
        mob.Think();
        float sea = World.Instance != null && World.Instance.water != null ? World.Instance.water.position.y : 0f;
        Vector3 at = mob.transform.position;
        float wanted = sea + flightHeight;
        if (Mathf.Abs(at.y - wanted) > 0.01f)
        {
            at.y = Mathf.MoveTowards(at.y, wanted, 10f * Time.deltaTime);
            mob.transform.position = at;
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void OnDestroy()
    {
        if (Instance == this)
        {
            Instance = null;
        }
        bool slain = mob != null && mob.hitable != null && mob.hitable.hp <= 0;
        if (!slain)
        {
            return;
        }
        if (roar != null)
        {
            Instantiate(roar, transform.position, Quaternion.identity);
        }
        if (LocalClient.serverOwner && GameManager.instance != null)
        {
            GameManager.instance.GameOver(-3, 4f);
            ServerSend.GameOver(-3);
        }
    }
}
