// Stand-in for the game's mob type table entries (Assembly-CSharp): one kind of creature, its prefab and its loot.
using UnityEngine;

/// <summary>One kind of creature. MobSpawner.allMobs holds every type, and a type's id is its index there.</summary>
public partial class MobType : ScriptableObject
{
    public enum MobBehaviour
    {
        /// <summary>Driven by its own component (the dragon), not by the plain chase-and-attack.</summary>
        None,
        /// <summary>Never attacks.</summary>
        Passive,
        /// <summary>Chases and attacks the nearest living player.</summary>
        Enemy,
    }

    /// <summary>Kinds of hit a creature takes extra damage from.</summary>
    public enum Weakness
    {
        Sharp,
        Blunt,
        Fire,
        Lightning,
    }

    public int id;
    public MobBehaviour behaviour = MobBehaviour.Enemy;
    public GameObject mobPrefab;
    public bool boss;
    /// <summary>What the creature leaves behind when it dies (may be null).</summary>
    public LootDrop loot;
}
