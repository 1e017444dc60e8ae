// Stand-in for the game's world root (Assembly-CSharp): the island scene's singleton with the sea.
using UnityEngine;

public partial class World : MonoBehaviour
{
    public static World Instance;

    /// <summary>The sea's surface; its y is the water level.</summary>
    public Transform water;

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
